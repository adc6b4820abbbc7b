/*
 * Exercises the helper types: PooledStorage indexing and serialization, ResourceQueue blocking at
 * capacity, and CircularQueue overwriting. It then views a 1 KiB window of a disk image as a
 * sub-space, as 300-byte clusters and as a bitmap, checking bounds errors on each. It ends with
 * the size and partition texts.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class HelperTests
    {
        [Fact]
        public void PooledStorageSpansBlocksAndSerializes()
        {
            PooledStorage<uint> storage = new PooledStorage<uint>(3);
            // AddItem returns the new item's index, counting from 0.
            for (uint i = 0; i < 8; i++) Assert.Equal((int)i, storage.AddItem(i * 10));
            Assert.Equal(8, storage.Count);
            Assert.Equal(70u, storage[7]);
            storage[4] = 5;
            // Index 8 equals Count and is out of range.
            Assert.Throws<IndexOutOfRangeException>(() => storage[8]);
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, storage);
            stream.Position = 0;
            PooledStorage<uint> back = (PooledStorage<uint>)new BinaryFormatter().Deserialize(stream);
            // Serialization keeps the value written at index 4.
            Assert.Equal(new uint[] { 0, 10, 20, 30, 5, 50, 60, 70 }, back.EnumItems().ToArray());
        }

        [Fact]
        public void QueuesBlockAtCapacityAndWrapAround()
        {
            // With capacity 1 the second Enqueue blocks, so Join(100) failing shows the producer
            // is waiting. After one Dequeue, it finishes.
            ResourceQueue<int> queue = new ResourceQueue<int>(1);
            queue.Enqueue(1);
            Thread producer = new Thread(() => queue.Enqueue(2));
            producer.Start();
            Assert.False(producer.Join(100));
            Assert.Equal(1, queue.Dequeue());
            Assert.True(producer.Join(1000));
            Assert.Equal(2, queue.Dequeue());

            CircularQueue<int> ring = new CircularQueue<int>(3);
            // Fill(0) gives [0,0,0]. Each Add drops the oldest item, giving [0,0,4] and then
            // [0,4,5], with index 0 the oldest.
            ring.Fill(0);
            ring.Add(4);
            ring.Add(5);
            Assert.Equal(new[] { 0, 4, 5 }, new[] { ring[0], ring[1], ring[2] });
            Assert.Equal(3, ring.ElementCount);
            Assert.Throws<IndexOutOfRangeException>(() => ring[3]);
        }

        [Fact]
        public void SpaceViewsBitmapsAndClusterizers()
        {
            using (OSFileSpace disk = Images.Open("disk.img"))
            {
                // A 1024-byte window at byte 12000 * 512.
                LinearSubSpace sub = new LinearSubSpace(disk, 12000 * 512, 1024);
                Assert.Equal(1024ul, sub.Size);
                Assert.Equal((byte)'%', Images.Read(sub, 0, 1)[0]);
                // A window ending one byte past the disk throws SpaceException. A 100-byte read at
                // 1000 would end at 1100, past 1024, and throws SpaceAccessViolation.
                Assert.Throws<SpaceException>(() => new LinearSubSpace(disk, disk.Size - 10, 11));
                Assert.Throws<SpaceAccessViolation>(() => sub.ReadData(1000, 100, new Segment(100)));

                LinearClusterizer clusters = new LinearClusterizer(sub, 300);
                // 1024 / 300 gives 3 whole clusters, and the 124-byte tail is not counted.
                Assert.Equal(3ul, clusters.ClusterCount);
                Segment c = new Segment(300);
                clusters.ReadClusters(0, 1, c);
                Assert.Equal((byte)'P', System.Runtime.InteropServices.Marshal.ReadByte(c.Data, 1));

                // '%' is 0x25: bits 0, 2 and 5 of the first byte
                LinearSpaceBitmapper bits = new LinearSpaceBitmapper(sub);
                // 1024 bytes × 8 = 8192 bits, so bit 8192 is the first one out of range.
                Assert.Equal(8192ul, bits.BitCount);
                Assert.True(bits.BitState(0) && !bits.BitState(1) && bits.BitState(2));
                ulong pos = 0;
                Assert.True(bits.FindBitFrom(3, true, ref pos));
                Assert.Equal(5ul, pos);
                Assert.Throws<SpaceAccessViolation>(() => bits.BitState(8192));
                // the 64 KiB window holds only the 1 KiB of the space
                Segment ones = new Segment(1024);
                System.Runtime.InteropServices.Marshal.Copy(Enumerable.Repeat((byte)0xFF, 1024).ToArray(), 0, ones.Data, 1024);
                // Every bit is set, so no clear bit can be found.
                Assert.False(new LinearSpaceBitmapper(ones).FindBitFrom(0, false, ref pos));
                // Setting a bit through this bitmapper throws.
                Assert.Throws<Exception>(() => bits.SetBitState(0, true));
            }
        }

        [Fact]
        public void SizeAndPartitionTexts()
        {
            Assert.Equal("Unknown", FSHelpers.FriendlySizeStr(CommonConstants.UNKNOWN_SIZE));
            // Binary units, truncated: 1536 gives "1 KB" and 3 MiB + 5 gives "3 MB".
            Assert.Equal("1023 B", FSHelpers.FriendlySizeStr(1023));
            Assert.Equal("1 KB", FSHelpers.FriendlySizeStr(1536));
            Assert.Equal("3 MB", FSHelpers.FriendlySizeStr(3 * 1024 * 1024 + 5));
            Assert.Equal("2 GB", FSHelpers.FriendlySizeStr(2UL << 30));

            PartitionInfo info = new PartitionInfo { StartingSector = 63, SectorCount = 2, PartitionType = EPartitionType.NTFSPartition, Status = EPartitionStatus.LooksGood };
            Assert.Equal("NTFS", info.FriendlyPartitionType);
            Assert.Equal("Looks good", info.FriendlyPartitionStatus);
            Assert.Equal("1 KB", info.FriendlyPartitionSize);
            // EndingSector is StartingSector + SectorCount, 63 + 2 = 65. The size is 2 × 512
            // bytes, shown as "1 KB".
            Assert.Equal(65u, info.EndingSector);
            Assert.Equal("Partition at 63 size: 2 secs NTFSPartition status: LooksGood", info.ToString());
        }
    }
}
