/*
 * Reads an NTFS compressed stream on top of the mapped cluster space, one compression block at a
 * time. For each block, _is_compressed_block decides from the extent layout whether it is stored
 * compressed. If so, the block's real clusters are read through the base mapping, decompressed by
 * the native NTFSDecompress into a per-instance buffer, and the wanted clusters copied out;
 * otherwise the base class reads them directly.
 */
using System;
using System.Runtime.InteropServices;


namespace NetFSTools
{
    public class NTFSCompressedSpace : MappedClusterSpace
    {
        private byte __CompressionUnit;
        private IClusterSpace __TargetSpace;
        private uint __CompressionBlockClusters;
        private uint __CompressionBlockSize;
        private uint __CompressionBlockMask;
        /// <summary>
        /// Holds one fully decompressed block; it is reused by every read on this instance.
        /// </summary>
        private Segment __TmpOutBuffer;

        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "NTFSDecompress")]
        internal extern static int NTFSDecompress (IntPtr dest, uint dest_size, IntPtr cb_start, uint cb_size);

        public NTFSCompressedSpace (IClusterSpace TargetSpace, ExtentList Mapping, byte CompressionUnit) : base (TargetSpace, Mapping)
        {
            __TargetSpace = TargetSpace;
            __CompressionUnit = CompressionUnit;
            // Example: CompressionUnit 4 gives blocks of 1 << 4 = 16 clusters and mask 15, and
            // with 4096-byte clusters a 65536-byte temporary buffer.
            __CompressionBlockClusters = (uint) 1 << CompressionUnit;            
            __CompressionBlockSize = __CompressionBlockClusters * TargetSpace.ClusterSize;            
            __CompressionBlockMask = __CompressionBlockClusters - 1;        // CompressionBlockClusters is a power of two!
            __TmpOutBuffer = new Segment (__CompressionBlockSize);
        }

        /// <summary>
        /// A block counts as compressed when the real extents from its start are followed by a zero
        /// run and the two add up to a block boundary. Returns -1 if the start is unmapped.
        /// </summary>
        private int _is_compressed_block (ulong block_start_cluster, ref ulong compressed_clusters)
        {
            int tMIndex0 = Mapping.MappingIndexFor (block_start_cluster);
            if (tMIndex0 < 0)
            {
                return (-1);
            }

            Extent tMapping0 = Mapping[ tMIndex0 ];
            // The real clusters of a block may be split over several extents before the zero run.
            ulong tRealClusters = tMapping0.Length - (block_start_cluster - tMapping0.VCN);
            // Adds following extents while the block's real clusters are still under one block and
            // the next extent is not a zero run.
            while (tMapping0.Tag != ulong.MaxValue - 1 && tRealClusters < __CompressionBlockClusters && tMIndex0 + 1 < Mapping.Count && Mapping[ tMIndex0 + 1 ].Tag != ulong.MaxValue - 1)
            {
                tRealClusters += Mapping[ ++tMIndex0 ].Length;
            }
            if (tMapping0.Tag != ulong.MaxValue - 1 && tMIndex0 + 1 < Mapping.Count)
            {
                Extent tMapping1 = Mapping[ tMIndex0 + 1 ];
                if (tMapping1.Tag == ulong.MaxValue - 1)
                {
                    compressed_clusters = tRealClusters;
                    // Example with 16-cluster blocks: 10 real clusters followed by a zero run of 6
                    // give 16 & 15 = 0, so the block is compressed; 16 real clusters make a full,
                    // uncompressed block; a zero run at the block start means a sparse block, and
                    // 0 is returned.
                    if (compressed_clusters < __CompressionBlockClusters && ((compressed_clusters + tMapping1.Length) & __CompressionBlockMask) == 0)
                    {
                        return (1);
                    }
                    return (0);
                }
                return (0);
            }
            return (0);
        }

        public override void ReadClusters (ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters (this, StartCluster, ClusterCount, Destination);

            uint tClusterSize = ClusterSize;
            ulong tVCN = StartCluster;
            int tMIndex = Mapping.MappingIndexFor (tVCN);
            uint tRequestedOffset = 0;

            while (ClusterCount > 0)
            {
                ulong tCompressedRestClusters = 0;
                ulong tUncompRestClusters;
                uint tActualCopyBytes;

                // Masking rounds the VCN down to its block start: VCN 37 with mask 15 checks the
                // block at 32.
                int tCheckRes = _is_compressed_block (tVCN & ~__CompressionBlockMask, ref tCompressedRestClusters);
                if (tCheckRes < 0)
                {
                    throw (new SpaceAccessViolation (StartCluster, ClusterCount, this.ClusterCount));
                }

                if (tCheckRes == 1)
                {   
                    // compressed block
                    uint tCompressedBytes = (uint) tCompressedRestClusters * tClusterSize;
                    Segment tSegCB = new Segment (tCompressedBytes);

                    // read the compressed block (the base space follows it over extent boundaries)
                    base.ReadClusters (tVCN & ~__CompressionBlockMask, (uint) tCompressedRestClusters, tSegCB);

                    // The whole block is decompressed even when only a few of its clusters are
                    // wanted; a nonzero result is treated as failure.
                    if (NTFSDecompress (__TmpOutBuffer.Data, __CompressionBlockSize, tSegCB.Data, tCompressedBytes) != 0)
                    {
                        throw (new NTFSException ("NTFS decompression failed"));
                    }
                    // Continuing the example, VCN 37 starts 5 clusters into the block, so at most
                    // 16 − 5 = 11 clusters are copied, fewer if the request ends sooner.
                    ulong tUncompressedStartInBlock = tVCN & __CompressionBlockMask;

                    // find rest cluster count in decompressed block
                    tUncompRestClusters = __CompressionBlockClusters - tUncompressedStartInBlock;
                    if (tUncompRestClusters > ClusterCount)
                    {
                        tUncompRestClusters = ClusterCount;
                    }

                    tActualCopyBytes = (uint) tUncompRestClusters * tClusterSize;

                    Destination.FillFrom (__TmpOutBuffer, (uint) tUncompressedStartInBlock * tClusterSize, tRequestedOffset, tActualCopyBytes);
                }
                else
                {
                    // uncompressed or sparse block
                    tUncompRestClusters = __CompressionBlockClusters - (tVCN & __CompressionBlockMask);
                    if (tUncompRestClusters > ClusterCount)
                    {
                        tUncompRestClusters = ClusterCount;
                    }

                    tActualCopyBytes = (uint) tUncompRestClusters * tClusterSize;

                    // Sparse parts still read as zeros here because the base class fills zero
                    // runs.
                    base.ReadClusters (tVCN, (uint) tUncompRestClusters, new Segment (Destination, tRequestedOffset));
                }
                tMIndex++;

                // Each pass ends at a block boundary or at the end of the request, so the next
                // pass always starts a fresh block check.
                ClusterCount -= (uint) tUncompRestClusters;
                tVCN += tUncompRestClusters;
                tRequestedOffset += tActualCopyBytes;
            }
        }
    }
}
