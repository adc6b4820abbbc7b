/*
 * Describes a named NTFS data stream and its size in one of two ways: a small stream held in a
 * single Segment, or a big stream built from non-resident transports. For a big stream, the
 * extents of all its transports are merged into one ExtentList. Its size is the largest DataSize
 * among those transports, and it can be marked compressed with one fixed nonzero compression unit.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// Base class for all descendants
    /// </summary>
    public abstract class NTFSDataStreamDescriptor
    {
        /// <summary>
        /// Stays an empty string when the parameterless constructor is used.
        /// </summary>
        private string __Name;

        /// <summary>
        /// Abstract property, returns stream size
        /// </summary>
        public abstract UInt64 Size { get; }

        public NTFSDataStreamDescriptor()
        {
            __Name = "";
        }

        public NTFSDataStreamDescriptor(string AName)
        {
            __Name = AName;
        }


        public string Name
        {
            get { return __Name; }
        }
    }

    public class NTFSSmallDataStreamDescriptor : NTFSDataStreamDescriptor
    {
        private Segment __Segment;

        public NTFSSmallDataStreamDescriptor(string Name, Segment Seg, bool CloneSegment)
            : base(Name)
        {
            // With CloneSegment false, the descriptor keeps the caller's Segment instance itself,
            // so Size and Segment reflect that same object.
            if (CloneSegment)
                __Segment = (Segment)Seg.Clone();
            else
                __Segment = Seg;
        }

        public Segment Segment
        {
            get { return __Segment; }
        }

        public override ulong Size
        {
            get { return __Segment.Size; }
        }
    }

    public class NTFSBigDataStreamDescriptor : NTFSDataStreamDescriptor
    {
        /// <summary>
        /// Built on first read of the ExtentList property and null until then, so transports added
        /// earlier are only held in __Transports.
        /// </summary>
        private ExtentList __ExtentList = null;
        private UInt64 __Size = 0;

        private bool __IsCompressed = false;
        private byte __CompressionUnit = 0;

        private List<NTFSNonResidentTransport> __Transports = new List<NTFSNonResidentTransport>();

        public NTFSBigDataStreamDescriptor(string Name) : base(Name) { }

        public void ExtendWithTransport(NTFSNonResidentTransport transport)
        {
            // After the list has been built, each new transport is appended directly; before that,
            // it waits in __Transports and is merged on first access. Both paths keep the order in
            // which transports were added.
            if (__ExtentList != null)
            {
                __ExtentList.Extend(transport.Extents);
            }

            __Transports.Add(transport);

            // Size is the maximum DataSize over all transports, not the sum: transports reporting
            // 4096 and then 12288 give 12288.
            if (transport.DataSize > __Size)
                __Size = transport.DataSize;
        }

        public void MarkAsCompressed(byte ACompressionUnit)
        {
            // Repeated calls must pass the same unit, and zero is refused. A stored unit is
            // therefore always nonzero.
            if (__IsCompressed && (__CompressionUnit != ACompressionUnit))
                throw new NTFSException("Internal error: different compression units for same compressed block");

            if (ACompressionUnit == 0)
                throw new NTFSException("Invalid compression unit value");

            __IsCompressed = true;
            __CompressionUnit = ACompressionUnit;
        }

        public ExtentList ExtentList
        {
            get 
            {
                if (__ExtentList != null)
                    return __ExtentList;

                // Merges every transport seen so far, in insertion order, and caches the result
                // for later reads and for ExtendWithTransport.
                __ExtentList = new ExtentList();

                foreach (NTFSNonResidentTransport transport in __Transports)
                {
                    __ExtentList.Extend(transport.Extents);
                }
                return __ExtentList; 
            }
        }

        public override ulong Size
        {
            get { return __Size; }
        }

        public bool IsCompressed
        {
            get { return __IsCompressed; }
        }

        public byte CompressionUnit
        {
            get { return __CompressionUnit; }
        }
    }
}
