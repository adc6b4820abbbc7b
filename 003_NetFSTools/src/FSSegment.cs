/*
 * Exception types for segment writing; the terminated variant derives from the general one, so
 * catching SegmentWriterException also catches it.
 */
using System;
using System.Diagnostics.Contracts;

namespace NetFSTools
{
    public class SegmentWriterException : Exception
    {
        public SegmentWriterException(string message) : base(message) { }
    }

    public class SegmentWriterTerminatedException : SegmentWriterException
    {
        public SegmentWriterTerminatedException(string message) : base(message) { }
    }

}
