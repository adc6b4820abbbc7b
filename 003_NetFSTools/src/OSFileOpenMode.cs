/*
 * How an OS file is opened: read-only, read-write on an existing file, or newly created.
 */
using SDK = Microsoft.Win32.SafeHandles;

namespace NetFSTools
{
    public enum OSFileOpenMode
    {
        omReadOnly,
        omReadWriteExisting,
        omReadWriteCreateNew,
    }
}
