/*
 * Presents a list of extents as its own cluster space, reading through to a target space. Virtual
 * cluster numbers are looked up in the mapping; each extent's Tag gives the target cluster where
 * it starts, and the Tag value ulong.MaxValue − 1 marks a run that reads back as zeros. Writing is
 * refused.
 */
using System;

namespace NetFSTools
{
    public class MappedClusterSpace : IClusterSpace
    {
        private IClusterSpace __Target;
        private ExtentList __Mapping;

        public MappedClusterSpace (IClusterSpace ATarget, ExtentList AMapping)
        {
            __Target = ATarget;
            __Mapping = AMapping;
        }

        public ExtentList Mapping
        {
            get
            {
                return (__Mapping);
            }
        }

        public uint ClusterSize
        {
            get
            {
                return (__Target.ClusterSize);
            }
        }

        public ulong ClusterCount
        {
            get
            {
                // Clusters are numbered from 0, so a mapping whose highest VCN is 9 exposes 10
                // clusters.
                return (__Mapping.HighestVCN + 1);
            }
        }

        public virtual void ReadClusters (ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            uint tClusterSize = ClusterSize;
            if (Destination.Size < tClusterSize * ClusterCount)
            {
                throw (new SpaceException ("Invalid destination buffer size"));
            }

            ulong tVCN = StartCluster;
            uint tDestinationStart = 0;
            // Each pass copies the part of one extent that the request covers, then moves the
            // destination offset, remaining count and VCN on by that amount.
            while (ClusterCount > 0)
            {
                int tMappingIndex = __Mapping.MappingIndexFor (tVCN);
                if (tMappingIndex < 0)
                {
                    throw (new SpaceException ("Access error on mapping space: " + StartCluster));
                }

                Extent tExtent = __Mapping[ tMappingIndex ];

                ulong tExtentClusterCount = tExtent.Length;                
                if (tExtentClusterCount > ClusterCount)
                {
                    tExtentClusterCount = ClusterCount;
                }

                // Clips the run to the end of the extent. Example: extent at VCN 8, length 4;
                // reading 5 clusters from VCN 10 first takes min(4, 5) = 4, then offset 2 plus 4
                // exceeds 4, so 2 clusters come from target cluster Tag + 2 and the next pass
                // starts at VCN 12.
                ulong tStartInExtent = tVCN - tExtent.VCN;
                if (tStartInExtent + tExtentClusterCount > tExtent.Length)
                {
                    tExtentClusterCount = tExtent.Length - tStartInExtent;
                }

                uint tClusterCountTotransfer = (uint) tExtentClusterCount * tClusterSize;
                if (tExtent.Tag == ulong.MaxValue - 1)
                {
                    // zero-filled cluster
                    Destination.FillZero (tDestinationStart, tClusterCountTotransfer);
                }
                else
                {
                    // read the clusters
                    ulong tStartCluster = tExtent.Tag + tStartInExtent;
                    __Target.ReadClusters (tStartCluster, (uint) tExtentClusterCount, new Segment (Destination, tDestinationStart));
                }
                tDestinationStart += tClusterCountTotransfer;
                ClusterCount -= (uint) tExtentClusterCount;
                tVCN += tExtentClusterCount;
            }
        }

        public void WriteClusters (ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw (new NotSupportedException ("Writing to a mapped cluster space is not supported"));
        }
    }
}
