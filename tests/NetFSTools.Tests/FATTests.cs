/*
 * Reads sector 0 of each FAT image and checks type detection by FATStruc and by the FATBootSector
 * factory, along with the total sector count after Initialize. A blank sector must be rejected by
 * both, and a FAT16 constructor must refuse a FAT12 sector.
 */
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class FATTests
    {
        static Segment BootSector(string image)
        {
            using (OSFileSpace space = Images.Open(image))
            {
                Segment sector = new Segment(512);
                // With 512-byte clusters, cluster 0 is the boot sector. The Segment is returned
                // after the space is disposed.
                space.ReadClusters(0, 1, sector);
                return sector;
            }
        }

        [Theory]
        [InlineData("fat12.img", FATStruc.EFatType.ftFAT12, FATType.FAT12, 320)]
        [InlineData("fat16.img", FATStruc.EFatType.ftFAT16, FATType.FAT16, 16384)]
        [InlineData("fat32.img", FATStruc.EFatType.ftFAT32, FATType.FAT32, 81920)]
        public void BootSectorGivesTypeAndSectorCount(string image, FATStruc.EFatType expected, FATType type, long sectors)
        {
            Segment sector = BootSector(image);
            FATStruc.EFatType found = FATStruc.EFatType.ftFAT12;
            Assert.True(FATStruc.DetermineFatType(sector, ref found));
            Assert.Equal(expected, found);

            FATBootSector boot = FATBootSector.CreateFATBootSector(sector);
            Assert.Equal(type, boot.FATType);
            boot.Initialize();
            // NumberOfSectors is only checked after Initialize has run.
            Assert.Equal(sectors, boot.NumberOfSectors);
        }

        [Fact]
        public void NonFATSectorIsRefused()
        {
            FATStruc.EFatType found = FATStruc.EFatType.ftFAT12;
            Assert.False(FATStruc.DetermineFatType(new Segment(512), ref found));
            Assert.Null(FATBootSector.CreateFATBootSector(new Segment(512)));
            // The type-specific constructor throws on a sector of another FAT type, where the
            // factory would return null for a non-FAT one.
            Assert.Throws<System.Exception>(() => new FAT16BootSector(BootSector("fat12.img")));
        }
    }
}
