/*
 * Lists a directory's entries by turning each index entry's key into a file-name attribute that
 * carries the entry's MFT reference. For each index root over file names, it yields the root's
 * entries first, then the entries of every index block, read from the volume with the stored block
 * and sector sizes. The second overload adapts this to the generic file system interface.
 */
using System.Collections.Generic;

namespace NetFSTools
{
    public class NTFSDirectory : NTFSFile, IFSDirectory
    {
        private uint __IndexBlockSize;
        private uint __SectorSize;

        public NTFSDirectory (uint IndexBlockSize, uint SectorSize)
        {
            __IndexBlockSize = IndexBlockSize;
            __SectorSize = SectorSize;
        }

        public IEnumerable<NTFSFileNameAttr> EnumDirContents (IClusterSpace VolumeSpace)
        {
            foreach (NTFSIndexRootAttr iroot in IndexRoots)
            {
                if (iroot.AttrTypes == ATTR_TYPES.AT_FILE_NAME)
                {
                    foreach (NTFSIndexEntry ie in iroot.EnumEntries())
                    {
                        NTFSFileNameAttr fna = new NTFSFileNameAttr (ie.Key, 0, ie.KeyLength, ie.IndexedFileMFTRef);
                        yield return (fna);
                    }

                    // Index blocks are walked inside the root loop, so they are listed once for
                    // each file-name root.
                    foreach (NTFSIndexBlockAttr ib in IndexBlocks)
                    {
                        foreach (NTFSIndexEntry ie in ib.EnumEntries (VolumeSpace, __IndexBlockSize, __SectorSize))
                        {
                            NTFSFileNameAttr fna = new NTFSFileNameAttr (ie.Key, 0, ie.KeyLength, ie.IndexedFileMFTRef);
                            yield return (fna);
                        }
                    }
                }
            }
        }

        public IEnumerable<IFileNameInfo> EnumDirContents (IFileSystem FileSystem)
        {
            foreach (NTFSFileNameAttr fna in EnumDirContents (FileSystem.Space))
            {
                yield return (fna);
            }
        }
    }
}
