/*
 * Per-file-system hooks for mapping a scanned file and recovering it: PrepareRecoverContext builds
 * the object that GetFileSpace then receives for reading that file.
 */
using System.Collections.Generic;

namespace NetFSTools
{
    public interface FSProvider
    {
        ExtentList GetFileMapping (FSFileItem Item, FileSystemBlock FSBlock);
        ILinearSpace GetFileSpace (FSFileItem Item, FileSystemBlock FSBlock, object RecoverContext);
        bool HasFileMapping (FSFileItem Item, FileSystemBlock FSBlock);
        object PrepareRecoverContext (FileSystemBlock FSBlk, IEnumerable<FSFileItem> FilesToRecover);
    }
}
