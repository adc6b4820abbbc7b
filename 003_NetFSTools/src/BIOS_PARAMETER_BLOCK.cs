/*
 * Lays out the BIOS parameter block byte for byte so it can be marshalled straight out of a boot
 * sector; Pack = 1 keeps all 25 bytes free of padding.
 */
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    public struct BIOS_PARAMETER_BLOCK
    {
        /// <summary>
        /// NTFSBootSector reads this as the sector size and rejects a zero value.
        /// </summary>
        public ushort bytes_per_sector;
        public byte sectors_per_cluster;
        public ushort reserved_sectors;
        public byte fats;
        public ushort root_entries;
        public ushort sectors;
        public byte media_type;
        public ushort sectors_per_fat;
        public ushort sectors_per_track;
        public ushort heads;
        public uint hidden_sectors;
        public uint large_sectors;
    }
}
