/*
 * Checks native-backed helpers against the running system and against fixed inputs. Mount-point
 * lookups are tried on a device name, on an unmounted image and on a mounted device given by both
 * absolute and relative path. The hash objects are run through create, update, digest and destroy.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class NativeHelperTests
    {
        [Fact]
        public void MountPointsOfADeviceAndOfAFileThatIsNotMounted()
        {
            MountPoints proc = new MountPoints("proc");
            Assert.True(proc.Count >= 1);
            Assert.Equal("/proc", proc.MountPoint(0));
            // An extracted image file is mounted nowhere, so its count is zero rather than an
            // error.
            Assert.Equal(0u, new MountPoints(Images.Extract("fat12.img")).Count);

            // a mounted device named by a path relative to the current folder
            string device = File.ReadAllLines("/proc/mounts").Select(l => l.Split(' ')[0]).First(d => d.StartsWith("/") && File.Exists(d));
            // Adds one "../" per slash in the current folder to climb to the root, then the device
            // without its leading slash. From /home/user, "/dev/sda1" becomes "../../dev/sda1",
            // which must resolve to the same mount count.
            string relative = string.Concat(Enumerable.Repeat("../", Environment.CurrentDirectory.Count(c => c == '/'))) + device.Substring(1);
            Assert.NotEqual(0u, new MountPoints(device).Count);
            Assert.Equal(new MountPoints(device).Count, new MountPoints(relative).Count);
        }

        /// <summary>
        /// Copies the ASCII bytes to unmanaged memory and hashes them in two updates split after
        /// byte 3. For "abc" the second update has length zero at the buffer's end. The digest is
        /// read before the object is destroyed and the buffer freed.
        /// </summary>
        static string Hash(HashType type, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, buffer, data.Length);
            IntPtr hash = WinHelpers.HashCreateObj(type);
            WinHelpers.HashUpdate(hash, buffer, 3);
            WinHelpers.HashUpdate(hash, IntPtr.Add(buffer, 3), (ulong)data.Length - 3);
            string digest = WinHelpers.HashGetFinalDigest(hash);
            WinHelpers.HashDestroyObj(hash);
            Marshal.FreeHGlobal(buffer);
            return digest;
        }

        [Fact]
        public void HashesGiveHexDigests()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Hash(HashType.htMD5, "abc"));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Hash(HashType.htSHA1, "abc"));
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Hash(HashType.htSHA256, "abc"));

            // The MD5 checksum object has its own create, update, string and destroy calls, and
            // must give the same digest as the htMD5 hash path.
            IntPtr md5 = WinHelpers.CreateMD5Checksum();
            IntPtr data = Marshal.StringToHGlobalAnsi("abc");
            WinHelpers.MD5ChecksumUpdate(md5, data, 3);
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", WinHelpers.MD5ChecksumGetString(md5));
            WinHelpers.DestroyMD5Checksum(md5);
            Marshal.FreeHGlobal(data);
        }
    }
}
