/*
 * Finds the test data beside the test binaries and decompresses a named gzip image into a new,
 * uniquely named temp folder. Each caller thus gets its own copy to read or patch. Open wraps such
 * a copy read-only with 512 as the OSFileSpace argument, and Read copies bytes out of any
 * ILinearSpace.
 */
using System;
using System.IO;
using System.IO.Compression;
using NetFSTools;

namespace NetFSTools.Tests
{
    /// <summary>Unpacks the images made by tests/data/make-images.sh into a fresh temporary folder.</summary>
    static class Images
    {
        public static string DataDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"); }
        }

        public static string NewDir()
        {
            // The GUID gives each call its own folder, so tests never share an extracted image.
            // The folders are not removed here.
            string dir = Path.Combine(Path.GetTempPath(), "netfs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Extract(string name)
        {
            string target = Path.Combine(NewDir(), name);
            using (FileStream input = File.OpenRead(Path.Combine(DataDir, name + ".gz")))
            using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
            using (FileStream output = File.Create(target))
                gz.CopyTo(output);
            return target;
        }

        public static OSFileSpace Open(string name)
        {
            // Every call extracts a fresh copy, so patches made by one test never reach another.
            return new OSFileSpace(Extract(name), OSFileOpenMode.omReadOnly, 512);
        }

        public static byte[] Read(ILinearSpace space, ulong pos, uint count)
        {
            byte[] result = new byte[count];
            LinearSpaceHelpers.ReadData(space, pos, count, result);
            return result;
        }
    }
}
