/*
 * Covers MBR partition enumeration on a disk image with primary, extended and logical entries. A
 * copy of a logical-chain image is patched to each extended type, and an all-zero space with no
 * signature is refused. Mbr builds sectors in memory to exercise ValidateMBR.
 */
using System.Linq;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class PartitionTests
    {
        [Fact]
        public void EnumeratesPrimaryExtendedAndLogicalPartitions()
        {
            using (OSFileSpace space = Images.Open("disk.img"))
            {
                // Reports the primary FAT12 partition, the extended container and one logical
                // FAT16 partition. The logical start, 10240, is absolute rather than relative to
                // the container.
                PartitionInfo[] parts = PartitionTable.EnumPartitions(space).ToArray();
                Assert.Equal(3, parts.Length);
                Assert.Equal(2048u, parts[0].StartingSector);
                Assert.Equal(4096u, parts[0].SectorCount);
                Assert.Equal(EPartitionType.FAT12Partition, parts[0].PartitionType);
                Assert.Equal(EPartitionType.ExtendedPartition, parts[1].PartitionType);
                Assert.Equal(8192u, parts[1].StartingSector);
                Assert.Equal(10240u, parts[2].StartingSector);
                Assert.Equal(EPartitionType.FAT16Partition, parts[2].PartitionType);
                Assert.Equal("FAT 16", parts[2].FriendlyPartitionType);
                Assert.Equal("2 MB", parts[2].FriendlyPartitionSize);
            }
        }

        [Fact]
        public void EveryLogicalPartitionOfAChainIsListedUnderBothExtendedTypes()
        {
            string path = Images.Extract("logical.img");
            // Both 0x05 and 0x0F must be followed as extended types through the same chain of
            // logical partitions.
            foreach (byte type in new byte[] { 0x05, 0x0F })
            {
                // OpenWrite keeps the rest of the file, so only the type byte of the first entry,
                // at offset 4 of the entry at 446, changes in each pass.
                using (System.IO.FileStream f = System.IO.File.OpenWrite(path))
                {
                    f.Position = 446 + 4;
                    f.WriteByte(type);
                }
                using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
                {
                    PartitionInfo[] parts = PartitionTable.EnumPartitions(space).ToArray();
                    Assert.Equal(64u, parts[0].StartingSector);
                    // The chain's logical partitions have a type reported as UNKPartition, and all
                    // three starts must be found.
                    Assert.Equal(new uint[] { 128, 512, 1024 }, parts.Where(p => p.PartitionType == EPartitionType.UNKPartition).Select(p => p.StartingSector));
                }
            }
        }

        [Fact]
        public void TableWithoutSignatureIsRefused()
        {
            Assert.Throws<PartitionTableError>(() => PartitionTable.EnumPartitions(new ZeroSpace()).ToArray());
        }

        /// <summary>
        /// Writes the 0xAA55 signature at offset 510. For each entry pair it sets the boot flag at
        /// byte 0 and the type at byte 4 of the 16-byte entry at 446 + 16 * i; the other bytes stay
        /// zero.
        /// </summary>
        static Segment Mbr(params byte[][] entries)
        {
            Segment s = new Segment(512);
            System.Runtime.InteropServices.Marshal.WriteInt16(s.Data, 510, unchecked((short)0xAA55));
            for (int i = 0; i < entries.Length; i++)
            {
                System.Runtime.InteropServices.Marshal.WriteByte(s.Data, 446 + i * 16, entries[i][0]);
                System.Runtime.InteropServices.Marshal.WriteByte(s.Data, 446 + i * 16 + 4, entries[i][1]);
            }
            return s;
        }

        [Fact]
        public void ValidateMBRRules()
        {
            // One active entry plus an inactive extended entry is accepted.
            new MBR(Mbr(new byte[] { 0x80, 0x07 }, new byte[] { 0, 0x05 })).ValidateMBR();
            // A zeroed sector has no signature, and is refused.
            Assert.Throws<PartitionException>(() => new MBR(new Segment(512)).ValidateMBR());
            // A boot flag of 0x12 is refused, as are two active entries and an active entry of
            // either extended type.
            Assert.Throws<PartitionException>(() => new MBR(Mbr(new byte[] { 0x12, 0x07 })).ValidateMBR());
            Assert.Throws<PartitionException>(() => new MBR(Mbr(new byte[] { 0x80, 0x07 }, new byte[] { 0x80, 0x07 })).ValidateMBR());
            Assert.Throws<PartitionException>(() => new MBR(Mbr(new byte[] { 0x80, 0x05 })).ValidateMBR());
            Assert.Throws<PartitionException>(() => new MBR(Mbr(new byte[] { 0x80, 0x0F })).ValidateMBR());
            // IsValidMBR gives false instead of throwing for the same unsigned sector.
            Assert.False(new MBR(new Segment(512)).IsValidMBR());
        }

        /// <summary>
        /// Sixteen 512-byte clusters that always read as zeros; writes are discarded.
        /// </summary>
        class ZeroSpace : IClusterSpace
        {
            public uint ClusterSize { get { return 512; } }
            public ulong ClusterCount { get { return 16; } }
            public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination) { Destination.FillZero(); }
            public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite) { }
        }
    }
}
