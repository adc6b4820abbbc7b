/*
 * Two adapters convert between byte-addressed and cluster-addressed storage. LinearClusterizer
 * presents a linear space as clusters by multiplying cluster numbers into byte offsets.
 * ClusterLinearizer does the reverse: it splits a byte range into a partial head cluster, whole
 * clusters read in one call, and a partial tail cluster. Partial clusters pass through one
 * reusable cluster-sized buffer.
 */
using System;

namespace NetFSTools
{
  public class LinearClusterizer: IClusterSpace
  {
    uint __ClusterSize;
    ILinearSpace __Target;

    public LinearClusterizer(ILinearSpace Target, uint ClusterSize)
    {
      __Target = Target;
      __ClusterSize = ClusterSize;
    }

    public uint ClusterSize
    {
      get
      {
        return __ClusterSize;
      }
    }

    public ulong ClusterCount
    {
      get
      {
        // Integer division drops a trailing partial cluster: 10000 bytes with 4096-byte clusters
        // give 2 clusters.
        return (ulong)(__Target.Size / __ClusterSize);
      }
    }

    public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
    {
      SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);

      // With 4096-byte clusters, cluster 3 starts at byte 12288.
      __Target.ReadData((StartCluster * __ClusterSize), ClusterCount * __ClusterSize, Destination);
    }

    public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
    {
      throw new Exception("Not implemented");
    }
  }

  public class ClusterLinearizer: ILinearSpace
  {
    IClusterSpace __Target;
    /// <summary>
    /// One cluster in size, and reused by every ReadData call on this instance for head, tail and
    /// sub-cluster reads.
    /// </summary>
    Segment __TmpBuffer;
    /// <summary>
    /// ulong.MaxValue marks no limit, in which case Size is the cluster count times the cluster
    /// size.
    /// </summary>
    ulong __SizeLimit = ulong.MaxValue;

    public ClusterLinearizer(IClusterSpace Target)
    {
      __Target = Target;
      __TmpBuffer = new Segment(Target.ClusterSize);
    }

    public ClusterLinearizer(IClusterSpace Target, ulong SizeLimit)
    {
      __Target = Target;
      __SizeLimit = SizeLimit;
      __TmpBuffer = new Segment(Target.ClusterSize);
    }

    public void ReadData(ulong start_pos, uint byte_count, Segment Destination)
    {
      SpaceException.AssertParameters(this, start_pos, byte_count, Destination);

      ulong size = Size;

      uint cluster_size = __Target.ClusterSize;
      ulong start_cluster = start_pos / cluster_size;
      uint offset_in_cluster = (uint)(start_pos % cluster_size);

      // Strictly less means the request ends inside its first cluster: with 4096-byte clusters,
      // 100 bytes at position 5000 read cluster 1 and copy from offset 904. A request ending
      // exactly on a cluster boundary takes the general path, where the head step leaves
      // byte_count at zero.
      if (byte_count < (cluster_size - offset_in_cluster))
      {
        __Target.ReadClusters(start_cluster, 1, __TmpBuffer);
        Destination.FillFrom(__TmpBuffer, offset_in_cluster, 0, byte_count);
      }
      else
      {
        uint destinationOffset = 0;

        // Traced through: 10000 bytes at 5000 copy 3192 head bytes from cluster 1, read cluster 2
        // whole, then copy 2712 bytes of cluster 3.
        if (offset_in_cluster != 0)
        {
          __Target.ReadClusters(start_cluster, 1, __TmpBuffer);

          uint count = cluster_size - offset_in_cluster;

          Destination.FillFrom(__TmpBuffer, offset_in_cluster, destinationOffset, count);
          destinationOffset += count;
          byte_count -= count;

          start_cluster++;
        }

        uint full_cluster_count = byte_count / cluster_size;
        uint rest_of_last_cluster = byte_count % cluster_size;

        if (full_cluster_count != 0)
        {
          // Whole clusters go in one call to a Segment built from Destination at
          // destinationOffset, skipping the temporary buffer.
          __Target.ReadClusters(start_cluster, full_cluster_count, new Segment(Destination, destinationOffset));
          destinationOffset += (uint)(cluster_size * full_cluster_count);
        }

        if (rest_of_last_cluster != 0)
        {
          // The tail cluster follows the whole ones, so its number is start_cluster plus
          // full_cluster_count.
          __Target.ReadClusters(start_cluster + full_cluster_count, 1, __TmpBuffer);
          Destination.FillFrom(__TmpBuffer, 0, destinationOffset, rest_of_last_cluster);
        }
      }
    }

    public ulong Size
    {
      get
      {
        if (__SizeLimit != ulong.MaxValue)
          return __SizeLimit;
        else
          return __Target.ClusterCount * __Target.ClusterSize;
      }
    }
  }
}
