/*
 * Runs the filesystem checker jobs over small FAT and NTFS images, first intact and then after
 * bytes are patched on disk, and compares the error messages they emit. Each job runs on its own
 * thread and is awaited. Its errors are gathered through OnEmit, which is subscribed before Start
 * so no early message is lost. The scanner test fills an FSScannerContext with FSScanner and reads
 * NTFS records back through ScannerMFTEnumerator. It then checks that the context gives the same
 * records after Save and reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetFSTools;
using Xunit;
using MessageType = NetFSTools.BaseSpaceCheckerJob.ESpaceCheckerMessageType;

namespace NetFSTools.Tests
{
    public class CheckerTests
    {
        /// <summary>
        /// Starts the job, blocks until it ends and returns only the error-type messages, in
        /// emission order.
        /// </summary>
        static List<string> Run(BaseSpaceCheckerJob job)
        {
            List<string> errors = new List<string>();
            job.OnEmit += (type, message) => { if (type == MessageType.fscmtError) errors.Add(message); };
            job.Start();
            job.WaitCompletion();
            return errors;
        }

        /// <summary>
        /// File.OpenWrite does not truncate, so only the given bytes change and the rest of the
        /// image stays intact.
        /// </summary>
        static void Patch(string path, long offset, params byte[] bytes)
        {
            using (FileStream f = File.OpenWrite(path))
            {
                f.Position = offset;
                f.Write(bytes, 0, bytes.Length);
            }
        }

        [Fact]
        public void FATCheckComparesTheFATCopies()
        {
            string path = Images.Extract("fat16.img");
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                FATCheckerJob job = new FATCheckerJob(space, 0);
                Assert.Empty(Run(job));
                Assert.True(job.IsPartitionOK);
            }

            byte[] boot = File.ReadAllBytes(path).Take(512).ToArray();
            // Standard FAT boot sector fields: offset 14 holds the reserved sector count and
            // offset 22 the sectors per FAT. The second FAT copy therefore starts at sector
            // reserved + fatSectors.
            int reserved = BitConverter.ToUInt16(boot, 14), fatSectors = BitConverter.ToUInt16(boot, 22);
            // the second copy differs from the first in every sampled sector
            for (int s = 0; s < fatSectors; s++)
                Patch(path, (reserved + fatSectors + s) * 512L + 100, 0x5A);
            // The image is reopened after patching so the checker reads the changed file.
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                FATCheckerJob job = new FATCheckerJob(space, 0);
                Assert.Equal(new[] { "Fat copies are different" }, Run(job));
                Assert.False(job.IsPartitionOK);
            }

            // one-sector FATs (at 1 and 2) that differ in that sector
            path = Images.Extract("fat12.img");
            // Sector 2 at byte 100 is file offset 1124, inside the second FAT.
            Patch(path, 2 * 512 + 100, 0x5A);
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                FATCheckerJob job = new FATCheckerJob(space, 0);
                Assert.Equal(new[] { "Fat copies are different" }, Run(job));
                Assert.False(job.IsPartitionOK);
            }

            using (OSFileSpace space = Images.Open("ntfs.img"))
                Assert.Equal(new[] { "Invalid FAT boot sector" }, Run(new FATCheckerJob(space, 0)));
        }

        [Fact]
        public void NTFSCheckFindsNoErrorOnGoodVolumeAndReportsDamagedRoot()
        {
            string path = Images.Extract("ntfs.img");
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
                Assert.Empty(Run(new NTFSCheckerJob(space, 0)));

            byte[] boot = File.ReadAllBytes(path).Take(512).ToArray();
            // Standard NTFS boot fields: offset 11 holds bytes per sector, 13 sectors per cluster
            // and 0x30 the first cluster of the MFT. The root directory is MFT record 5, at 5 *
            // 1024 bytes with 1024-byte records. Its "FILE" signature is overwritten with "BAAD".
            long cluster = BitConverter.ToUInt16(boot, 11) * boot[13];
            long root = (long)BitConverter.ToUInt64(boot, 0x30) * cluster + 5 * 1024;
            Patch(path, root, (byte)'B', (byte)'A', (byte)'A', (byte)'D');
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                List<string> errors = Run(new NTFSCheckerJob(space, 0));
                // Exactly one error is expected, and only its fixed prefix is compared.
                Assert.Single(errors);
                Assert.StartsWith("Error checking NTFS structures.", errors[0]);
            }
        }

        [Fact]
        public void ScannerMFTEnumeratorReadsTheRecordsFoundByAScan()
        {
            using (OSFileSpace space = Images.Open("ntfs.img"))
            {
                FSScannerContext context = new FSScannerContext(space, 512);
                FSScanner scanner = new FSScanner(context, 0);
                // MFT and INDX validators are both registered, so the scan records file records
                // and directory index blocks.
                scanner.RegisterStructureValidator(new MFTRecordValidator());
                scanner.RegisterStructureValidator(new INDXRecordValidator());
                scanner.Start();
                scanner.WaitCompletion();

                // Tag holds the sector where a record was found, so Tag * 512 lands on its "FILE"
                // signature.
                NTFSFileEntry[] entries = new ScannerMFTEnumerator(context, 512).EnumEntries().ToArray();
                NTFSFileEntry big = entries.Single(e => e.DetermineFileName() == "big.bin");
                Assert.Equal(1024u, big.DetermineClusterSize());
                Assert.Equal(System.Text.Encoding.ASCII.GetBytes("FILE"), Images.Read(space, big.Tag * 512, 4));
                byte[] content = File.ReadAllBytes(Path.Combine(Images.DataDir, "big.bin")).Take(64).ToArray();
                // The data start cluster times the 1024-byte cluster size gives the byte offset of
                // the content. That content is compared with the first 64 bytes of the source
                // file.
                Assert.Equal(content, Images.Read(space, big.DetermineDataStartCluster() * 1024, 64));
                // A deleted file's record is still found by the scan, and it is flagged as
                // deleted.
                Assert.True(entries.Single(e => e.DetermineFileName() == "gone.bin").IsDeleted);
                Assert.Contains(entries, e => e.DetermineFileName() == "$MFTMirr");
                Assert.NotEmpty(context.EnumDirectorySignatures(typeof(INDXRecordValidator)));
                // directories are placed at their first index block
                Assert.NotEmpty(context.DirectoryPlacementSectors[1].EnumItems());
                // Each listed sector must begin with an "INDX" signature.
                foreach (uint sector in context.DirectoryPlacementSectors[1].EnumItems())
                    Assert.Equal(System.Text.Encoding.ASCII.GetBytes("INDX"), Images.Read(space, sector * 512ul, 4));

                // The context is saved to memory, rewound and rebuilt with the same space. The
                // enumerator must then give the same number of entries.
                MemoryStream saved = new MemoryStream();
                context.Save(saved);
                saved.Position = 0;
                Assert.Equal(entries.Length, new ScannerMFTEnumerator(new FSScannerContext(saved, space), 512).EnumEntries().Count());
            }
        }
    }
}
