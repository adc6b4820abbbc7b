/*
 * Checks GUI-side helpers. It covers the exact strings that MiscUtils produces for speeds,
 * capacities, relative times, firmware versions and file names, and its file-size lookup on a temp
 * file. It also checks the rows HDDInfo builds from in-memory ATA device objects, and that a
 * ThreadWorker subclass runs its job once between Start and WaitCompletion.
 */
using System;
using System.IO;
using System.Threading;
using ATADevices;
using GUILib;
using Xunit;

namespace GUILib.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void FormatsSpeedsCapacitiesTimesAndFileNames()
        {
            // The expected strings show two things. A value stays in the smaller unit up to 1000
            // of it, so 1000000 stays "1000 KB/s". The shown number is truncated, so 2500000 gives
            // 2 MB/s, not 2.5.
            Assert.Equal("1000 B/s", MiscUtils.SpeedToString(1000));
            Assert.Equal("1000 KB/s", MiscUtils.SpeedToString(1000000));
            Assert.Equal("2 MB/s", MiscUtils.SpeedToString(2500000));
            // Capacities use decimal units: 500107862016 / 10^9 = 500.1, shown as "500 GB", and
            // 1001 bytes gives "1 KB".
            Assert.Equal("500 GB", MiscUtils.CapacityToString(500107862016));
            Assert.Equal("1 KB", MiscUtils.CapacityToString(1001));
            // Five seconds back still reads "1 minute ago". The half-minute offsets keep each
            // expected value clear of a minute boundary while the test runs.
            Assert.Equal("1 minute ago", MiscUtils.RelativeTime(DateTime.Now.AddSeconds(-5)));
            Assert.Equal("5 minutes ago", MiscUtils.RelativeTime(DateTime.Now.AddMinutes(-5.5)));
            Assert.Equal("2 hours 10 minutes ago", MiscUtils.RelativeTime(DateTime.Now.AddMinutes(-130.5)));
            Assert.Equal("0 (Initial release)", MiscUtils.FwVersionToString(MiscUtils.DefaultFwVersion));
            // The high byte 0x01 prints as "1" and the low byte 0x2A as "2A", joined by a dot.
            Assert.Equal("1.2A", MiscUtils.FwVersionToString(0x012A));
            Assert.Equal(0, MiscUtils.FwCompareVersions(0x0102, 0x0102));
            // The slash in "WD/1_" becomes an underscore, and the parts are joined with one more
            // underscore: "log_" + "WD_1_" + "_" + "SN" + ".txt".
            Assert.Equal("log_WD_1__SN.txt", MiscUtils.GetValidFileName("WD/1_", "SN", "log_", ".txt"));

            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[123]);
            // The size is read three times: plainly, while another read-only handle shares the
            // file, and after deletion, where 0 is expected rather than an exception.
            Assert.Equal(123, MiscUtils.FileSize(file));
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(123, MiscUtils.FileSize(file));
            File.Delete(file);
            Assert.Equal(0, MiscUtils.FileSize(file));
        }

        [Fact]
        public void HDDInfoRowsDescribeEachKindOfDevice()
        {
            // The disk sits on a channel whose base port is 0x1F0, so its Ports text is "1F0". The
            // CD-ROM's Channel is a fresh ATAChannel with no port set.
            IDEChannel channel = new IDEChannel { BasePort = 0x1F0 };
            channel.Devices[0] = new ATADisk { Model = "Disk", Serial = "S1", Capacity = 1000, Channel = channel, Location = ATADeviceLocation.Master };
            channel.Devices[1] = new ATACDROM { Channel = new ATAChannel(), Location = ATADeviceLocation.Slave };

            HDDInfo disk = new HDDInfo(channel.Devices[0]);
            Assert.Equal(new[] { "Disk", "S1", "1000", "1F0", "Master", "Not Locked" }, new[] { disk.Model, disk.Serial, disk.Size, disk.Ports, disk.Location, disk.Security });
            Assert.Same(channel.Devices[0], disk.Device);

            HDDInfo cdrom = new HDDInfo(channel.Devices[1]);
            Assert.Equal(new[] { "CD-ROM device", "Unknown", "0", "DDDD", "Slave" }, new[] { cdrom.Model, cdrom.Serial, cdrom.Size, cdrom.Ports, cdrom.Location });
            // A device of unknown kind still yields a row, with the model text "Not detected".
            HDDInfo unknown = new HDDInfo(new ATAUnknownDevice { Channel = channel });
            Assert.Equal("Not detected", unknown.Model);
        }

        class CountingWorker : ThreadWorker
        {
            /// <summary>
            /// Counts JobProc calls, so the test can see how often Start ran the job.
            /// </summary>
            public int Runs;
            protected override void JobProc(object Context) { Runs++; }
        }

        [Fact]
        public void ThreadWorkerRunsThroughStart()
        {
            CountingWorker worker = new CountingWorker();
            worker.Start();
            worker.WaitCompletion();
            Assert.Equal(1, worker.Runs);
        }
    }
}
