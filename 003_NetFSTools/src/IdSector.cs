/*
 * Describes the 512-byte block an ATA drive returns for IDENTIFY DEVICE: 256 16-bit words,
 * marshalled in order with Pack = 1, plus single-bit masks for reading the DMA and PIO mode words.
 * Each field carries a Description with a short label, an optional long text and an obsolete flag,
 * so fields can be labelled, and obsolete ones told apart, from metadata alone. A number in a
 * field name gives the word where that field starts, and the field sizes add up to match.
 */
using System;
using System.Runtime.InteropServices;
using SDK = Microsoft.Win32.SafeHandles;

namespace NetFSTools
{
    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    public struct IdSector
    {
        /// <summary>
        /// Bits 8 to 10 of MultiwordDMA report the selected mode; for a value of 0x0407, 0x0407
        /// &amp; 0x0400 is nonzero, so DMA2 is selected.
        /// </summary>
        public const uint MultiwordDMA_DMA0_SELECTED_BIT = 0x0100;
        public const uint MultiwordDMA_DMA1_SELECTED_BIT = 0x0200;
        public const uint MultiwordDMA_DMA2_SELECTED_BIT = 0x0400;

        /// <summary>
        /// Tested against wAdvancedPIO: a value of 0x0003 means both PIO 3 and PIO 4 are supported.
        /// </summary>
        public const uint PIO3_SUPPORTED = 0x0001;
        public const uint PIO4_SUPPORTED = 0x0002;

        /// <summary>
        /// Bit n of UltraDMA means mode n is supported, so a low byte of 0x3F covers modes 0 to 5.
        /// </summary>
        public const int UDMA_MODE0 = 0x01;
        public const int UDMA_MODE1 = 0x02;
        public const int UDMA_MODE2 = 0x04;
        public const int UDMA_MODE3 = 0x08;
        public const int UDMA_MODE4 = 0x10;
        public const int UDMA_MODE5 = 0x20;

        [Description ("General configuration (bit field)", LongDesc = "General configuration bit-significant information")]
        public ushort wGenConfig;
        [Description ("Obsolete 1", IsObsolete = true)]
        public ushort Obsolete1;
        [Description ("Specific Configuration (bit field)")]
        public ushort Specific;
        [Description ("Obsolete 3", IsObsolete = true)]
        public ushort Obsolete3;
        [Description ("Retired", IsObsolete = true)]
        public ushort Retired4;
        [Description ("Retired", IsObsolete = true)]
        public ushort Retired5;
        [Description ("Retired", IsObsolete = true)]
        public ushort Obsolete;
        /// <summary>
        /// ByValArray fields marshal inline; in a struct created with new they stay null until
        /// Marshal.PtrToStructure fills them.
        /// </summary>
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 3)]
        [Description ("Vendor Specific", LongDesc = "Reserved for assignment by the CompactFlash™ Association")]
        public ushort[] wVendorSpec1;
        /// <summary>
        /// The default Ansi marshalling makes each char one byte, so the 20 chars fill words 10 to
        /// 19; ATA swaps each character pair within its word, and this layout does not swap them
        /// back.
        /// </summary>
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 20)]
        [Description ("Serial", LongDesc = "Serial number (20 ASCII characters)")]
        public char[] sSerialNumber;
        [Description ("Retired", IsObsolete = true)]
        public ushort wBufferType;
        [Description ("Retired", IsObsolete = true)]
        public ushort wBufferSize;
        [Description ("Obsolete", IsObsolete = true)]
        public ushort wECCBytes;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 8)]
        [Description ("Firmware revision", LongDesc = "Firmware revision (8 ASCII characters)")]
        public char[] sFirmwareRev;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 40)]
        [Description ("Model number", LongDesc = "Model number (40 ASCII characters)")]
        public char[] sModelNumber;
        [Description ("Read multiple sectors (bit field)")]
        public ushort wReadMultiple;
        [Description ("Reserved", IsObsolete = true)]
        public ushort wDoubleWordIO;
        [Description ("Capabilities (bit field)")]
        public ushort wCapabilities;
        [Description ("Capabilities (bit field)")]
        public ushort wCapabilities50;
        [Description ("Obsolete", IsObsolete = true)]
        public ushort wPIOTimingMode;
        [Description ("Obsolete", IsObsolete = true)]
        public ushort wDMATimingMode;
        [Description ("Field validity (bit field)")]
        public ushort wExtValid;
        [Description ("Obsolete", IsObsolete = true)]
        public ushort wCurrCyls;
        [Description ("Obsolete", IsObsolete = true)]
        public ushort wCurrHeads;
        [Description ("Obsolete", IsObsolete = true)]
        public ushort wCurrSecsPerTrack;
        /// <summary>
        /// A uint, so it spans words 57 and 58.
        /// </summary>
        [Description ("Obsolete", IsObsolete = true)]
        public uint dwCurrCapacity;
        [Description ("Read multiple options (bit field)")]
        public ushort wMultSectorStuff;
        /// <summary>
        /// Words 60 and 61 read as one uint: the sector count reachable with 28-bit addressing.
        /// </summary>
        [Description ("Total number of user addressable sectors")]
        public uint TotalAddrSecs;
        [Description ("Obsolete", IsObsolete = true)]
        public ushort wSingleWordDMA;
        [Description ("Multiword DMA configuration (bit field)")]
        public ushort MultiwordDMA;
        [Description ("PIO modes supported (bit field)")]
        public ushort wAdvancedPIO;
        [Description ("Minimum Multiword DMA transfer cycle time per word")]
        public ushort wMinDMACycle;
        [Description ("Manufacturer’s recommended Multiword DMA transfer cycle time")]
        public ushort wRecDMACycle;
        [Description ("Minimum PIO transfer cycle time without flow control")]
        public ushort wMinPIOCycle;
        [Description ("Minimum PIO transfer cycle time with IORDY flow control")]
        public ushort wMinPIOCyclewIORDY;
        /// <summary>
        /// Words 69 to 79, which puts the next field at word 80.
        /// </summary>
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 11)]
        [Description ("Reserved", IsObsolete = true)]
        public ushort[] wReserved3;
        [Description ("Major version number (bit field)")]
        public ushort wMajorVerNum;
        [Description ("Minor version number")]
        public ushort wMinorVerNum;
        [Description ("Command set supported (bit field)")]
        public ushort CommandSet82;
        [Description ("Command set supported (bit field)")]
        public ushort CommandSet83;
        [Description ("Command set/feature supported extension (bit field)")]
        public ushort CommandSet84;
        [Description ("Command set/feature enabled (bit field)")]
        public ushort CommandSet85;
        [Description ("Command set/feature enabled (bit field)")]
        public ushort CommandSet86;
        [Description ("Command set/feature default (bit field)")]
        public ushort CommandSet87;
        [Description ("DMA Modes (bit field)")]
        public ushort UltraDMA;
        [Description ("Time required for security erase unit completion")]
        public ushort wSecurityEraseTime;
        [Description ("Time required for Enhanced security erase completion")]
        public ushort wEnhancedEraseTime;
        [Description ("Current advanced power management value")]
        public ushort wAPMCurrent;
        [Description ("Master Password Revision Code")]
        public ushort wMasterPasswordRev;
        [Description ("Hardware reset result (bit field)")]
        public ushort wHardResetResult;
        [Description ("Accoustic management (bit field)")]
        public ushort wAAM;
        [Description ("Stream Minimum Request Size")]
        public ushort wStreamMinSize;
        [Description ("Streaming Transfer Time - DMA")]
        public ushort wStreamTransferTime;
        [Description ("Streaming Access Latency - DMA and PIO")]
        public ushort wStreamAccessLatency;
        /// <summary>
        /// A uint spanning words 98 and 99, so MaxUserLBA48 starts at word 100.
        /// </summary>
        [Description ("Streaming Performance Granularity")]
        public uint wStreamingGranularity;
        /// <summary>
        /// A signed long over words 100 to 103; a 48-bit count never reaches the sign bit.
        /// </summary>
        [Description ("Maximum user LBA for 48-bit Address feature set")]
        public long MaxUserLBA48;
        [Description ("Streaming Transfer Time - PIO")]
        public ushort wStreamingTransferTime;
        [Description ("Reserved", IsObsolete = true)]
        public ushort wReserved105;
        [Description ("Physical sector size / Logical Sector Size (bit field)")]
        public ushort wSectorSizes;
        [Description ("Inter-seek delay for ISO-7779 acoustic testing in microseconds")]
        public ushort wInterseekDelay;
        [Description ("IEEE/NAA (bit field)")]
        public ushort wIEEE108;
        [Description ("IEEE/Unique ID (bit field)")]
        public ushort wIEEE109;
        [Description ("Unique ID (bit field)")]
        public ushort wIEEE110;
        [Description ("Unique ID (bit field)")]
        public ushort wIEEE111;
        /// <summary>
        /// A long over words 112 to 115.
        /// </summary>
        [Description ("Reserved for world wide name extension to 128 bits", IsObsolete = true)]
        public long wIEEE112;
        [Description ("Reserved for technical report-", IsObsolete = true)]
        public ushort wIEEE116;
        /// <summary>
        /// An int over words 117 and 118, so wReserved119 starts at word 119.
        /// </summary>
        [Description ("Words per Logical Sector")]
        public int wWordPerLogicalSector;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 8)]
        [Description ("Reserved", IsObsolete = true)]
        public ushort[] wReserved119;
        [Description ("Removable Media Status Notification feature set support (bit field)")]
        public ushort wRemMediaStatusNotification;
        [Description ("Security status (bit field)")]
        public ushort wSecurityStatus;
        /// <summary>
        /// Thirty-one words, 129 to 159.
        /// </summary>
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 31)]
        [Description ("Vendor Specific")]
        public ushort[] wVendorSpecific129;
        [Description ("CFA power mode 1 (bit field)")]
        public ushort wCFAPowerMode;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 15)]
        [Description ("Reserved for assignment by the CompactFlash™ Association", IsObsolete = true)]
        public ushort[] wCompactFlash161;
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 30)]
        [Description ("Current media serial number")]
        public ushort[] wCurrentMediaNumber;
        /// <summary>
        /// Forty-nine words, 206 to 254, which leaves the integrity word as word 255, the last of
        /// the 256.
        /// </summary>
        [MarshalAs (UnmanagedType.ByValArray, SizeConst = 49)]
        [Description ("Current media serial number")]
        public ushort[] wReserved206;
        /// <summary>
        /// The low byte is a signature and the high byte a checksum; in valid data all 512 bytes
        /// sum to zero.
        /// </summary>
        [Description ("Integrity word")]
        public ushort wIntegrity;
    }
}
