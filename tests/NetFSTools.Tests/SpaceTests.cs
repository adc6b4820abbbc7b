/*
 * Tests OSFileSpace over image files using 512-byte clusters. They check that its size and cluster
 * count match the file, and that cached and direct cluster reads agree with the raw bytes. Reads
 * past the last cluster or into a segment that is too small throw. Writes in read-write mode reach
 * the file, writes to a read-only space are refused, and opening a missing file fails.
 */
using System;
using System.IO;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class SpaceTests
    {
        [Fact]
        public void OpensImageAndReadsClustersAndData()
        {
            string path = Images.Extract("disk.img");
            byte[] raw = File.ReadAllBytes(path);
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512, 2, 4))
            {
                Assert.Equal((ulong)raw.Length, space.Size);
                Assert.Equal((ulong)raw.Length / 512, space.ClusterCount);
                // A file-backed space reports "file" as its model.
                Assert.Equal("file", space.HDDModel);

                Segment cached = new Segment(3 * 512);
                // Reads clusters 999 to 1001 through the cached path; the direct read below must
                // give the same bytes.
                space.ReadClusters(999, 3, cached);
                Segment direct = new Segment(3 * 512);
                space.ReadClustersDirect(999, 3, direct);
                Assert.True(cached.IsMemEqual(direct));
                byte[] bytes = new byte[3 * 512];
                cached.ReadData(0, (uint)bytes.Length, bytes);
                Assert.Equal(new ArraySegment<byte>(raw, 999 * 512, bytes.Length), bytes);

                // unaligned linear read across clusters
                Assert.Equal(new ArraySegment<byte>(raw, 12000 * 512 - 7, 1300), Images.Read(space, 12000 * 512 - 7, 1300));

                // Starting at the last cluster and asking for two runs past the end of the space.
                Assert.Throws<SpaceAccessViolation>(() => space.ReadClusters(space.ClusterCount - 1, 2, new Segment(1024)));
                // The destination holds one 512-byte cluster but two are asked for.
                Assert.Throws<SpaceException>(() => space.ReadClusters(0, 2, new Segment(512)));
            }
        }

        [Fact]
        public void WritesClustersInReadWriteMode()
        {
            string path = Images.Extract("fat12.img");
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadWriteExisting, 512, 2, 4))
            {
                Segment back = new Segment(1024);
                space.ReadClusters(10, 2, back);
                Segment data = new Segment(1024);
                // Sets only bit 0 of each byte i, true when i is divisible by 3, so byte 0 becomes
                // 1 and byte 1 stays 0.
                for (uint i = 0; i < 1024; i++) data.SetBitState(i * 8, i % 3 == 0);
                space.WriteClusters(10, 2, data);
                space.ReadClusters(10, 2, back);
                Assert.True(back.IsMemEqual(data));
            }
            byte[] raw = File.ReadAllBytes(path);
            // Checked again after disposal to show the write reached the file and not only the
            // space.
            Assert.Equal(1, raw[10 * 512]);
            Assert.Equal(0, raw[10 * 512 + 1]);
        }

        [Fact]
        public void ReadOnlySpaceRefusesWritesAndMissingFileThrows()
        {
            using (OSFileSpace space = Images.Open("fat12.img"))
                Assert.Throws<SpaceIOException>(() => space.WriteClusters(0, 1, new Segment(512)));
            // Assert.Throws matches the exact type, so the constructor must throw a plain
            // Exception here.
            Assert.Throws<Exception>(() => new OSFileSpace(Path.Combine(Images.NewDir(), "missing.img"), OSFileOpenMode.omReadOnly, 512));
        }
    }
}
