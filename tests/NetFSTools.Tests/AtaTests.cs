/*
 * Builds a 512-byte ATA IDENTIFY sector by hand and maps it onto IdSector through a pinned handle.
 * It then checks what ATADeviceInfo reads from it: model, serial and firmware strings, LBA28 and
 * LBA48 support, sector count, sector size and security lock level. The same buffer is patched
 * step by step, so later asserts depend on the bytes set earlier.
 */
using System.Runtime.InteropServices;
using System.Text;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class AtaTests
    {
        /// <summary>
        /// Pads the text with spaces to length and swaps each byte pair, so "SN" is stored as
        /// 'N','S'. The length must be even, or padded[i + 1] reads past the end.
        /// </summary>
        static void Text(byte[] sector, int offset, string text, int length)
        {
            byte[] padded = Encoding.ASCII.GetBytes(text.PadRight(length));
            // identify strings hold two characters a word, high byte first
            for (int i = 0; i < length; i += 2)
            {
                sector[offset + i] = padded[i + 1];
                sector[offset + i + 1] = padded[i];
            }
        }

        static IdSector Identify(byte[] sector)
        {
            // Pinning stops the garbage collector from moving the array while PtrToStructure
            // copies from its address. The finally releases the pin even if marshalling throws.
            GCHandle pin = GCHandle.Alloc(sector, GCHandleType.Pinned);
            try { return (IdSector)Marshal.PtrToStructure(pin.AddrOfPinnedObject(), typeof(IdSector)); }
            finally { pin.Free(); }
        }

        [Fact]
        public void IdentifySectorGivesModelSerialSizeAndSecurity()
        {
            byte[] sector = new byte[512];
            // Byte offsets are word numbers times two: 20 is word 10, 46 is word 23 and 54 is word
            // 27.
            Text(sector, 20, "SN1234", 20);
            Text(sector, 46, "FW01", 8);
            Text(sector, 54, "TEST DISK MODEL", 40);
            sector[99] = 0x02;                // word 49 bit 9: LBA
            // Words are little-endian, so byte 121 = 0x10 makes word 60 equal to 0x1000.
            sector[120] = 0x00; sector[121] = 0x10; // words 60-61: 0x1000 sectors
            sector[256] = 0x03;               // word 128: security supported and enabled, not locked

            ATADeviceInfo info = new ATADeviceInfo(Identify(sector));
            Assert.Equal("TEST DISK MODEL", info.Model);
            Assert.Equal("SN1234", info.Serial);
            Assert.Equal("FW01", info.Firmware);
            Assert.True(info.LBA28Supported);
            Assert.False(info.LBA48Supported);
            Assert.Equal(0x1000ul, info.SectorCount);
            Assert.Equal(512u, info.SectorSize);
            Assert.Equal(LockedStatus.lsNotLocked, info.LockedStatus);
            sector[256] = 0x07;               // bit 2: locked, at the high level
            Assert.Equal(LockedStatus.lsLockedHigh, new ATADeviceInfo(Identify(sector)).LockedStatus);

            sector[167] = 0x04;               // word 83 bit 10: LBA48
            // Words 100-103 are read as a little-endian 64-bit count: 0x34, 0x12, 0x01 give
            // 0x11234. With LBA48 now set, this count replaces the 0x1000 from words 60-61.
            sector[200] = 0x34; sector[201] = 0x12; sector[202] = 0x01; // words 100-103
            // Byte 257 is the high byte of word 128.
            sector[257] = 0x01;               // locked maximum wins
            info = new ATADeviceInfo(Identify(sector));
            Assert.Equal(0x11234ul, info.SectorCount);
            Assert.Equal(LockedStatus.lsLockedMaximum, info.LockedStatus);
        }
    }
}
