/*
 * Raw layouts of the master boot record and its partition entries, marshalled byte for byte with
 * Pack = 1, plus a serializable pair of a sector and a tag.
 */
using System;
using SysComp = System.ComponentModel;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    [Serializable]
    public struct FSDirectorySignatureInfo
    {
        public uint Sector;
        public uint Tag;
    }

    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    public struct PartitionEntry
    {
        public byte boot_state;
        public byte begin_head;
        public byte begin_sector;
        public byte begin_cylinder;
        public byte partition_type;
        public byte end_head;
        public byte end_sector;
        public byte end_cylinder;
        public uint starting_sector;
        public uint sectors_count;
    }

    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    internal struct MasterBootRecord
    {
        /// <summary>
        /// 446 code bytes, four 16-byte entries and a 2-byte signature total 512 bytes, one sector.
        /// </summary>
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 446)]
        public byte[] boot_code;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 4)]
        public PartitionEntry[] entries;
        public ushort signature;
    }
}
