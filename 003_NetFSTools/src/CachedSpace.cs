using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// Read cache over a cluster space: CacheLines lines of 2^CacheBits clusters each; the line
    /// read longest ago is dropped first.
    /// </summary>
    public class CachedSpace
    {
        IClusterSpace __Target;
        int __CacheBits;
        uint __CacheLines;
        Dictionary<ulong, Segment> __Lines = new Dictionary<ulong, Segment>();
        Queue<ulong> __Order = new Queue<ulong>();

        public CachedSpace(IClusterSpace Target, int CacheBits, uint CacheLines)
        {
            __Target = Target;
            __CacheBits = CacheBits;
            __CacheLines = CacheLines;
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(__Target, StartCluster, ClusterCount, Destination);
            uint ClusterSize = __Target.ClusterSize;
            for (uint i = 0; i < ClusterCount; i++)
            {
                ulong Cluster = StartCluster + i;
                Segment Line = __GetLine(Cluster >> __CacheBits);
                // The cluster number minus the start of its line, which is the low CacheBits bits
                // of the cluster number.
                uint InLine = (uint)(Cluster - ((Cluster >> __CacheBits) << __CacheBits));
                Destination.FillFrom(Line, InLine * ClusterSize, i * ClusterSize, ClusterSize);
            }
        }

        /// <summary>
        /// Drops every line, so that reads after a write see the written clusters.
        /// </summary>
        public void Clear()
        {
            __Lines.Clear();
            __Order.Clear();
        }

        Segment __GetLine(ulong LineNo)
        {
            Segment Line;
            if (__Lines.TryGetValue(LineNo, out Line))
                return Line;
            ulong First = LineNo << __CacheBits;
            ulong Count = System.Math.Min(1UL << __CacheBits, __Target.ClusterCount - First);
            Line = new Segment((uint)Count * __Target.ClusterSize);
            __Target.ReadClusters(First, (uint)Count, Line);
            // With CacheLines set to 0, the first line is kept, and after that each miss drops one
            // line, so one line stays cached.
            if (__Order.Count >= __CacheLines && __Order.Count > 0)
                __Lines.Remove(__Order.Dequeue());
            __Lines[LineNo] = Line;
            __Order.Enqueue(LineNo);
            return Line;
        }
    }
}
