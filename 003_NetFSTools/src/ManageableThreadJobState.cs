/*
 * Lifecycle states of a background job: not started, running, paused, finished.
 */
namespace NetFSTools
{
    public enum ManageableThreadJobState
    {
        NotStarted,
        Running,
        Paused,
        Finished,
    }
}
