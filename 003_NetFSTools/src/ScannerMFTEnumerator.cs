/*
 * Lists NTFS file entries found by a disk scan instead of by reading the MFT itself. Scanned NTFS
 * structures whose validator is an MFTRecordValidator are each read from the space as one
 * default-size MFT record and parsed into an entry, lazily as the caller iterates.
 */
using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// enumerator for NTFS files entries that uses MFT Record Scanner to find MFT entries
    /// </summary>
    public class ScannerMFTEnumerator : IMFTEntryEnumerator
    {
        FSScannerContext __Context;
        uint __SectorSize;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="Context">context for MFT scan</param>
        /// <param name="SectorSize">in bytes</param>
        public ScannerMFTEnumerator(FSScannerContext Context, uint SectorSize)
        {
            __SectorSize = SectorSize;
            __Context = Context;
        }

        public IEnumerable<NTFSFileEntry> EnumEntries()
        {
            Segment Data = new Segment(CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
            foreach (FSStructure struc in __Context.EnumStructures(EStructureClass.NTFS))
            {
                if (struc.GetValidator(__Context) is MFTRecordValidator)
                {
                    // The sector number becomes a byte offset, e.g. sector 100 with 512-byte
                    // sectors reads from byte 51200.
                    ulong addr = struc.Sector;
                    addr *= __SectorSize;
                    __Context.Space.ReadData(addr, (uint)Data.Size, Data);
                    NTFSFileEntry FE = null;
                    // A record that fails to parse leaves FE null and is skipped, so the
                    // enumeration goes on.
                    try
                    {
                        FE = new NTFSFileEntry(Data, __SectorSize, true, CommonConstants.NTFS_MFT_REF_UNKNOWN);
                        FE.Tag = struc.Sector;
                    }
                    catch 
                    {
                    }
                    if (FE != null)
                        yield return FE;
                }
            }
        }
    }
}
