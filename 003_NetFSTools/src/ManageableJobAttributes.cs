using System;

namespace NetFSTools
{
    /// <summary>
    /// Marks a job class that may be paused.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ManageableJobPausableAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a job class that may be stopped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ManageableJobStopableAttribute : Attribute
    {
    }
}
