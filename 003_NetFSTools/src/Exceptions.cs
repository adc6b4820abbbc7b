/*
 * Exceptions for transfers on cluster and linear spaces, plus AssertParameters, one shared check
 * that can run before any data is touched. All of them derive from SpaceException, so one catch
 * covers range errors, I/O errors and bad buffers.
 */
using System;

namespace NetFSTools
{
    public class SpaceException : Exception
    {
        public SpaceException(string Message) : base(Message)
        {
        }

        /// <summary>
        /// Checks a transfer against the space and the buffer: in clusters for a cluster space,
        /// else in bytes for a linear space.
        /// </summary>
        public static void AssertParameters(object Space, ulong Start, uint Count, Segment Buffer)
        {
            ulong Limit;
            ulong Bytes;
            if (Space is IClusterSpace)
            {
                IClusterSpace CS = (IClusterSpace)Space;
                Limit = CS.ClusterCount;
                // Count is widened to ulong before the multiply so a large product cannot wrap in
                // uint; for example, 3 clusters of 4096 bytes need a buffer of at least 12288
                // bytes.
                Bytes = (ulong)Count * CS.ClusterSize;
            }
            else
            {
                Limit = ((ILinearSpace)Space).Size;
                Bytes = Count;
            }
            // The second test catches ulong wrap-around: Start = ulong.MaxValue and Count = 2 sum
            // to 1, which passes the limit test but is smaller than Start.
            if (Start + Count > Limit || Start + Count < Start)
                throw new SpaceAccessViolation(Start, Count, Limit);
            if (Buffer == null || Buffer.Size < Bytes)
                throw new SpaceException("Invalid destination buffer size");
        }
    }

    public class SpaceIOException : SpaceException
    {
        public SpaceIOException(ulong Start, uint Count, int Error)
            : base(String.Format("I/O error {0} at {1}, count {2}", Error, Start, Count))
        {
        }
    }

    public class SpaceAccessViolation : SpaceException
    {
        public SpaceAccessViolation(ulong Pos, ulong Count, ulong Limit)
            : base(String.Format("Access [{0}:{1}) is out of space limit {2}", Pos, Pos + Count, Limit))
        {
        }
    }
}
