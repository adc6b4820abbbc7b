/*
 * Represents a run of virtual cluster numbers as an immutable value: a start VCN, a tag and a
 * length in clusters, with range tests, copying and binary serialization. An extent covers VCNs
 * from VCN up to, but not including, VCN plus Length. Both the containment test and the overlap
 * test use that half-open range. ExtentException is the error type for extent handling.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace NetFSTools
{
    public class ExtentException : Exception
    {
        public ExtentException(string Message)
            : base(Message)
        {
        }
    }

    [Serializable()]
    public class Extent: ICloneable, ISerializable
    {
        private UInt64   __VCN;
        private UInt64   __Tag;
        private UInt64 __Length;

        public Extent(UInt64 AVCN, UInt64 ATag, UInt64 ALength)
        {
            this.__Length = ALength;
            this.__Tag = ATag;
            this.__VCN = AVCN;
        }

        public override bool Equals(object obj)
        {
            Extent ext = (Extent)obj;
            return ext.VCN == this.VCN && ext.Tag == this.Tag && ext.Length == this.Length;
        }

        public UInt64 VCN
        {
            get
            {
                return __VCN;
            }
        }

        public UInt64 Tag
        {
            get
            {
                return __Tag;
            }
        }

        public UInt64 Length
        {
            get
            {
                return __Length;
            }
        }

        /// <summary>
        /// True when VCN lies in the half-open range, so an extent of length zero contains no VCN.
        /// </summary>
        public bool HasVCN(UInt64 VCN)
        {
            if (VCN >= __VCN && VCN < __VCN + __Length)
                return true;

            return false;
        }

        /// <summary>
        /// Tests whether either extent starts inside the other. Example: this extent at VCN 10 with
        /// length 5 covers 10 to 14. E at VCN 14 overlaps it, E at VCN 15 does not, so adjacent
        /// extents do not count as overlapping.
        /// </summary>
        public bool Overlaps(Extent E)
        {
            if (E.VCN >= __VCN && E.VCN < __VCN + __Length)
                return true;

            if (__VCN >= E.VCN && __VCN < E.VCN + E.Length)
                return true;

            return false;
        }

        public static bool Overlaps(Extent A, Extent B)
        {
            return A.Overlaps(B);
        }

        public override string ToString()
        {
            return "EXTENT(VCN: " + __VCN + "; TAG: " + __Tag + "; LEN: " + __Length + ")";
        }

        public object Clone()
        {
            return new Extent(__VCN, __Tag, __Length);
        }

        /// <summary>
        /// Deserialization constructor. The key names must match those written by GetObjectData,
        /// while the order they are read in does not matter.
        /// </summary>
        public Extent(SerializationInfo information, StreamingContext context)
        {
            __Length = information.GetUInt64("len");
            __Tag = information.GetUInt64("tag");
            __VCN = information.GetUInt64("vcn");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("vcn", __VCN);
            info.AddValue("len", __Length);
            info.AddValue("tag", __Tag);
        }
    }

}
