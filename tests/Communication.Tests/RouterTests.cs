using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ATADevices;
using ATADevices.Information;
using Communication;
using Communication.Tcp;
using DeviceServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Communication.Tests
{
    /// <summary>
    /// An enum with no class-mapping entry, used to make the reply conversion fail.
    /// </summary>
    public enum UnmappedKind { One }

    /// <summary>Each test connects a router to the device-server stand-in on free loopback ports.</summary>
    public class RouterTests : IDisposable
    {
        private readonly EchoServer server;
        private readonly CommandPacketRouter router;
        /// <summary>
        /// Set by the tests that stop the router themselves, so that Dispose does not stop it a
        /// second time.
        /// </summary>
        private bool stopped;

        public RouterTests()
        {
            // Relative file paths then resolve against the test output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Port 0 lets the system pick free ports. Port(0) and Port(1) read them back in the
            // order passed: send/receive first, notify second.
            server = new EchoServer(0, 0);
            router = new CommandPacketRouter("127.0.0.1", (ushort)server.Port(0), (ushort)server.Port(1));
        }

        public void Dispose()
        {
            if (!stopped) router.Stop();
            server.Stop();
        }

        [Fact]
        public void NotificationIsWrittenToConsole()
        {
            // The notification is echoed back on the notify connection, and the test expects the
            // router's listening thread to print it. Console.Out is swapped for a StringWriter,
            // which is polled for up to about 5 seconds (50 × 100 ms). It is restored in finally
            // even if the wait throws.
            Assert.True(router.IsConnected);
            StringWriter console = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(console);
            try
            {
                router.Notify(new CommandPacket(Commands.RESET, 0, 0, false, "ab", 1));
                for (int i = 0; i < 50 && !console.ToString().Contains("Notification"); i++) Thread.Sleep(100);
            }
            finally { Console.SetOut(previous); }
            // The expected text joins the parameters "ab" and 1 into 'ab1'.
            Assert.Contains("Notification from server: 'RESET' with params 'ab1'", console.ToString());
        }

        [Fact]
        public void SendReturnsConvertedReply()
        {
            // One ATAStatus object appears three times: inside info and twice in the array. The
            // asserts below expect the reply to keep this sharing, so all three references must
            // point to one object.
            ATAStatus status = new ATAStatus { busy = true, wrflt = true };
            ATADeviceInfo info = new ATADeviceInfo { Model = "disk", Capacity = ulong.MaxValue, Location = ATADeviceLocation.Slave, Status = status };
            DateTime when = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // The parameters cover an int, a string, a byte array, an enum, a nested object, an
            // array of objects, null, DateTime, decimal, char and short. Each must come back at
            // its own index with its own type; for example, ulong.MaxValue must not be cut.
            CommandPacket reply = router.Send(new CommandPacket(Commands.IDENTIFY_DEVICE, 1, 0, false,
                7, "text", new byte[] { 9, 8 }, ATAResult.Timeout, info, new[] { status, status }, null, when, 1.5m, 'c', (short)-3));

            Assert.Equal(Commands.IDENTIFY_DEVICE, reply.CommandName);
            Assert.Equal(7, reply.Parameters[0]);
            Assert.Equal("text", reply.Parameters[1]);
            Assert.Equal(new byte[] { 9, 8 }, reply.Parameters[2]);
            Assert.Equal(ATAResult.Timeout, reply.Parameters[3]);
            ATADeviceInfo infoBack = (ATADeviceInfo)reply.Parameters[4];
            Assert.Equal("disk", infoBack.Model);
            Assert.Equal(ulong.MaxValue, infoBack.Capacity);
            Assert.Equal(ATADeviceLocation.Slave, infoBack.Location);
            Assert.True(infoBack.Status.busy && infoBack.Status.wrflt && !infoBack.Status.ready);
            ATAStatus[] statuses = (ATAStatus[])reply.Parameters[5];
            Assert.Same(statuses[0], statuses[1]);
            Assert.Same(infoBack.Status, statuses[0]);
            Assert.Null(reply.Parameters[6]);
            Assert.Equal(when, reply.Parameters[7]);
            Assert.Equal(1.5m, reply.Parameters[8]);
            Assert.Equal('c', reply.Parameters[9]);
            Assert.Equal((short)-3, reply.Parameters[10]);
        }

        [Fact]
        public void ExceptionReplyRaisesCommunicationException()
        {
            // With the exception flag set, the echoed reply is an error. The test expects Send to
            // throw with the packet's text after the prefix [DSEthernet].
            CommunicationException ex = Assert.Throws<CommunicationException>(() =>
                router.Send(new CommandPacket(Commands.RESET, 0, 0, true, "drive failed")));
            Assert.Equal("[DSEthernet] drive failed", ex.Message);
        }

        [Fact]
        public void UnmappedClassInReplyThrows()
        {
            // UnmappedKind has no mapped class name, so Send is expected to throw a
            // CommunicationException saying it is not mapped.
            CommunicationException ex = Assert.Throws<CommunicationException>(() =>
                router.Send(new CommandPacket(Commands.RESET, 0, 0, false, UnmappedKind.One)));
            Assert.Contains("is not mapped", ex.Message);
        }

        [Fact]
        public void OneWaySendsReachTheServer()
        {
            // Neither one-way call reads its echo, so both echoed frames wait on the socket. The
            // next two SendQuickCommand calls each take one of them in order: first the command's
            // data packet, then {3, 4}, not the echoes of their own requests.
            CommandPacket command = new CommandPacket(Commands.WRITE_BYTE, 2, 1, false, (byte)5, "x");
            router.SendWithoutAnswer(command);
            router.SendQuickCommandWithoutAnswer(new byte[] { 3, 4 });
            // the stand-in wrote each frame back: the next exchanges read them in order
            byte[] echoed = router.SendQuickCommand(new byte[] { 1 });
            // The expected value is the command put through the same adapter. It is compared with
            // the echoed bytes after deserializing them.
            DataPacket expected = new CommandPacketAdapter().TransformToDataPacket(command);
            Assert.Equal(expected, new BinaryDataFormatter().Deserialize(echoed));
            Assert.Equal(new byte[] { 3, 4 }, router.SendQuickCommand(new byte[] { 2 }));
        }

        [Fact]
        public void WrongRequestIdInAnswerThrows()
        {
            // The first packet is sent without reading its echo. Send of the second packet then
            // reads that echo, whose request id 1 does not match 2, so a TcpCommunicationException
            // is expected.
            DataPacket first = new DataPacket(1, Commands.RESET, 0, 0, false, new DataValue[0]);
            DataPacket second = new DataPacket(2, Commands.RESET, 0, 0, false, new DataValue[0]);
            TcpPacketManager.Instance.SendWithoutAnswer(first);
            Assert.Throws<TcpCommunicationException>(() => TcpPacketManager.Instance.Send(second));
        }

        [Fact]
        public void PingReturnsServerByte()
        {
            // The echoed ping byte is returned unchanged.
            Assert.Equal(42, router.Ping(42));
        }

        [Fact]
        public void QuickCommandRoundTrip()
        {
            // The command is encoded, echoed and decoded again. CommandPacket equality ignores the
            // two index arguments (see the equality checks in SerializerTests), so ChannelIndex is
            // checked on its own.
            QuickCommandSerializer serializer = new QuickCommandSerializer();
            byte[] bytes = serializer.TransformToBytes(new CommandPacket(Commands.SCSI_VERIFY_SECTORS, 1, 0, false, ATADeviceLocation.Slave, 16));
            CommandPacket decoded = serializer.TransformBytesToScsiVerifyCommand(router.SendQuickCommand(bytes));
            Assert.Equal(new CommandPacket(Commands.SCSI_VERIFY_SECTORS, 1, 0, false, ATADeviceLocation.Slave, 16), decoded);
            Assert.Equal(1, decoded.ChannelIndex);
        }

        static byte[] Frame(byte[] data)
        {
            byte[] frame = new byte[5 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            frame[4] = Crc32Calculator.ProcessSimpleSum(data);
            data.CopyTo(frame, 5);
            return frame;
        }

        /// <summary>Reads a whole one-byte quick command: its header and its byte.</summary>
        static void ReadQuickCommand(Socket server)
        {
            // Six bytes are read: the 5-byte header and the one request byte. This keeps the
            // stream aligned before a reply is written.
            byte[] request = new byte[6];
            for (int read = 0; read < request.Length; ) read += server.Receive(request, read, request.Length - read, SocketFlags.None);
        }

        [Fact]
        public void SplitHeadersAndClosedConnectionsAreHandled()
        {
            // The shared router is stopped and flagged for Dispose. Raw listeners then play the
            // server, so frames can be split or cut by hand.
            router.Stop();
            stopped = true;
            TcpListener send = new TcpListener(IPAddress.Loopback, 0), notify = new TcpListener(IPAddress.Loopback, 0);
            send.Start();
            notify.Start();
            // The two AcceptSocket calls below take the router's connections from the listeners'
            // backlog, send/receive first and notify second.
            CommandPacketRouter own = new CommandPacketRouter("127.0.0.1", (ushort)((IPEndPoint)send.LocalEndpoint).Port, (ushort)((IPEndPoint)notify.LocalEndpoint).Port);
            using (Socket server = send.AcceptSocket())
            using (Socket notifier = notify.AcceptSocket())
            {
                // the reply header comes in two segments
                Task<byte[]> reply = Task.Run(() => own.SendQuickCommand(new byte[] { 1 }));
                ReadQuickCommand(server);
                byte[] frame = Frame(new byte[] { 7, 8 });
                // Only 2 of the 5 header bytes go first and the rest 100 ms later, so the header
                // arrives across separate Receive calls. The full {7, 8} is still expected.
                server.Send(frame, 2, SocketFlags.None);
                Thread.Sleep(100);
                server.Send(frame, 2, frame.Length - 2, SocketFlags.None);
                Assert.Equal(new byte[] { 7, 8 }, reply.Result);

                // the notify connection drops: the listening thread logs it and the process goes on
                string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Communication.log");
                // The line count is taken before the drop, so only the new lines are checked. The
                // test polls for up to 10 seconds and expects exactly one new line.
                int logged = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
                notifier.Close();
                for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length == logged); i++) Thread.Sleep(100);
                Assert.Contains("[Communication] readBytes != size", File.ReadAllLines(log).Skip(logged).Single());

                // the server closes the connection in the middle of a reply body
                Task<Exception> cut = Task.Run(() => Record.Exception(() => own.SendQuickCommand(new byte[] { 2 })));
                ReadQuickCommand(server);
                // The frame for 10 data bytes is 15 bytes long. Only 8 are sent (the header and 3
                // data bytes) before the socket closes, so the read must fail with a
                // TcpCommunicationException within 10 seconds.
                server.Send(Frame(new byte[10]), 8, SocketFlags.None);
                server.Close();
                Assert.True(cut.Wait(10000));
                Assert.IsType<TcpCommunicationException>(cut.Result);
            }
            own.Stop();
            send.Stop();
            notify.Stop();
        }

        [Fact]
        public void StopClosesTheConnection()
        {
            // After Stop, IsConnected is expected to be false.
            router.Stop();
            stopped = true;
            Assert.False(router.IsConnected);
        }
    }
}
