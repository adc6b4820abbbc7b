// Connects to the device server (the stand-in in stubs/DeviceServer answers every frame with itself),
// sends a command, pings, sends a quick command and a notification, then stops.
// Usage: CommunicationExample.exe [host] [sendReceivePort] [notifyPort]
using System;
using System.Threading;
using ATADevices;
using Communication;

class Program
{
    static void Main(string[] args)
    {
        // The arguments are positional, so a port can only be given when every argument before it
        // is given too. A missing argument falls back to its default, and a port that is not a
        // number makes ushort.Parse throw.
        string host = args.Length > 0 ? args[0] : CommunicationConstants.DEFAULT_SERVER_IP;
        ushort sendPort = args.Length > 1 ? ushort.Parse(args[1]) : CommunicationConstants.DEFAULT_SEND_RECEIVE_PORT;
        ushort notifyPort = args.Length > 2 ? ushort.Parse(args[2]) : CommunicationConstants.DEFAULT_NOTIFY_PORT;

        CommandPacketRouter router = new CommandPacketRouter(host, sendPort, notifyPort);
        Console.WriteLine("Connected: " + router.IsConnected);

        // Only ready and drsc are set, so busy keeps its default value.
        ATAStatus status = new ATAStatus { ready = true, drsc = true };
        CommandPacket reply = router.Send(new CommandPacket(Commands.READ_STATUS, 0, 1, false,
            status, ATADeviceLocation.Slave, "model", new byte[] { 1, 2, 3 }));
        // The casts expect the reply to keep the request's parameter order: the status at index 0
        // and the bytes at index 3.
        ATAStatus replyStatus = (ATAStatus)reply.Parameters[0];
        Console.WriteLine("Reply {0}: status ready={1} drsc={2} busy={3}, {4}, '{5}', bytes {6}", reply.CommandName,
            replyStatus.ready, replyStatus.drsc, replyStatus.busy, reply.Parameters[1], reply.Parameters[2],
            BitConverter.ToString((byte[])reply.Parameters[3]));

        Console.WriteLine("Ping: " + router.Ping(42));

        QuickCommandSerializer serializer = new QuickCommandSerializer();
        // The quick command is encoded as bytes by the serializer before it is sent, rather than
        // passed to the router as a packet.
        byte[] quick = serializer.TransformToBytes(new CommandPacket(Commands.SCSI_VERIFY_SECTORS, 1, 0, false, ATADeviceLocation.Master, 8));
        // The raw reply bytes are decoded as a SCSI verify command, so the reply must have that
        // command's layout.
        CommandPacket decoded = serializer.TransformBytesToScsiVerifyCommand(router.SendQuickCommand(quick));
        Console.WriteLine("Quick command {0}: {1}, {2}", decoded.CommandName, decoded.Parameters[0], decoded.Parameters[1]);

        router.Notify(new CommandPacket(Commands.GET_STATUS_FOR_MONITOR, 0, 0, false, "drive ", 1));
        // Waits 500 ms between Notify and Stop, so Stop does not come straight after the
        // notification.
        Thread.Sleep(500);

        router.Stop();
        Console.WriteLine("Stopped");
    }
}
