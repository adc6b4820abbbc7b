/*
 * Checks ExtentList, which maps virtual ranges to tagged targets. It covers how added mappings
 * count as fragments, the VCN bounds and index lookups, the errors raised for overlap or zero
 * length, list merging, and reversal by tag. It also covers cloning, equality, binary
 * serialization, and building runs of set or clear bits from a Segment.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class ExtentTests
    {
        [Fact]
        public void MappingTracksBoundsFragmentsAndLookups()
        {
            ExtentList list = new ExtentList();
            // The ranges [10,15), [0,4) and [20,22) do not touch, so there are three fragments.
            list.AddMapping(10, 100, 5);
            list.AddMapping(0, 200, 4);
            list.AddMapping(20, 300, 2);
            Assert.Equal(3, list.FragmentCount);
            // [15,20) fills the gap, so 10..22 is contiguous and [0,4) stays apart. HighestVCN is
            // the last covered VCN, 21, and the length is 5 + 4 + 2 + 5 = 16.
            list.AddMapping(15, 400, 5); // joins [10,15) and [20,22)
            Assert.Equal(2, list.FragmentCount);
            Assert.Equal(0ul, list.LowestVCN);
            Assert.Equal(21ul, list.HighestVCN);
            Assert.Equal(16ul, list.MappingLength);
            // Joined ranges still stay separate items, ordered by VCN: [0,4) is 0, [10,15) is 1,
            // [15,20) is 2 and [20,22) is 3. VCN 5 lies in a gap and gives -1.
            Assert.Equal(1, list.MappingIndexFor(12));
            Assert.Equal(3, list.MappingIndexFor(21));
            Assert.Equal(-1, list.MappingIndexFor(5));

            // [3,5) overlaps [0,4) and throws, and a zero-length mapping also throws.
            Assert.Throws<ExtentException>(() => list.AddMapping(3, 0, 2));
            Assert.Throws<ExtentException>(() => list.AddMapping(30, 0, 0));
            Assert.True(list.Overlaps(new Extent(21, 0, 3)));
            // [4,10) exactly fills the gap between 4 and 10, so it touches its neighbours without
            // overlapping them.
            Assert.False(list.Overlaps(new Extent(4, 0, 6)));

            ExtentList other = new ExtentList();
            other.AddMapping(4, 0, 6);
            // The + operator returns a new list: merged has one fragment while list keeps its four
            // items. Merging other into merged again overlaps and throws.
            ExtentList merged = list + other;
            Assert.Equal(1, merged.FragmentCount);
            Assert.Equal(4, list.Count);
            Assert.Throws<ExtentException>(() => ExtentList.MergeExtentLists(merged, other));
            Assert.True(ExtentList.IsOverlapped(merged, other));
            // Reversal swaps VCN and tag and orders by the former tags, so the smallest tag, 100,
            // comes first.
            Assert.Equal(new Extent(100, 10, 5), list.CreateReversedByTag()[0]);
        }

        [Fact]
        public void CloneSerializationAndEqualityKeepTheMapping()
        {
            ExtentList list = new ExtentList();
            list.AddMapping(0, 7, 3);
            list.AddMapping(5, 9, 2);
            ExtentList clone = (ExtentList)list.Clone();
            Assert.Equal(list, clone);
            // The clone is independent: a mapping added to it makes the lists unequal, which shows
            // Equals compares the mappings.
            clone.AddMapping(8, 1, 1);
            Assert.NotEqual(list, clone);

            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, list);
            stream.Position = 0;
            ExtentList back = (ExtentList)new BinaryFormatter().Deserialize(stream);
            Assert.Equal(list, back);
            Assert.Equal(2, back.FragmentCount);
        }

        [Fact]
        public void ExtentsFromBitSpaceGivesRuns()
        {
            // Two bytes give 16 bits. Bits 1-3, 8 and 15 are set, and each run gets the tag 42.
            Segment bits = new Segment(2);
            foreach (ulong b in new ulong[] { 1, 2, 3, 8, 15 }) bits.SetBitState(b, true);
            ExtentList runs = ExtentList.ExtentsFromBitSpace(bits, true, 42);
            Assert.Equal(new[] { new Extent(1, 42, 3), new Extent(8, 42, 1), new Extent(15, 42, 1) }, runs);
            ExtentList gaps = ExtentList.ExtentsFromBitSpace(bits, false, 0);
            // The clear runs are 0, 4-7 and 9-14, so the third one is (9, 0, 6).
            Assert.Equal(new Extent(9, 0, 6), gaps[2]);
        }
    }
}
