using System;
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
            Assert.Equal(0u, new MountPoints(Images.Extract("fat12.img")).Count);
        }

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

            IntPtr md5 = WinHelpers.CreateMD5Checksum();
            IntPtr data = Marshal.StringToHGlobalAnsi("abc");
            WinHelpers.MD5ChecksumUpdate(md5, data, 3);
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", WinHelpers.MD5ChecksumGetString(md5));
            WinHelpers.DestroyMD5Checksum(md5);
            Marshal.FreeHGlobal(data);
        }
    }
}
