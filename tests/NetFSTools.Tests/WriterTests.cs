/*
 * Tests FileSegmentWriter, which writes Segment bytes to a file at a movable position. Setting
 * Position past the end grows the file with zeros. Passing true to the constructor fails if the
 * file already exists, while false opens it and keeps its length. After Terminate, growing the
 * file is refused.
 */
using System.IO;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class WriterTests
    {
        static Segment Bytes(params byte[] values)
        {
            Segment s = new Segment((uint)values.Length);
            // Copies the bytes into the segment's buffer at Data, which Marshal.Copy treats as
            // unmanaged memory.
            System.Runtime.InteropServices.Marshal.Copy(values, 0, s.Data, values.Length);
            return s;
        }

        [Fact]
        public void WritesSeeksAndZeroExtends()
        {
            string path = Path.Combine(Images.NewDir(), "out.img");
            using (FileSegmentWriter writer = new FileSegmentWriter(path, true))
            {
                writer.Write(Bytes(1, 2, 3, 4), 4);
                Assert.Equal(4, writer.Position);
                writer.Position = 1;
                Assert.Equal(1, writer.Position);
                writer.Write(Bytes(9), 1);
                // Moving past length 4 to 10 grows the file, and bytes 4 to 9 read back as zeros.
                writer.Position = 10;
                Assert.Equal(10, writer.Length);
                Assert.Equal(10, writer.Position);
                writer.Write(Bytes(7, 7), 2);
                Assert.Equal(12, writer.Length);
            }
            Assert.Equal(new byte[] { 1, 9, 3, 4, 0, 0, 0, 0, 0, 0, 7, 7 }, File.ReadAllBytes(path));

            // The file now exists, so creating it with true throws.
            Assert.Throws<SegmentWriterException>(() => new FileSegmentWriter(path, true));
            using (FileSegmentWriter again = new FileSegmentWriter(path, false))
                Assert.Equal(12, again.Length);
        }

        [Fact]
        public void TerminateStopsZeroExtension()
        {
            string path = Path.Combine(Images.NewDir(), "out.img");
            // With false a file that does not exist yet is still opened.
            using (FileSegmentWriter writer = new FileSegmentWriter(path, false))
            {
                writer.Terminate();
                // After Terminate, moving Position 5 MiB past the end of the empty file throws.
                Assert.Throws<SegmentWriterTerminatedException>(() => writer.Position = 5L * 1024 * 1024);
            }
        }
    }
}
