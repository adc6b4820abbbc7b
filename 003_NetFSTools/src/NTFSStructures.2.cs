/*
 * Parses NTFS records held in memory segments. NTFSFileEntry checks a FILE record, undoes the
 * update sequence fixups in place, then walks the attribute headers into resident and non-resident
 * lists, from which the name, index root and index allocation views are built. NTFSIndexRootAttr
 * walks the entries of a resident $INDEX_ROOT, and NTFSIndexEntry reads the fields of each entry.
 * The views keep the shared segment and an offset and read fields on demand, so they see whatever
 * the segment holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    public enum ATTR_TYPES : uint
    {
        AT_UNUSED = 0,
        AT_STANDARD_INFORMATION = 0x10,
        AT_ATTRIBUTE_LIST = 0x20,
        AT_FILE_NAME = 0x30,
        AT_OBJECT_ID = 0x40,
        AT_SECURITY_DESCRIPTOR = 0x50,
        AT_VOLUME_NAME = 0x60,
        AT_VOLUME_INFORMATION = 0x70,
        AT_DATA = 0x80,
        AT_INDEX_ROOT = 0x90,
        AT_INDEX_ALLOCATION = 0xA0,
        AT_BITMAP = 0xB0,
        AT_REPARSE_POINT = 0xC0,
        AT_EA_INFORMATION = 0xD0,
        AT_EA = 0xE0,
        AT_PROPERTY_SET = 0xF0,
        AT_LOGGED_UTILITY_STREAM = 0x100,
        AT_FIRST_USER_DEFINED_ATTRIBUTE = 0x1000,
        AT_END = 0xFFFFFFFF,
    }

    /// <summary>
    /// MFT record numbers of the NTFS meta files.
    /// </summary>
    public enum NTFSMetaFiles
    {
        cmfMFT = 0,
        cmfLogFile = 2,
        cmfVolume = 3,
        cmfAttrDef = 4,
        cmfRootDirectory = 5,
        cmfBitmap = 6,
        cmfBoot = 7,
        cmfBadClus = 8,
        cmfSecure = 9,
        cmfUpCase = 10,
        cmfExtendDir = 11,
    }

    /// <summary>
    /// One MFT record (MFT_RECORD layout): the constructor checks the magic, applies the update
    /// sequence fixups and reads the attributes. MFTRef carries the record's sequence number in its
    /// high 16 bits, as the references in attribute lists and file names do.
    /// </summary>
    public class NTFSFileEntry
    {
        Segment __Segment;
        ulong __MFTRef;
        List<NTFSResidentTransport> __Residents = new List<NTFSResidentTransport>();
        List<NTFSNonResidentTransport> __NonResidents = new List<NTFSNonResidentTransport>();

        public NTFSFileEntry(Segment Seg, uint SectorSize, bool CloneSegment, ulong MFTRef)
        {
            // The fixups below write into __Segment, so without CloneSegment they land in the
            // caller's segment.
            __Segment = CloneSegment ? (Segment)Seg.Clone() : Seg;

            // 48 bytes is the size of the MFT_RECORD header layout, which covers every header
            // field read here; the size test runs first, so Magic is never read from a shorter
            // buffer.
            if (__Segment.Size < 48 || !is_valid_mft_magic(Magic))
                throw new NTFSException("Invalid MFT record magic number");

            // Fixups must run before any attribute is read, because until then the last two bytes
            // of each sector hold the update sequence number in place of data.
            __ApplyFixups(SectorSize);

            __MFTRef = MFTRef;
            // A bare record number gets the sequence number from offset 16 in bits 48 to 63:
            // record 5 with sequence 5 becomes 0x0005000000000005. A reference with bits outside
            // the mask, or the unknown marker, is kept as it is.
            if (MFTRef != CommonConstants.NTFS_MFT_REF_UNKNOWN && (MFTRef & ~CommonConstants.NTFS_MFT_REF_MASK) == 0)
                __MFTRef = MFTRef | ((ulong)SequenceNumber << 48);

            uint Pos = AttrsOffset;
            // The walk runs from AttrsOffset to BytesInUse, clipped to the segment size.
            uint Limit = Math.Min(BytesInUse, __Segment.Size);
            // Each header needs 8 bytes for type and length; an AT_END type, or too few bytes
            // left, ends the walk.
            while (Pos + 8 <= Limit)
            {
                ATTR_TYPES Type = (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)Pos);
                if (Type == ATTR_TYPES.AT_END)
                    break;
                uint Length = (uint)Marshal.ReadInt32(__Segment.Data, (int)Pos + 4);
                // A zero length would make the loop repeat forever, and an overrun would read
                // beyond the used area, so both throw.
                if (Length == 0 || Pos + Length > Limit)
                    throw new NTFSException("Invalid attribute length in MFT record: " + Length);
                // Byte 8 of an attribute header is the non-resident flag; 0 means the value is
                // stored inside the record.
                if (Marshal.ReadByte(__Segment.Data, (int)Pos + 8) == 0)
                    __Residents.Add(new NTFSResidentTransport(__Segment, Pos));
                else
                    __NonResidents.Add(new NTFSNonResidentTransport(__Segment, Pos));
                Pos += Length;
            }
        }

        void __ApplyFixups(uint SectorSize)
        {
            int UsaOfs = (ushort)Marshal.ReadInt16(__Segment.Data, 4);
            int UsaCount = (ushort)Marshal.ReadInt16(__Segment.Data, 6);
            // UsaCount includes the USN itself, so a count of zero, or an array running past the
            // buffer, means the record is corrupt.
            if (UsaCount == 0 || UsaOfs + UsaCount * 2 > __Segment.Size)
                throw new NTFSException("MFT record usa not in buffer");

            short Usn = Marshal.ReadInt16(__Segment.Data, UsaOfs);
            // Sector i must end in the USN, and that word is replaced by saved word i; with
            // 512-byte sectors, a 1024-byte record and UsaCount 3, offsets 510 and 1022 are
            // restored, and the loop stops at the segment end.
            for (int i = 1; i < UsaCount && i * SectorSize <= __Segment.Size; i++)
            {
                int Pos = (int)(i * SectorSize) - 2;
                if (Marshal.ReadInt16(__Segment.Data, Pos) != Usn)
                    throw new NTFSException("MFT record: USN validation failed");
                Marshal.WriteInt16(__Segment.Data, Pos, Marshal.ReadInt16(__Segment.Data, UsaOfs + i * 2));
            }
        }

        public static bool is_valid_mft_magic(NTFS_RECORD_TYPES Magic)
        {
            return Magic == NTFS_RECORD_TYPES.magic_FILE;
        }

        NTFS_RECORD_TYPES Magic
        {
            get { return (NTFS_RECORD_TYPES)Marshal.ReadInt32(__Segment.Data, 0); }
        }

        ushort SequenceNumber
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, 16); }
        }

        ushort AttrsOffset
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, 20); }
        }

        ushort Flags
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, 22); }
        }

        uint BytesInUse
        {
            get { return (uint)Marshal.ReadInt32(__Segment.Data, 24); }
        }

        public Segment Segment
        {
            get { return __Segment; }
        }

        public ulong MFTRef
        {
            get { return __MFTRef; }
        }

        public ulong BaseMFTRef
        {
            get { return (ulong)Marshal.ReadInt64(__Segment.Data, 32); }
        }

        public bool IsBaseEntry
        {
            get { return BaseMFTRef == 0; }
        }

        /// <summary>
        /// A record that is not in use.
        /// </summary>
        public bool IsDeleted
        {
            get { return (Flags & 1) == 0; }
        }

        /// <summary>
        /// Bit 1 of Flags marks a directory record, as bit 0 marks a record in use.
        /// </summary>
        public bool IsDirectoryEntry
        {
            get { return (Flags & 2) != 0; }
        }

        /// <summary>
        /// Disk sector of the record, set by whoever found it.
        /// </summary>
        public ulong Tag { get; set; }

        public List<NTFSResidentTransport> Residents
        {
            get { return __Residents; }
        }

        public List<NTFSNonResidentTransport> NonResidents
        {
            get { return __NonResidents; }
        }

        public IEnumerable<NTFSFileNameAttr> EnumFileNames()
        {
            // Each call walks the residents again; a record with hard links or a separate DOS name
            // yields several names.
            foreach (NTFSResidentTransport T in __Residents)
                if (T.Type == ATTR_TYPES.AT_FILE_NAME)
                    yield return new NTFSFileNameAttr(__Segment, T.Offset + T.ValueOffset, T.ValueLength, __MFTRef);
        }

        public IEnumerable<NTFSIndexRootAttr> EnumIndexRoots()
        {
            foreach (NTFSResidentTransport T in __Residents)
                if (T.Type == ATTR_TYPES.AT_INDEX_ROOT)
                    yield return new NTFSIndexRootAttr(__Segment, T.Offset + T.ValueOffset, T.ValueLength, T);
        }

        public IEnumerable<NTFSIndexBlockAttr> EnumIndexBlocks()
        {
            foreach (NTFSNonResidentTransport T in __NonResidents)
                if (T.Type == ATTR_TYPES.AT_INDEX_ALLOCATION)
                    yield return new NTFSIndexBlockAttr(T);
        }

        /// <summary>
        /// Allocated size over the cluster count of the first non-resident attribute that starts
        /// at VCN 0.
        /// </summary>
        public uint DetermineClusterSize()
        {
            foreach (NTFSNonResidentTransport T in __NonResidents)
            {
                // Allocated size 16384 over VCNs 0 to 3 gives 4096; requiring HighestVCN >=
                // LowestVCN keeps the divisor at least 1.
                if (T.LowestVCN == 0 && T.HighestVCN >= T.LowestVCN && T.AllocatedSize > 0)
                    return (uint)(T.AllocatedSize / (T.HighestVCN - T.LowestVCN + 1));
            }
            return CommonConstants.CLUSTER_SIZE_UNKNOWN;
        }

        public string DetermineFileName()
        {
            foreach (NTFSFileNameAttr FNA in EnumFileNames())
                if (!FNA.IsDOSFileNameOnly)
                    return FNA.FileName;
            return null;
        }

        public ulong DetermineDataStartCluster()
        {
            // The unnamed data stream; gives ulong.MaxValue when that stream is resident or
            // missing, since only non-resident attributes are searched.
            return __FirstLCN(ATTR_TYPES.AT_DATA, "");
        }

        public ulong DetermineINDXStartCluster()
        {
            // $I30 names a directory's file name index.
            return __FirstLCN(ATTR_TYPES.AT_INDEX_ALLOCATION, "$I30");
        }

        ulong __FirstLCN(ATTR_TYPES Type, string Name)
        {
            foreach (NTFSNonResidentTransport T in __NonResidents)
                if (T.Type == Type && T.Name == Name && T.LowestVCN == 0)
                    return T.FirstLCN;
            // Callers must test for ulong.MaxValue before treating the result as a cluster number.
            return ulong.MaxValue;
        }
    }

    /// <summary>
    /// Value of an $INDEX_ROOT attribute: indexed attribute type, collation, index block size and
    /// the index header, whose entries follow it.
    /// </summary>
    public class NTFSIndexRootAttr
    {
        Segment __Segment;
        uint __Offset;
        uint __Length;
        NTFSResidentTransport __Transport;

        public NTFSIndexRootAttr(Segment ASegment, uint AOffset, uint ALength, NTFSResidentTransport Transport)
        {
            __Segment = ASegment;
            __Offset = AOffset;
            __Length = ALength;
            __Transport = Transport;
            // 32 bytes is the 16-byte root header plus the 16-byte index header, the least a valid
            // value holds.
            if (ALength < 32 || AOffset + ALength > ASegment.Size)
                throw new NTFSException("Invalid index root attribute length: " + ALength);
        }

        public NTFSResidentTransport Transport
        {
            get { return __Transport; }
        }

        public ATTR_TYPES AttrTypes
        {
            // Offset 0 of the value is the attribute type the index covers, for example
            // AT_FILE_NAME for a directory.
            get { return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)__Offset); }
        }

        public uint IndexBlockSize
        {
            get { return (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 8); }
        }

        public IEnumerable<NTFSIndexEntry> EnumEntries()
        {
            // Entry offsets count from the index header at byte 16 of the value.
            uint Pos = __Offset + 16 + (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 16);
            // End is the end of the attribute value, so entries stay within the attribute whatever
            // offsets the header gives.
            uint End = __Offset + __Length;
            while (Pos + 16 <= End)
            {
                NTFSIndexEntry E = new NTFSIndexEntry(__Segment, Pos);
                // The end entry is not yielded; a zero length or an overrun also stops the walk,
                // so a damaged root yields only the entries before the damage.
                if (E.IsEnd || E.Length == 0 || Pos + E.Length > End)
                    break;
                yield return E;
                Pos += E.Length;
            }
        }
    }

    /// <summary>
    /// One index entry: the indexed file's reference, the lengths and flags, then the key.
    /// </summary>
    public class NTFSIndexEntry
    {
        Segment __Segment;
        uint __Offset;

        public NTFSIndexEntry(Segment ASegment, uint AOffset)
        {
            __Segment = ASegment;
            __Offset = AOffset;
            // Only the 16-byte entry header is checked against the segment.
            if (AOffset + 16 > ASegment.Size)
                throw new NTFSException("Index entry out of buffer");
        }

        public ulong IndexedFileMFTRef
        {
            // The full reference, with the sequence number in its high 16 bits.
            get { return (ulong)Marshal.ReadInt64(__Segment.Data, (int)__Offset); }
        }

        public ushort Length
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 8); }
        }

        public ushort KeyLength
        {
            get { return (ushort)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 10); }
        }

        internal bool IsEnd
        {
            // The flags sit at offset 12, and INDEX_ENTRY_END marks the last entry of a node.
            get { return (Marshal.ReadInt16(__Segment.Data, (int)__Offset + 12) & (short)INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) != 0; }
        }

        public Segment Key
        {
            // The key starts right after the 16-byte header and runs for KeyLength bytes.
            get { return new Segment(__Segment, __Offset + 16, KeyLength); }
        }
    }
}
