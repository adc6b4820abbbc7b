/*
 * Base for writers that take segments at a movable position; Terminate only sets a flag that
 * derived writers may check during long operations.
 */
using System;

namespace NetFSTools
{
    public abstract class SegmentWriter : IDisposable
    {
        protected bool terminated = false;

        public abstract void Write(Segment s, UInt32 dataLength);
        public abstract void Dispose();

        public void Terminate()
        {
            terminated = true;
        }

        public abstract long Position
        {
            get;
            set;
        }
    }
}
