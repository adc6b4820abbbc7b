/*
 * Exposes a contiguous window of another cluster space as a space of its own, numbered from zero.
 * Reads and writes are checked against the window's own size, then forwarded with the window's
 * start cluster added.
 */
using System;

namespace NetFSTools
{
  public class BoundedClusterSpace: IClusterSpace
  {
    IClusterSpace __Target;
    ulong __StartCluster;
    ulong __ClusterCount;

    public BoundedClusterSpace(IClusterSpace Target, ulong StartCluster, ulong ClusterCount)
    {
      // Rejects empty windows and windows that reach past the target's last cluster; a window
      // starting at 10 with 5 clusters needs a target of at least 15 clusters.
      if ((StartCluster + ClusterCount > Target.ClusterCount) || (ClusterCount == 0))
        throw new InvalidOperationException("Invalid cluster bounds");

      __Target = Target;
      __StartCluster = StartCluster;
      __ClusterCount = ClusterCount;
    }

    public uint ClusterSize
    {
      get
      {
        return __Target.ClusterSize;
      }
    }

    public ulong ClusterCount
    {
      get
      {
        return __ClusterCount;
      }
    }

    public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
    {
      // Passing this makes the check use the window's ClusterCount, not the target's; cluster 5 of
      // a window starting at 100 then reads target cluster 105.
      SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);

      __Target.ReadClusters(StartCluster + __StartCluster, ClusterCount, Destination);
    }

    public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
    {
      SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);

      __Target.WriteClusters(StartCluster + __StartCluster, ClusterCount, DataToWrite);
    }
  }
}
