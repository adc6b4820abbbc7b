/*
 * Declares byte-exact layouts of FAT boot sectors and classifies a 512-byte sector as FAT12, FAT16
 * or FAT32. DetermineFatType first asks __GetFatClusters for the data cluster count, which is zero
 * whenever a sanity check fails. It then applies the cluster-count thresholds and checks the
 * extended boot signature byte. The structures use sequential layout with Pack = 1, so each field
 * sits at its on-disk offset with no padding.
 */
using System.Runtime.InteropServices;

namespace NetFSTools
{
    public class FATStruc
    {

        /// <summary>
        /// With the default ANSI marshalling each char takes one byte, so the fields other than bpb
        /// total 487 bytes and the struct spans 512 when bpb marshals to 25; the FAT16 and FAT32
        /// variants below follow the same arithmetic.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SCommonBootSector
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public char[] jump_code;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] oem_id;
            public BIOS_PARAMETER_BLOCK bpb;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 474)]
            public char[] boot_code;

            /// <summary>
            /// Read as a little-endian ushort, the bytes 0x55 and 0xAA at offsets 510 and 511 give
            /// 0xAA55.
            /// </summary>
            public ushort signature;
        }


        /// <summary>
        /// 26 bytes placed right after the BPB at offset 0x24, which puts boot_signature at 0x26,
        /// the byte DetermineFatType compares with 0x29 for FAT16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SFAT16EBPB
        {
            public byte drive_number;
            public byte reserved_1;
            public byte boot_signature;
            public uint volume_id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public char[] volume_label;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] file_system_type;
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SFAT16BootSector
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public char[] jump_code;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] oem_id;
            public BIOS_PARAMETER_BLOCK bpb;
            public SFAT16EBPB ebpb;

            /// <summary>
            /// 448 brings 3 + 8 + 25 + 26 + 448 + 2 to 512.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 448)]
            public char[] boot_code;
            public ushort signature;
        }


        /// <summary>
        /// 54 bytes after the BPB. fat_size_in_sectors lands at 0x24, where __GetFatClusters reads
        /// the 32-bit FAT size, and boot_signature lands at 0x42, the byte checked for FAT32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SFAT32EBPB
        {
            public uint fat_size_in_sectors;
            public ushort extended_flags;
            public ushort version;
            public uint root_cluster;
            public ushort fs_info_sector;
            public ushort boot_record_copy;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public char[] reserved0;
            public byte drive_number;

            public byte reserved1;
            public byte boot_signature;
            public uint volume_id;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public char[] volume_label;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] file_system_type;
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SFAT32BootSector
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public char[] jump_code;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] oem_id;
            public BIOS_PARAMETER_BLOCK bpb;
            public SFAT32EBPB ebpb;

            /// <summary>
            /// 420 completes 512 bytes together with the 54-byte extension and the 2-byte
            /// signature.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 420)]
            public char[] boot_code;
            public ushort signature;
        }


        public enum EFatType
        {
            ftFAT12, ftFAT16, ftFAT32
        }

        /// <summary>
        /// Only a 512-byte sector can be classified, and FatType is written only when true is
        /// returned.
        /// </summary>
        public static bool DetermineFatType(Segment sector, ref EFatType FatType)
        {
            if (sector.Size == 512)
            {
                uint clusters;
                clusters = __GetFatClusters(sector);
                if (clusters == 0)
                    return false;

                // Cluster-count thresholds alone separate the types: below 4085 is FAT12, below
                // 65525 FAT16, else FAT32; FAT16 and FAT32 also need the 0x29 signature byte, at
                // 0x26 for FAT16 and at 0x42 for FAT32.
                if (clusters < 4085)
                    FatType = EFatType.ftFAT12;
                else if (clusters >= 4085 && clusters < 65525 && Marshal.ReadByte(sector.Data, 0x26) == 0x29)
                    FatType = EFatType.ftFAT16;
                else if (clusters >= 65525 && Marshal.ReadByte(sector.Data, 0x42) == 0x29)
                    FatType = EFatType.ftFAT32;
                else
                    return false;
                return true;
            }
            else
                return false;
        }


        static uint __GetFatClusters(Segment Sector)
        {
            // Every failed check returns 0, which DetermineFatType treats as not a FAT sector.
            if ((ushort)Marshal.ReadInt16(Sector.Data, 510) != 0xaa55)
                return 0;

            byte fatCount = Marshal.ReadByte(Sector.Data, 0x10);
            if (fatCount == 0)
                return 0;

            uint bytesPerSector = unchecked((ushort)Marshal.ReadInt16(Sector.Data, 0x0b));
            // x & (x - 1) is zero only for powers of two and for zero: 512 & 511 is 0, but 600 &
            // 599 is not. Zero is rejected further down.
            if ((bytesPerSector & (bytesPerSector - 1)) != 0)
                return 0;

            byte sectorsPerCluster = Marshal.ReadByte(Sector.Data, 0x0d);
            // A zero byte also passes this test, because 0 & -1 is 0; the next check catches it.
            if (((sectorsPerCluster & (sectorsPerCluster - 1))) != 0)
                return 0;

            uint bytesPerCluster = bytesPerSector * sectorsPerCluster;
            // A cluster may hold at most 64 KiB: 512 × 128 is 65536 and allowed, while 4096 × 32
            // is rejected.
            if (((bytesPerCluster > 64 * 1024)) || (bytesPerSector == 0) || (sectorsPerCluster == 0))
                return 0;

            uint rootEntryCount = unchecked((ushort)Marshal.ReadInt16(Sector.Data, 0x11));
            // Rounds up to whole sectors: 224 entries × 32 bytes is 7168 bytes, or 14 sectors of
            // 512. A root entry count of zero gives zero sectors.
            uint rootDirSectorCount = unchecked((((rootEntryCount * 32) + bytesPerSector - 1) / bytesPerSector));
            uint reservedSectorCount = unchecked((ushort)Marshal.ReadInt16(Sector.Data, 0x0e));
            uint smallSectorCount = unchecked((ushort)Marshal.ReadInt16(Sector.Data, 0x13));
            uint fatSize;
            uint totalSectorCount;
            uint dataSectorCount;
            uint clusterCount;

            // The 16-bit total at 0x13 is used when nonzero; otherwise the 32-bit total at 0x20 is
            // used.
            if (smallSectorCount != 0)
                totalSectorCount = smallSectorCount;
            else
                totalSectorCount = (uint)Marshal.ReadInt32(Sector.Data, 0x20);


            // Likewise, the 16-bit FAT size at 0x16 is used when nonzero, else the 32-bit size at
            // 0x24.
            if (0 != (unchecked((ushort)Marshal.ReadInt16(Sector.Data, 0x16))))
                fatSize = unchecked((ushort)Marshal.ReadInt16(Sector.Data, 0x16));
            else
                fatSize = (uint)Marshal.ReadInt32(Sector.Data, 0x24);

            // Metadata larger than the total leaves no data sectors and no clusters.
            if ((ulong)reservedSectorCount + (ulong)fatCount * fatSize + rootDirSectorCount > totalSectorCount)
                return 0;
            // The check above sums in ulong so a huge FAT size cannot wrap it, and passing it
            // guarantees this uint subtraction cannot underflow.
            dataSectorCount = totalSectorCount;
            dataSectorCount -= (reservedSectorCount + (((uint)fatCount) * fatSize) + rootDirSectorCount);

            // Example, a 1.44 MB floppy: 2880 total sectors minus 1 reserved, 2 × 9 FAT and 14
            // root sectors leaves 2847. At one sector per cluster that is 2847 clusters, below
            // 4085, so FAT12.
            clusterCount = dataSectorCount / sectorsPerCluster;
            return clusterCount;
        }
    }
}
