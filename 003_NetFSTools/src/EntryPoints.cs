using SysComp = System.ComponentModel;

namespace NetFSTools
{
    /// <summary>
    /// Values are implicit, so lsNotLocked is 0, which is also the value of an unset field.
    /// </summary>
    public enum LockedStatus
    {
        lsNotLocked,   //< No locked clusters were found

        lsLockedHigh,  //< Clusters were found locked from high to low level

        lsLockedMaximum,  //< Clusters were found locked with a maximum low level near the end of the partition.
        //* The maximum level could be not in the end but at least several reserved cluster reside at the end of the partition

        lsUnknown,  //< An error occured while trying to detect locked cluster.
        //* Usually it means that unsupported partition table was found
    }

    public delegate void NotifyDelegate ();
}
