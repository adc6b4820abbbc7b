/*
 * Opens the ntfs.img test volume and checks the NTFS reader end to end. It covers mounting,
 * directory listing and path lookup, and copying every stream of a file. It also decompresses a
 * compression unit whose clusters span two runs and enumerates MFT records, including a deleted
 * file. Further cases apply index-block fixups, skip a file whose extension record points
 * elsewhere, and read the cluster bitmap. Expected contents come from Lines and Many, which are
 * shared with the recovery tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class NtfsTests
    {
        /// <summary>
        /// Rebuilds the 3000-line text stored compressed as packed/text.txt; line i reads "line i
        /// of a compressible text".
        /// </summary>
        internal static string Lines()
        {
            StringBuilder text = new StringBuilder();
            for (int i = 1; i <= 3000; i++) text.Append("line " + i + " of a compressible text\n");
            return text.ToString();
        }

        /// <summary>The contents of docs/many.txt and its streams s1..s14, sorted.</summary>
        internal static string[] Many()
        {
            // The unnamed stream plus 14 numbered named streams, sorted so they can be compared
            // with copies whose output order is not fixed.
            return new[] { "many streams\n" }.Concat(Enumerable.Range(1, 14).Select(i => "stream " + i + " holds a line of about sixty bytes of plain text\n")).OrderBy(t => t).ToArray();
        }

        [Fact]
        public void MountsVolumeListsLooksUpAndCopiesFiles()
        {
            using (OSFileSpace space = Images.Open("ntfs.img"))
            {
                NTFS_FS fs = new NTFS_FS(space);
                Assert.Equal("NTFS", fs.FSTypeName);
                Assert.Equal("3.1", fs.FSVersion);
                Assert.Equal(1024u, fs.Space.ClusterSize);
                fs.Verify(VerifyLevel.Detailed);

                // Alias entries are dropped so each name is counted once.
                string[] root = fs.EnumDirContents(fs.RootDirectory).Where(n => !n.IsAlias).Select(n => n.FileName).ToArray();
                Assert.Contains("docs", root);
                Assert.Contains("packed", root);
                Assert.Contains("$MFT", root);
                // The deleted file is not listed, although MFT enumeration still finds it.
                Assert.DoesNotContain("gone.bin", root);

                Assert.True(FSHelpers.IsDirectory("docs/sub", fs));
                // A trailing slash still resolves to the directory.
                Assert.True(FSHelpers.IsDirectory("docs/sub/", fs));
                Assert.Null(FSHelpers.FSObjectForPath("docs/missing.txt", fs));
                // The lookup matches "DOCS" against "docs" and accepts a leading slash. The path
                // given back is "./"-prefixed and in stored case.
                IFSFile big = FSHelpers.FileForPath("/DOCS/sub/big.bin", fs);
                Assert.Equal(new[] { "./docs/sub/big.bin" }, FSHelpers.PathForDescriptor(big.Descriptor, fs, false));

                string dir = Images.NewDir();
                // CopyFile writes each stream to the target name plus its index, so the unnamed
                // stream of big.bin lands in "big0".
                FSHelpers.CopyFile(fs, big, Path.Combine(dir, "big"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Images.DataDir, "big.bin")), File.ReadAllBytes(Path.Combine(dir, "big0")));

                FSHelpers.CopyFile(fs, FSHelpers.FileForPath("docs/small.txt", fs), Path.Combine(dir, "small"));
                Assert.Equal("a small resident file\n", File.ReadAllText(Path.Combine(dir, "small0")));
                // small.txt has a resident unnamed stream (index 0) and one named stream (index
                // 1).
                Assert.Equal("named stream data\n", File.ReadAllText(Path.Combine(dir, "small1")));

                // 14 named streams spill into an extension record
                FSHelpers.CopyFile(fs, FSHelpers.FileForPath("docs/many.txt", fs), Path.Combine(dir, "many"));
                // Output files many0 to many14 hold the 15 streams. They are compared sorted
                // because stream order is not pinned.
                Assert.Equal(Many(), Enumerable.Range(0, 15).Select(i => File.ReadAllText(Path.Combine(dir, "many" + i))).OrderBy(t => t));

                FSHelpers.CopyFile(fs, FSHelpers.FileForPath("packed/text.txt", fs), Path.Combine(dir, "text"));
                Assert.Equal(Lines(), File.ReadAllText(Path.Combine(dir, "text0")));

                List<string> walked = new List<string>();
                // The callback returns false on big.bin, which stops the walk; Walk then returns
                // false and big.bin is the last name seen.
                Assert.True(FSHelpers.Walk(fs, fs.RootDirectory, (f, d, n, x) => { walked.Add(n.FileName); return n.FileName != "big.bin"; }, false) == false);
                Assert.Contains("small.txt", walked);
                Assert.Equal("big.bin", walked.Last());
            }
        }

        [Fact]
        public void CompressionUnitSplitOverTwoRunsIsDecompressed()
        {
            using (OSFileSpace space = Images.Open("ntfs.img"))
            {
                NTFS_FS fs = new NTFS_FS(space);
                NTFSFile text = (NTFSFile)FSHelpers.FileForPath("packed/text.txt", fs);
                ExtentList split = new ExtentList();
                // Splits the first extent into a one-cluster run and its remainder, so the first
                // compression unit is read across two runs. For example, VCN 0, tag 500, length 8
                // becomes (0, 500, 1) and (1, 501, 7).
                foreach (Extent e in ((NTFSBigDataStreamDescriptor)text.DefaultDataStreamDescriptor).ExtentList)
                {
                    bool first = split.Count == 0;
                    split.AddMapping(e.VCN, e.Tag, first ? 1 : e.Length);
                    if (first) split.AddMapping(e.VCN + 1, e.Tag + 1, e.Length - 1);
                }
                // Entries 0 and 1 are the two halves, so entry 2 is the original second extent,
                // whose tag must be ulong.MaxValue - 1.
                Assert.Equal(ulong.MaxValue - 1, split[2].Tag);
                Segment block = new Segment(16 * 1024);
                // Sixteen 1024-byte clusters fill the 16 KB segment, which must equal the first 16
                // KB of the decompressed text.
                new NTFSCompressedSpace(fs.Space, split, 4).ReadClusters(0, 16, block);
                byte[] bytes = new byte[block.Size];
                Marshal.Copy(block.Data, bytes, 0, bytes.Length);
                Assert.Equal(Lines().Substring(0, 16 * 1024), Encoding.ASCII.GetString(bytes));
            }
        }

        [Fact]
        public void MFTEnumerationFindsEveryRecordAndTheDeletedOne()
        {
            using (OSFileSpace space = Images.Open("ntfs.img"))
            {
                NTFS_FS fs = new NTFS_FS(space);
                // The tolerant handler lets enumeration continue past records it cannot parse, so
                // the count lies between 24 and the MFT's record total.
                NTFSFileEntry[] entries = fs.MFT.EnumEntries(NTFSMFT.MFTEnumTolerantHandler).ToArray();
                // records never written have no FILE magic and are passed over by the handler
                Assert.InRange(entries.Length, 24, (int)fs.MFT.TotalMFTRecords);
                Assert.Equal(new[] { "$MFT" }, entries[0].EnumFileNames().Select(n => n.FileName));
                Assert.Equal(FileAttributes.Hidden | FileAttributes.System, entries[0].EnumFileNames().Single().Attributes);
                NTFSFile[] files = fs.MFT.EnumFiles(NTFSMFT.MFTEnumTolerantHandler, fs).ToArray();
                NTFSFile gone = files.Single(f => f.HasFileName("gone.bin"));
                Assert.True(gone.BaseEntry.IsDeleted);
                // The deleted record still reports its data size of 6000 bytes.
                Assert.Equal(6000ul, gone.DefaultDataStreamDescriptor.Size);
                Assert.True(files.Single(f => f.HasFileName("sub")).BaseEntry.IsDirectoryEntry);
                Assert.Equal(2, files.Single(f => f.HasFileName("small.txt")).DataStreamCount);
                Assert.Equal(15, files.Single(f => f.HasFileName("many.txt")).DataStreamCount);

                // the saved bytes go back at the end of every sector of an index block, the last too
                NTFSIndexBlockAttr indx = files.Single(f => f.HasFileName(".")).EnumIndexBlocksForName("$I30").First();
                Segment raw = new Segment(4096);
                // Reads 4096 bytes of the root's first $I30 index block, without fixups, straight
                // from its first cluster.
                fs.Space.ReadClusters(indx.ExtentList[0].Tag, 4, raw);
                // The word at offset 4 locates the update sequence array. Entry 8, two bytes each
                // after the sequence number, holds the saved last two bytes of the eighth 512-byte
                // sector, which end at offset 4094.
                short saved = Marshal.ReadInt16(raw.Data, Marshal.ReadInt16(raw.Data, 4) + 2 * 8);
                Assert.NotEqual(saved, Marshal.ReadInt16(raw.Data, 4094));
                // Building an NTFSIndexBlock with 512-byte sectors applies the fixups in place in
                // raw, so the last sector's bytes are restored.
                new NTFSIndexBlock(raw, 512, false);
                Assert.Equal(saved, Marshal.ReadInt16(raw.Data, 4094));
            }
        }

        [Fact]
        public void FileWithAnExtensionRecordOfAnotherFileIsSkipped()
        {
            string path = Images.Extract("ntfs.img");
            // The record number of many.txt is taken, with the sequence bits masked off, before
            // the image is patched.
            ulong many;
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
                many = new NTFS_FS(space).MFT.EnumFiles(NTFSMFT.MFTEnumTolerantHandler, new NTFS_FS(space)).Single(f => f.HasFileName("many.txt")).BaseEntry.MFTRef & CommonConstants.NTFS_MFT_REF_MASK;
            // the extension record of many.txt now names record 0 as its base
            byte[] image = File.ReadAllBytes(path);
            // Scans the image in 1024-byte steps for the FILE record whose base reference at
            // offset 0x20 names many.txt, which is its extension record. Single fails if there is
            // not exactly one.
            int record = Enumerable.Range(0, image.Length / 1024).Select(r => r * 1024)
                .Single(r => Encoding.ASCII.GetString(image, r, 4) == "FILE" && (BitConverter.ToUInt64(image, r + 0x20) & CommonConstants.NTFS_MFT_REF_MASK) == many);
            // Clears the eight-byte base reference, then sets its lowest byte to 1, so it no
            // longer points at many.txt.
            new byte[8].CopyTo(image, record + 0x20);
            image[record + 0x20] = 0x01;
            File.WriteAllBytes(path, image);
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                NTFS_FS fs = new NTFS_FS(space);
                NTFSFile[] files = fs.MFT.EnumFiles(NTFSMFT.MFTEnumTolerantHandler, fs).ToArray();
                Assert.Contains(files, f => f.HasFileName("small.txt"));
                // Other files still enumerate, but many.txt is left out entirely once its
                // extension record claims another base.
                Assert.DoesNotContain(files, f => (f.BaseEntry.MFTRef & CommonConstants.NTFS_MFT_REF_MASK) == many);
            }
        }

        [Fact]
        public void BitmapMarksUsedClusters()
        {
            using (OSFileSpace space = Images.Open("ntfs.img"))
            {
                NTFS_FS fs = new NTFS_FS(space);
                NTFSBitmap bitmap = fs.Bitmap;
                // The bitmap may hold more bits than there are clusters, but never fewer.
                Assert.True(bitmap.BitCount >= fs.Space.ClusterCount);
                Assert.True(bitmap.BitState(0)); // the boot sector

                NTFSFile big = (NTFSFile)FSHelpers.FileForPath("docs/sub/big.bin", fs);
                ExtentList mapping = ((NTFSBigDataStreamDescriptor)big.DefaultDataStreamDescriptor).ExtentList;
                // Reversing by tag keys the mapping by cluster. If all of big.bin's clusters are
                // marked used, the overlap with the bitmap keeps the full length.
                ExtentList byCluster = mapping.CreateReversedByTag();
                Assert.Equal(byCluster.MappingLength, bitmap.ExtractOverlappedRegion(byCluster).MappingLength);

                ulong free = 0;
                // Finds the first clear bit from cluster 0. A one-cluster mapping there must
                // overlap no used region.
                Assert.True(bitmap.FindBitFrom(0, false, ref free));
                ExtentList unused = new ExtentList();
                unused.AddMapping(free, 0, 1);
                Assert.Equal(0, bitmap.ExtractOverlappedRegion(unused).Count);
            }
        }
    }
}
