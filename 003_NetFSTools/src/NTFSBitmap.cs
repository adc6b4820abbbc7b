/*
 * Presents the NTFS $Bitmap file, loaded from MFT entry 6, as both a bit space and a linear space.
 * A small data stream descriptor serves bits straight from its segment; any other stream is mapped
 * to a linear space and wrapped in a LinearSpaceBitmapper. ExtractOverlappedRegion walks a list of
 * extents and, using FindBitFrom, returns only the runs whose bits are set.
 */
namespace NetFSTools
{
    public class NTFSBitmap: NTFSFile, IBitSpace, ILinearSpace
    {
        private IBitSpace __BitSpace;
        /// <summary>
        /// Assigned only on the non-small path; ReadData and Size go through it.
        /// </summary>
        private ILinearSpace __LinSpace;

        public NTFSBitmap(NTFS_FS Volume)
        {
            Initialize(Volume.MFT.ReadMFTEntry(6), Volume.Space, Volume.MFT);

            // The empty name selects the unnamed default data stream.
            NTFSDataStreamDescriptor desc = this.DataDescriptorForName("");
            if (desc == null)
                throw new NTFSException("$Bitmap file has no default data stream");

            if (desc is NTFSSmallDataStreamDescriptor)
            {
                NTFSSmallDataStreamDescriptor v = (desc as NTFSSmallDataStreamDescriptor);

                __BitSpace = v.Segment;
            }
            else
            {
                __LinSpace = DataStreamDescToLinearSpace(Volume.Space, desc);
                __BitSpace = new LinearSpaceBitmapper(__LinSpace);
            }
        }

        public ExtentList ExtractOverlappedRegion(ExtentList EL)
        {
            ExtentList result = new ExtentList();

            foreach (Extent e in EL)
            {
                ulong RunStartPos = 0;

                // Extents whose VCN is either of the two largest ulong values are skipped without
                // searching.
                if ((e.VCN == 0xfffffffffffffffe) || (e.VCN == ulong.MaxValue))
                    continue;

                // When no set bit exists at or after e.VCN, the foreach is left, so later extents
                // are not searched either.
                if (!FindBitFrom(e.VCN, true, ref RunStartPos)) break;

                // Each pass emits one run of set bits, clipped to [VCN, VCN + Length). For VCN 10,
                // Length 8, and bits 12–13 and 16–20 set, the passes yield start 12, offset 2,
                // length 2, then start 16, offset 6, length 2.
                while (RunStartPos < (e.VCN + e.Length))
                {
                    ulong RunEndPos = 0;

                    // With no clear bit after the run start, the run extends to the end of the
                    // bitmap.
                    if (!FindBitFrom(RunStartPos, false, ref RunEndPos))
                        RunEndPos = this.BitCount;

                    if (RunEndPos > e.VCN + e.Length)
                        RunEndPos = e.VCN + e.Length;

                    ulong RunLength = RunEndPos - RunStartPos;

                    result.AddMapping(new Extent(RunStartPos, RunStartPos - e.VCN, RunLength));

                    // A run that ends at BitCount leaves nothing more to search, so the loop
                    // stops.
                    if (RunEndPos < this.BitCount)
                    {
                        if (!FindBitFrom(RunEndPos, true, ref RunStartPos)) break;
                    }
                    else
                        break;
                }
            }

            return result;
        }

        public ulong BitCount 
        {
            get
            {
                return __BitSpace.BitCount;
            }
        }

        public bool BitState(ulong BitPos)
        {
            return __BitSpace.BitState(BitPos);
        }

        public bool FindBitFrom(ulong StartPos, bool Value, ref ulong Pos)
        {
            return __BitSpace.FindBitFrom(StartPos, Value, ref Pos);
        }

        public void SetBitState(ulong BitPos, bool BitState)
        {
            __BitSpace.SetBitState(BitPos, BitState);
        }

        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            __LinSpace.ReadData(StartPos, Size, Destination);
        }

        public ulong Size 
        {
            get
            {
                return __LinSpace.Size;
            }
        }
    }
}
