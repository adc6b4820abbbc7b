/*
 * Presents a target cluster space as larger clusters, each made of Multiplier consecutive target
 * clusters. Reads and writes are checked against the larger clusters, then passed on with the
 * start and count scaled. With Multiplier 4, cluster 3 covers target clusters 12 to 15.
 */
namespace NetFSTools
{
    /// <summary>
    /// Cluster space whose clusters are Multiplier clusters of the target.
    /// </summary>
    public class ClusterMultiplier : IClusterSpace
    {
        IClusterSpace __Target;
        uint __Multiplier;

        public ClusterMultiplier(IClusterSpace Target, uint Multiplier)
        {
            __Target = Target;
            __Multiplier = Multiplier;
        }

        public uint ClusterSize
        {
            get { return __Target.ClusterSize * __Multiplier; }
        }

        public ulong ClusterCount
        {
            // Integer division drops a partial group at the end. For example, 1002 target clusters
            // give 250 clusters, leaving 2 target clusters out of reach.
            get { return __Target.ClusterCount / __Multiplier; }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
            __Target.ReadClusters(StartCluster * __Multiplier, ClusterCount * __Multiplier, Destination);
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);
            __Target.WriteClusters(StartCluster * __Multiplier, ClusterCount * __Multiplier, DataToWrite);
        }
    }
}
