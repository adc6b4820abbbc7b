using System.Runtime.InteropServices;
using System;

namespace NetFSTools
{
    /// <summary>
    /// Each value is a four-letter ASCII tag read as a little-endian uint; the bytes
    /// 'F','I','L','E' give 0x454C4946.
    /// </summary>
    public enum NTFS_RECORD_TYPES
    {
        magic_NULL = 0x00000000,
        magic_FILE = 0x454C4946,
        magic_INDX = 0x58444E49,
        magic_HOLE = 0x454C4F48,
        magic_RSTR = 0x52545352,
        magic_RCRD = 0x44524352,
        magic_CHKD = 0x444B4843,
        magic_BAAD = 0x44414142,
    }

    public enum FILE_ATTR_FLAGS
    {
        FILE_ATTR_READONLY = 0x0001,
        FILE_ATTR_HIDDEN = 0x0002,
        FILE_ATTR_SYSTEM = 0x0004,
        FILE_ATTR_DIRECTORY = 0x0010,
        FILE_ATTR_ARCHIVE = 0x0020,
        FILE_ATTR_DEVICE = 0x0040,
        FILE_ATTR_NORMAL = 0x0080,
        FILE_ATTR_TEMPORARY = 0x0100,
        FILE_ATTR_SPARSE_FILE = 0x0200,
        FILE_ATTR_REPARSE_POINT = 0x0400,
        FILE_ATTR_COMPRESSED = 0x0800,
        FILE_ATTR_OFFLINE = 0x1000,
        FILE_ATTR_NOT_CONTENT_INDEXED = 0x2000,
        FILE_ATTR_ENCRYPTED = 0x4000,
        /// <summary>
        /// VALID_FLAGS (0x7FB7) leaves out 0x0008 and DEVICE. VALID_SET_FLAGS (0x31A7) keeps only
        /// READONLY, HIDDEN, SYSTEM, ARCHIVE, NORMAL, TEMPORARY, OFFLINE and NOT_CONTENT_INDEXED.
        /// </summary>
        FILE_ATTR_VALID_FLAGS = 0x7FB7,
        FILE_ATTR_VALID_SET_FLAGS = 0x31A7,
        FILE_ATTR_DUP_FILE_NAME_INDEX_PRESENT = 0x10000000,
        FILE_ATTR_DUP_VIEW_INDEX_PRESENT = 0x20000000,
    }

    public enum FILE_NAME_TYPE_FLAGS
    {
        FILE_NAME_POSIX = 0,
        FILE_NAME_WIN32 = 1,
        FILE_NAME_DOS = 2,
        /// <summary>
        /// Equals WIN32 | DOS, meaning one name serves both namespaces.
        /// </summary>
        FILE_NAME_WIN32_AND_DOS = 3,
    }

    public enum ATTR_FLAGS
    {
        ATTR_IS_COMPRESSED = 0x0001,
        /// <summary>
        /// Any nonzero value under this mask means compressed, and ATTR_IS_COMPRESSED is one such
        /// value.
        /// </summary>
        ATTR_COMPRESSION_MASK = 0x00ff,
        ATTR_IS_ENCRYPTED = 0x4000,
        ATTR_IS_SPARSE = 0x8000,
    }

    public enum RESIDENT_ATTR_FLAGS
    {
        RESIDENT_ATTR_IS_INDEXED = 0x01,
    }

    public enum COLLATION_RULES
    {
        COLLATION_BINARY = 0x00,
        COLLATION_FILE_NAME = 0x01,
        COLLATION_UNICODE_STRING = 0x02,
        COLLATION_NTOFS_ULONG = 0x10,
        COLLATION_NTOFS_SID = 0x11,
        COLLATION_NTOFS_SECURITY_HASH = 0x12,
        COLLATION_NTOFS_ULONGS = 0x13,
    }

    public enum INDEX_ENTRY_FLAGS
    {
        INDEX_ENTRY_NODE = 1,
        INDEX_ENTRY_END = 2,
    }

    // Structure for INDEX_ATTRIBUTE.flags
    public enum INDEX_HEADER_FLAGS
    {
        /// <summary>
        /// Several names share a value (SMALL_INDEX and LEAF_NODE are both 0), so mask with
        /// NODE_MASK and compare numbers. Formatting a value may print either name.
        /// </summary>
        SMALL_INDEX = 0,
        LARGE_INDEX = 1,
        LEAF_NODE = 0,
        INDEX_NODE = 1,
        NODE_MASK = 1,
    }

    /// <summary>
    /// Exactly 512 bytes, with bpb at offset 11 and end_of_sector_marker at offset 510.
    /// </summary>
    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    internal struct NTFS_BOOT_SECTOR
    {
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] jump_code;
        public ulong oem_id;
        public BIOS_PARAMETER_BLOCK bpb;
        public uint unused;
        public ulong number_of_sectors;
        public ulong mft_lcn;
        public ulong mftmirr_lcn;
        /// <summary>
        /// A negative value means a record size of 2 to the power of minus the value, so -10 gives
        /// 1024 bytes. A positive value counts clusters.
        /// </summary>
        public sbyte clusters_per_mft_record;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] reserved0;
        public sbyte clusters_per_index_record;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] reserved1;
        public ulong volume_serial_number;
        public uint checksum;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 426)]
        public byte[] bootstrap;
        public ushort end_of_sector_marker;
    }

    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    internal struct MFT_RECORD
    {
        [MarshalAs (UnmanagedType.U4)]
        public NTFS_RECORD_TYPES magic;			/* Usually the constant "FILE" */
        /// <summary>
        /// The array at usa_ofs holds one check word plus one saved word per sector, so usa_count
        /// is 3 for a 1024-byte record with 512-byte sectors. Apply these fixups before reading
        /// past the first sector.
        /// </summary>
        public ushort usa_ofs;
        public ushort usa_count;
        [MarshalAs (UnmanagedType.U8)]
        public ulong lsn;			/* Log file sequence number */


        public ushort sequence_number;	/* Sequence number, incremented on each 
							   reuse of the segment, except 0. */
        public ushort link_count;	/* Number of hard links, i.e. the number of 
						   directory entries referencing this. */
        public ushort attrs_offset;	/* Byte offset to the first attribute. */
        public ushort flags;		/* Bit array of MFT_RECORD_* flags. */


        public uint bytes_in_use;	/* Number of bytes used in this record. */
        public uint bytes_allocated;	/* Number of bytes allocated for this record, 
						   i.e. the record size. */

        [MarshalAs (UnmanagedType.U8)]
        public ulong base_mft_record;	/* This is zero for base MFT records, i.e. 
						   for records that do not contain attributes 
						   that do not fit in a single MFT_RECORD or 
						   records containing those attributes. 
						   Otherwise if this MFT_RECORD is an 
						   attribute list extension to some other 
						   MFT_RECORD then this is the reference of 
						   the MFT_RECORD this MFT_RECORD is an 
						   extension of.*/


        public ushort next_attr_instance;	/* The instance number that will be 
							   assigned to the next attribute added to 
							   the MFT_RECORD. NOTE: Incremented each 
							   time after it is used. NOTE: Every time
							   the MFT_RECORD is reused this number 
							   is set to zero. NOTE: The first instance
							   number is always zero. */

        public ushort reserved;  /* Reserved/alignment. */

        public uint mft_record_number; /* Number of this MFT_RECORD. */


    }
}
