/*
 * Runs the whole recovery flow on copies of ntfs-disk.img. Scan fills an FSScannerContext from
 * signature validators. Rebuild takes the single NTFS partition and builds a FileSystemBlock tree
 * from that context, which must exist before the tree can be built. Recover runs a RecoverJob on
 * the tree and collects successes and failures through its events. Some images are patched first,
 * by wiping the MBR or rewriting one attribute of an MFT record, to cover a lost partition, a
 * nameless record and an unreadable data run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    /// <summary>The whole flow: scan an image, take the partition, rebuild the tree, recover.</summary>
    public class RecoveryTests
    {
        /// <summary>
        /// Registers validators for MFT and INDX records, and for "%PDF-" headers when asked. Start
        /// runs the scan and WaitCompletion blocks until it ends, so the context is complete on
        /// return.
        /// </summary>
        static FSScannerContext Scan(OSFileSpace disk, bool withSignature)
        {
            FSScannerContext context = new FSScannerContext(disk, 512);
            FSScanner scanner = new FSScanner(context, 0);
            scanner.RegisterStructureValidator(new MFTRecordValidator());
            scanner.RegisterStructureValidator(new INDXRecordValidator());
            if (withSignature)
                scanner.RegisterStructureValidator(new BaseFileSignatureValidator(Encoding.ASCII.GetBytes("%PDF-"), "pdf"));
            scanner.Start();
            scanner.WaitCompletion();
            return context;
        }

        /// <summary>
        /// Requires exactly one partition, of NTFS type. The builder starts with an unknown cluster
        /// size and must finish with Normal status.
        /// </summary>
        static FileSystemBlock Rebuild(OSFileSpace disk, FSScannerContext context)
        {
            PartitionInfo partition = PartitionTable.EnumPartitions(disk).Single();
            Assert.Equal(EPartitionType.NTFSPartition, partition.PartitionType);
            NTFSProvider provider = new NTFSProvider();
            FileSystemBlock block = new FileSystemBlock(provider, partition, disk);
            NTFSBlockBuilder builder = new NTFSBlockBuilder(0);
            builder.Start(block, context, provider, CommonConstants.CLUSTER_SIZE_UNKNOWN);
            builder.WaitCompletion();
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, builder.CompleteonStatus);
            return block;
        }

        static FSItem Child(FileSystemBlock block, FSDirectoryItem dir, string name)
        {
            // Single throws unless exactly one child has the name.
            return block.ChildrenFor(dir).Single(i => i.Name == name);
        }

        /// <summary>Offset in the image of the MFT record holding the FILE_NAME "name", and of its attribute of the given type.</summary>
        static void FindAttribute(byte[] image, string name, uint type, out int record, out int attribute)
        {
            byte[] utf16 = Encoding.Unicode.GetBytes(name);
            // Tries every byte offset for the UTF-16 name. A match that is not inside a FILE
            // record's FILE_NAME attribute is passed over and the search continues.
            for (int pos = 0; pos + utf16.Length < image.Length; pos++)
            {
                if (image[pos] != utf16[0] || !image.Skip(pos).Take(utf16.Length).SequenceEqual(utf16)) continue;
                // Rounds down to a 1024-byte record counted from the volume start. For example,
                // pos 40000 gives (40000 - 32256) / 1024 * 1024 + 32256 = 39424.
                record = (pos - 63 * 512) / 1024 * 1024 + 63 * 512; // the volume starts at sector 63
                // The name sits 0x42 bytes into the FILE_NAME value, which starts 0x18 bytes into
                // its attribute. Subtracting both gives the attribute start, whose type must be
                // 0x30.
                if (Encoding.ASCII.GetString(image, record, 4) != "FILE" || BitConverter.ToUInt32(image, pos - 0x42 - 0x18) != 0x30) continue;
                // Walks the attributes from the first-attribute offset at byte 20 of the record,
                // stepping by each attribute's length at +4, up to the 0xFFFFFFFF end marker.
                for (attribute = record + BitConverter.ToUInt16(image, record + 20); BitConverter.ToUInt32(image, attribute) != 0xFFFFFFFF; attribute += BitConverter.ToInt32(image, attribute + 4))
                    if (BitConverter.ToUInt32(image, attribute) == type) return;
            }
            // Thrown only when no record holding the name has an attribute of that type.
            throw new InvalidOperationException(name);
        }

        /// <summary>A copy of ntfs-disk.img whose MFT record of "name" is changed at its attribute of the given type.</summary>
        static string PatchedImage(string name, uint type, Action<byte[], int> patch, out int record)
        {
            string path = Images.Extract("ntfs-disk.img");
            byte[] image = File.ReadAllBytes(path);
            int attribute;
            FindAttribute(image, name, type, out record, out attribute);
            // The patch gets the whole image and the offset of the attribute's first byte; the
            // result replaces the extracted copy.
            patch(image, attribute);
            File.WriteAllBytes(path, image);
            return path;
        }

        static void Recover(FileSystemBlock block, Func<RecoverJob, RecoverJob.RecoverConfiguration> configure, List<string> recovered, List<string> failed)
        {
            RecoverJob job = new RecoverJob(0);
            job.OnRecoverFileOk += (j, b, item, name) => recovered.Add(name);
            // Failures are kept as "item name: message", which the tests split on the first colon.
            job.OnRecoverFileError += (j, b, item, name, e) => failed.Add(item.Name + ": " + e.Message);
            job.Start(block, configure(job));
            job.WaitCompletion();
        }

        [Fact]
        public void ArtificialPartitionFinderFindsWipedPartition()
        {
            string path = Images.Extract("ntfs-disk.img");
            // Zeroing sector 0 removes the MBR, so the partition table can no longer be read.
            using (FileStream f = File.OpenWrite(path)) f.Write(new byte[512], 0, 512);
            using (OSFileSpace disk = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                Assert.Throws<PartitionTableError>(() => PartitionTable.EnumPartitions(disk).ToArray());
                FSScannerContext context = Scan(disk, true);
                Assert.NotEmpty(context.FilePlacementSectors[2].EnumItems());

                ArtificialPartitionFinder finder = new ArtificialPartitionFinder(context, 4, 0);
                List<PartitionInfo> found = new List<PartitionInfo>();
                finder.OnFoundPartition += (f, p) => found.Add(p);
                finder.Start();
                finder.WaitCompletion();
                // The found partition starts at sector 63 and runs to the end of the disk. The
                // finder also adds it to the context's partition list.
                Assert.Equal(63u, found.Single().StartingSector);
                Assert.Equal(disk.ClusterCount - 63, found[0].SectorCount);
                Assert.Equal(63u, context.Partitions[0].StartingSector);

                // nothing found by a scan gives no partition
                FSScannerContext empty = new FSScannerContext(disk, 512);
                // With an empty context and job exceptions suppressed, the finder completes
                // normally and adds nothing.
                ArtificialPartitionFinder none = new ArtificialPartitionFinder(empty, 4, 0) { SuppressJobException = true };
                none.Start();
                none.WaitCompletion();
                Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, none.CompleteonStatus);
                Assert.Equal(0, empty.Partitions.Count);

                // a signature 63 sectors below its placement gives no partition either
                empty.AddFileSignatureSector(0, 10);
                empty.AddFilePlacement(0, 73);
                none = new ArtificialPartitionFinder(empty, 4, 0);
                none.Start();
                none.WaitCompletion();
                Assert.Equal(0, empty.Partitions.Count);
            }
        }

        [Fact]
        public void BuilderRebuildsTreeWithSizesDatesAndDeletedFiles()
        {
            using (OSFileSpace disk = Images.Open("ntfs-disk.img"))
            {
                FileSystemBlock block = Rebuild(disk, Scan(disk, false));
                FSDirectoryItem docs = (FSDirectoryItem)Child(block, block.RootDirectory, "docs");
                FSDirectoryItem sub = (FSDirectoryItem)Child(block, docs, "sub");
                FSFileItem big = (FSFileItem)Child(block, sub, "big.bin");
                Assert.Equal(20000ul, big.SizeValue);
                Assert.False(big.IsDeleted);
                Assert.InRange(big.ModifyDate, DateTime.Now.AddYears(-5), DateTime.Now.AddDays(1));
                // Paths use backslashes, and a named stream is its own item, joined to its file
                // name by the separator ':'.
                Assert.Equal("\\docs\\sub\\big.bin", block.NodePath(big, ':'));
                Assert.Equal("\\docs\\small.txt:meta", block.NodePath(Child(block, docs, "small.txt:meta"), ':'));
                // 22 bytes is the length of "a small resident file\n".
                Assert.Equal(22ul, ((FSFileItem)Child(block, docs, "small.txt")).SizeValue);
                Assert.True(Child(block, block.RootDirectory, "gone.bin").IsDeleted);
                // the reserved MFT records 12 to 15 have data but no name
                Assert.Subset(new HashSet<string>(block.ChildrenFor(block.LostDirectory).Select(i => i.Name)), new HashSet<string>(new[] { 119, 121, 123, 125 }.Select(sector => "Unk small data bulk at " + sector)));

                // Selecting a file marks each ancestor up to the root. Clearing it, when it is the
                // only selected item, clears docs again.
                block.UserSelectItem(big, true);
                Assert.True(sub.IsUserSelected && docs.IsUserSelected && block.RootDirectory.IsUserSelected);
                block.UserSelectItem(big, false);
                Assert.False(docs.IsUserSelected);
            }
        }

        [Fact]
        public void RecordWithoutNameBecomesAnOrphanInTheLostFolder()
        {
            int record;
            // the FILE_NAME attribute becomes an object id
            string path = PatchedImage("big.bin", 0x30, (image, attribute) => image[attribute] = 0x40, out record);
            using (OSFileSpace disk = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                FileSystemBlock block = Rebuild(disk, Scan(disk, false));
                // The orphan is named by its record's sector: the byte offset divided by 512.
                FSFileItem orphan = (FSFileItem)block.ChildrenFor(block.LostDirectory).Single(i => i.Name == "Unk data bulk at " + record / 512);
                // The orphan's size, 20480, exceeds big.bin's 20000 bytes, so only the first 20000
                // recovered bytes are compared.
                Assert.Equal(20480ul, orphan.SizeValue);

                string output = Images.NewDir();
                List<string> failed = new List<string>();
                block.UserSelectItem(orphan, true);
                Recover(block, job => new RecoverJob.UserSelectedFilesConfiguration(block, job) { RecoverFolderName = output }, new List<string>(), failed);
                Assert.Empty(failed);
                // Selected orphans are written under "Lost files and folders" in the output
                // folder.
                byte[] bytes = File.ReadAllBytes(Path.Combine(output, "Lost files and folders", orphan.Name));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Images.DataDir, "big.bin")), bytes.Take(20000));
            }
        }

        [Fact]
        public void RecoverAllWritesEveryFileWithItsOriginalBytes()
        {
            using (OSFileSpace disk = Images.Open("ntfs-disk.img"))
            {
                FileSystemBlock block = Rebuild(disk, Scan(disk, false));
                // The trailing slash is passed on, while recovered paths are compared without it.
                string output = Path.Combine(Images.NewDir(), "out") + "/";
                List<string> recovered = new List<string>(), failed = new List<string>();
                Recover(block, job => new RecoverJob.RecoverAllAutoConfiguration(block, job) { RecoverFolderName = output }, recovered, failed);

                // meta files without an unnamed stream have no data to give
                Assert.Equal(new[] { "$ObjId", "$Quota", "$Reparse", "$Secure" }, failed.Select(f => f.Substring(0, f.IndexOf(':'))).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Contains(Path.Combine(output.TrimEnd('/'), "docs", "sub", "big.bin"), recovered);
                string dir = output.TrimEnd('/');
                Assert.Equal(File.ReadAllBytes(Path.Combine(Images.DataDir, "big.bin")), File.ReadAllBytes(Path.Combine(dir, "docs", "sub", "big.bin")));
                Assert.Equal("a small resident file\n", File.ReadAllText(Path.Combine(dir, "docs", "small.txt")));
                Assert.Equal("named stream data\n", File.ReadAllText(Path.Combine(dir, "docs", "small.txt:meta")));
                Assert.Equal(NtfsTests.Lines(), File.ReadAllText(Path.Combine(dir, "packed", "text.txt")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Images.DataDir, "gone.bin")), File.ReadAllBytes(Path.Combine(dir, "gone.bin")));
                // many.txt is named in its extension record, whose streams are listed with it
                Assert.Equal("many streams\n", File.ReadAllText(Path.Combine(dir, "docs", "many.txt")));
                // Each named stream is written as "many.txt:s" plus a number, and its expected
                // text is built from that number.
                string[] streams = Directory.GetFiles(Path.Combine(dir, "docs"), "many.txt:s*");
                Assert.NotEmpty(streams);
                foreach (string stream in streams)
                    Assert.Equal("stream " + stream.Substring(stream.LastIndexOf(":s") + 2) + " holds a line of about sixty bytes of plain text\n", File.ReadAllText(stream));
            }
        }

        /// <summary>
        /// Stops the job while the first output name is being made, so the file being written is
        /// cut short.
        /// </summary>
        class StopOnFirstFile : RecoverJob.UserSelectedFilesConfiguration
        {
            readonly RecoverJob job;
            public StopOnFirstFile(FileSystemBlock block, RecoverJob job) : base(block, job) { this.job = job; }
            public override string GenerateFileName(FSFileItem Item) { job.Stop(); return base.GenerateFileName(Item); }
        }

        [Fact]
        public void FileCutShortByAStopIsAFailure()
        {
            using (OSFileSpace disk = Images.Open("ntfs-disk.img"))
            {
                FileSystemBlock block = Rebuild(disk, Scan(disk, false));
                FSFileItem big = (FSFileItem)Child(block, (FSDirectoryItem)Child(block, (FSDirectoryItem)Child(block, block.RootDirectory, "docs"), "sub"), "big.bin");
                block.UserSelectItem(big, true);
                string output = Images.NewDir();
                List<string> recovered = new List<string>(), failed = new List<string>();
                Recover(block, job => new StopOnFirstFile(block, job) { RecoverFolderName = output }, recovered, failed);
                Assert.Empty(recovered);
                // The stop counts as a failure naming the full target path, and the partial file
                // is removed.
                Assert.Equal(new[] { "big.bin: Recovery stopped: " + Path.Combine(output, "docs", "sub", "big.bin") }, failed);
                Assert.False(File.Exists(Path.Combine(output, "docs", "sub", "big.bin")));
            }
        }

        [Fact]
        public void SelectedFilesGoToARelativeFolderAndAnUnreadableFileIsRemoved()
        {
            int record;
            // the data run now starts far past the volume
            string path = PatchedImage("report.pdf", 0x80, (image, attribute) =>
            {
                // The word at 0x20 of a non-resident attribute gives the start of its mapping
                // pairs.
                int pairs = attribute + BitConverter.ToUInt16(image, attribute + 0x20);
                // The header byte's low nibble is the size of the length field and its high nibble
                // the size of the offset field. pairs + low + high is the top byte of the offset
                // field. With header 0x21 that is pairs + 3, and 0x7F there moves the run start
                // far past the volume.
                image[pairs + (image[pairs] & 0xF) + (image[pairs] >> 4)] = 0x7F;
            }, out record);

            string previous = Environment.CurrentDirectory;
            // The output folder is relative, so the current folder is changed here and restored in
            // finally.
            Environment.CurrentDirectory = Images.NewDir();
            try
            {
                using (OSFileSpace disk = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
                {
                    FileSystemBlock block = Rebuild(disk, Scan(disk, false));
                    FSDirectoryItem docs = (FSDirectoryItem)Child(block, block.RootDirectory, "docs");
                    block.UserSelectItem(Child(block, docs, "small.txt"), true);
                    block.UserSelectItem(Child(block, docs, "report.pdf"), true);
                    List<string> failed = new List<string>();
                    // The folder name ends in a backslash, yet the files are looked for under
                    // rel-out/docs.
                    Recover(block, job => new RecoverJob.UserSelectedFilesConfiguration(block, job) { RecoverFolderName = "rel-out\\" }, new List<string>(), failed);

                    Assert.Single(failed);
                    Assert.StartsWith("report.pdf: ", failed[0]);
                    Assert.False(File.Exists(Path.Combine("rel-out", "docs", "report.pdf")));
                    // The unreadable report.pdf fails and leaves no file, while small.txt is still
                    // recovered alone.
                    Assert.Equal(new[] { "small.txt" }, Directory.GetFiles(Path.Combine("rel-out", "docs")).Select(Path.GetFileName));
                }
            }
            finally { Environment.CurrentDirectory = previous; }
        }
    }
}
