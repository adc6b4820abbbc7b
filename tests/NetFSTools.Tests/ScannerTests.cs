/*
 * Tests FSScanner and FSScannerContext against real and synthetic disk images. A scanner is built
 * over a context that wraps a linear space, and gets its validators registered. It is started, and
 * the test blocks in WaitCompletion until it finishes. The context then holds the structures and
 * the sectors where file signatures were found. It can be saved to a stream and loaded back
 * against the same or a different space, and Validate rereads the stored structures to give a
 * 0–255 score. Further tests scan a file whose length is not a whole number of sectors, a space
 * with an unreadable chunk, and a scan that is paused, resumed and stopped.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class ScannerTests
    {
        /// <summary>
        /// The PDF signature validator is registered fifth, so every test finds its hits under
        /// index 4 of FileSignatureSectors and Validators; changing the order of these calls moves
        /// that index.
        /// </summary>
        static FSScanner NewScanner(FSScannerContext context)
        {
            FSScanner scanner = new FSScanner(context, 50);
            scanner.RegisterStructureValidator(new MBRValidator());
            scanner.RegisterStructureValidator(new FAT12BootSectorValidator());
            scanner.RegisterStructureValidator(new FAT16BootSectorValidator());
            scanner.RegisterStructureValidator(new FAT32BootSectorValidator());
            scanner.RegisterStructureValidator(new BaseFileSignatureValidator(Encoding.ASCII.GetBytes("%PDF-"), "pdf"));
            return scanner;
        }

        [Fact]
        public void ScanFindsTablesBootSectorsAndSignaturesAndSurvivesSaveAndLoad()
        {
            using (OSFileSpace space = Images.Open("disk.img"))
            {
                FSScannerContext context = new FSScannerContext(space, 512);
                FSScanner scanner = NewScanner(context);
                int reports = 0;
                // Counts report notifications only to check that at least one arrives during a
                // full scan.
                scanner.OnReportNotify += s => reports++;
                scanner.Start();
                scanner.WaitCompletion();

                Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, scanner.CompleteonStatus);
                // A scan that ran to the end reports 100 percent.
                Assert.Equal(100u, scanner.CurrentActionPercent);
                Assert.True(reports > 0);
                FSStructure[] found = context.EnumStructures(EStructureClass.PartitionFS).ToArray();
                // Structures come back in sector order: the table at 0, the FAT12 boot sector at
                // 2048 and another table at 8192.
                Assert.Equal(new uint[] { 0, 2048, 8192 }, found.Select(s => s.Sector).ToArray());
                Assert.IsType<FAT12BootSectorValidator>(found[1].GetValidator(context));
                Assert.IsType<MBRValidator>(found[2].GetValidator(context));
                // The count matches the three PartitionFS structures; the PDF hit at sector 12000
                // is kept apart under validator index 4.
                Assert.Equal(3u, scanner.StructuresFound);
                Assert.Equal(new uint[] { 12000 }, context.FileSignatureSectors[4].EnumItems().ToArray());
                // the tables only look like one (MBRValidator never says Valid), so 2 of 4 count
                Assert.Equal(2 * 255 / 4, context.Validate());

                MemoryStream saved = new MemoryStream();
                context.Save(saved);
                // Rewinding is required because the loading constructor reads from the stream's
                // current position.
                saved.Position = 0;
                // The loaded context has its validators restored from the stream without any
                // registration, which is why index 4 can be cast below.
                FSScannerContext loaded = new FSScannerContext(saved, space);
                Assert.Equal(found.Select(s => s.Sector), loaded.EnumStructures(EStructureClass.PartitionFS).Select(s => s.Sector));
                Assert.Equal(512u, loaded.SectorSize);
                Assert.Equal(new uint[] { 12000 }, loaded.FileSignatureSectors[4].EnumItems().ToArray());
                // The extension check passes for an upper-case ".PDF" name.
                Assert.True(((BaseFileSignatureValidator)loaded.Validators[4]).CheckFileNameExtension("report.PDF"));

                // a signature 6 GiB further on is read at its own place
                saved.Position = 0;
                // The same saved bytes are loaded again, this time over a space whose size is past
                // 6 GiB.
                FSScannerContext far = new FSScannerContext(saved, new SpaceWithACopyFarAway { Inner = space });
                // Shift / 512 = 6442450944 / 512 = 12582912, so the added sector is 12594912. Its
                // bytes come from the inner space at sector 12000, where the real signature lies.
                far.AddFileSignatureSector(4, 12000 + (uint)(SpaceWithACopyFarAway.Shift / 512));
                // Five entries are now checked; 2 * 255 / 5 = 102 with integer division.
                Assert.Equal(2 * 255 / 5, far.Validate());
                // The saved validator rejects a name whose extension is not pdf.
                Assert.False(((BaseFileSignatureValidator)loaded.Validators[4]).CheckFileNameExtension("report.txt"));
            }
        }

        [Fact]
        public void ValidateCountsStructuresThatNoLongerMatch()
        {
            // Works on an extracted copy because the image is changed on disk below.
            string path = Images.Extract("disk.img");
            FSScannerContext context;
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                context = new FSScannerContext(space, 512);
                FSScanner scanner = NewScanner(context);
                scanner.Start();
                scanner.WaitCompletion();
            }
            // Runs after the first space is disposed, so this write handle does not share the file
            // with an open read-only space.
            using (FileStream f = File.OpenWrite(path))
            {
                f.Position = 12000 * 512;
                // Overwrites the first byte of the "%PDF-" signature at sector 12000.
                f.WriteByte(0);
            }
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                MemoryStream saved = new MemoryStream();
                context.Save(saved);
                saved.Position = 0;
                // the signature is gone as well: 3 of the 4 structures checked count
                Assert.Equal(3 * 255 / 4, new FSScannerContext(saved, space).Validate());
                // A fresh context has nothing stored, so its score is 0.
                Assert.Equal(0, new FSScannerContext(space, 512).Validate());
            }
        }

        [Fact]
        public void ScanOfAFileWithAPartialLastClusterFindsItsSignatures()
        {
            string path = Path.Combine(Images.NewDir(), "odd.img");
            // The file is 100 bytes longer than 8192 whole sectors, with PDF signatures at sectors
            // 5555 and 7001.
            byte[] raw = new byte[8192 * 512 + 100];
            foreach (int sector in new[] { 5555, 7001 })
                Encoding.ASCII.GetBytes("%PDF-1.4").CopyTo(raw, sector * 512);
            File.WriteAllBytes(path, raw);
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                // The space reports a size that is a whole number of 512-byte clusters even though
                // the file is not.
                Assert.Equal(space.ClusterCount * 512, space.Size);
                FSScannerContext context = new FSScannerContext(space, 512);
                FSScanner scanner = NewScanner(context);
                scanner.Start();
                scanner.WaitCompletion();
                Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, scanner.CompleteonStatus);
                Assert.Equal(new uint[] { 5555, 7001 }, context.FileSignatureSectors[4].EnumItems().ToArray());
            }
        }

        /// <summary>The inner space, then zeros, then the inner space again from 6 GiB on.</summary>
        class SpaceWithACopyFarAway : ILinearSpace
        {
            /// <summary>
            /// 6 GiB = 6442450944 bytes, beyond the range of uint, so positions here must be ulong.
            /// </summary>
            public const ulong Shift = 6ul << 30;
            public ILinearSpace Inner;
            public ulong Size { get { return Shift + Inner.Size; } }
            public void ReadData(ulong StartPos, uint Size, Segment Destination)
            {
                // Reads at or past Shift come from the inner space moved back by Shift, reads
                // below the inner size pass straight through, and anything between is zeros. For
                // example, Shift + 12000 * 512 reads inner offset 12000 * 512.
                if (StartPos >= Shift) Inner.ReadData(StartPos - Shift, Size, Destination);
                else if (StartPos < Inner.Size) Inner.ReadData(StartPos, Size, Destination);
                else Destination.FillZero();
            }
        }

        /// <summary>
        /// Fails only a read that starts exactly at BadPos; any other read is passed to the inner
        /// space unchanged.
        /// </summary>
        class SpaceWithABadChunk : ILinearSpace
        {
            public ILinearSpace Inner;
            public ulong BadPos;
            public ulong Size { get { return Inner.Size; } }
            public void ReadData(ulong StartPos, uint Size, Segment Destination)
            {
                if (StartPos == BadPos) throw new IOException("bad chunk");
                Inner.ReadData(StartPos, Size, Destination);
            }
        }

        [Fact]
        public void ScanGoesOnPastAChunkThatCannotBeRead()
        {
            // The scanner is expected to begin a read at 2 * chunk, as the assertion on badPos
            // shows, so that read throws.
            const int chunk = 5 * 1024 * 1024;
            string path = Path.Combine(Images.NewDir(), "bad.img");
            using (FileStream f = File.Create(path))
            {
                // The file is 20 MiB of zeros apart from the signature written next.
                f.SetLength(4 * chunk);
                // 3 * chunk + 512 is sector 3 * 10240 + 1 = 30721, in the chunk after the bad one.
                f.Position = 3 * chunk + 512;
                f.Write(Encoding.ASCII.GetBytes("%PDF-1.4"), 0, 8);
            }
            using (OSFileSpace space = new OSFileSpace(path, OSFileOpenMode.omReadOnly, 512))
            {
                FSScannerContext context = new FSScannerContext(new SpaceWithABadChunk { Inner = space, BadPos = 2 * chunk }, 512);
                FSScanner scanner = NewScanner(context);
                ulong badPos = 0;
                // The handler keeps the position handed to it with the exception.
                scanner.OnScannerException += (c, s, pos, e) => badPos = pos;
                scanner.Start();
                scanner.WaitCompletion();
                Assert.Equal(2ul * chunk, badPos);
                // The signature after the failed chunk is still recorded, so the scan carried on.
                Assert.Equal(new uint[] { 3 * chunk / 512 + 1 }, context.FileSignatureSectors[4].EnumItems().ToArray());
            }
        }

        [Fact]
        public void ScanCanBePausedResumedAndStopped()
        {
            using (OSFileSpace space = Images.Open("fat32.img"))
            {
                FSScannerContext context = new FSScannerContext(space, 512);
                FSScanner scanner = NewScanner(context);
                scanner.Start();
                while (scanner.CurrentScannerPosition == 0) Thread.Sleep(1);
                scanner.Pause();
                Assert.Equal(ManageableThreadJobState.Paused, scanner.State);
                // The reader adds the chunk it was reading just after leaving its pausable section.
                Thread.Sleep(100);
                ulong position = scanner.CurrentScannerPosition;
                Thread.Sleep(200);
                // While paused, the position must not change over 200 ms.
                Assert.Equal(position, scanner.CurrentScannerPosition);
                // Resumes before stopping, and WaitCompletion returns true once the job has ended
                // within the wait given.
                scanner.Resume();
                scanner.Stop();
                Assert.True(scanner.WaitCompletion(10000, false));
                Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Stopped, scanner.CompleteonStatus);
            }
        }
    }
}
