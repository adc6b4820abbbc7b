/*
 * Wraps the process-wide TcpPacketManager behind CommandPacket methods: the constructor
 * initializes it, subscribes RouteNotification and starts listening, and after that every member
 * uses TcpPacketManager.Instance. Command methods convert through a fresh CommandPacketAdapter.
 * Send also converts the reply and raises an exception reply as a CommunicationException. The
 * quick-command methods pass raw bytes straight through, and Stop reverses the subscription and
 * listening set up by the constructor.
 */
using System;
using Logger;

namespace Communication {

    public class CommandPacketRouter {
        public CommandPacketRouter(string host, ushort sendPort, ushort receivePort) {
            if (string.IsNullOrEmpty(host)) throw new ArgumentException(null, "host");

            try {
                Tcp.TcpPacketManager.Initialize(host, sendPort, receivePort);
                Tcp.TcpPacketManager.Instance.NotificationReceived += RouteNotification;
                Tcp.TcpPacketManager.Instance.Listen();
            }
            catch (Tcp.TcpCommunicationException ex) {
                // Only the message is carried over; because TcpCommunicationException derives from
                // CommunicationException, callers catch one type either way.
                throw new CommunicationException(ex.Message);
            }
        }

        public bool IsConnected { get { return Tcp.TcpPacketManager.Instance.IsConnected; } }

        void RouteNotification(object sender, CommandReceivedEventArgs e) {
            CommandPacketAdapter adapter = new CommandPacketAdapter();

            CommandPacket command = adapter.TransformToCommandPacket(e.DataPacket);

            // Parameter texts are joined without a separator, so parameters 1 and 23 print as
            // "123".
            string format = "";
            foreach (object value in command.Parameters) {
                format += value.ToString();
            }

            Console.WriteLine(Environment.NewLine + "Notification from server: '{0}' with params '{1}'", command.CommandName, format);
        }

        /// <summary>
        /// Returns the reply packet that the manager hands back for the request, converted back to
        /// a CommandPacket.
        /// </summary>
        public CommandPacket Send(CommandPacket command) {
            CommandPacketAdapter adapter = new CommandPacketAdapter();

            // Transorm to data packet
            DataPacket toSend = adapter.TransformToDataPacket(command);

            // Send
            DataPacket received = Tcp.TcpPacketManager.Instance.Send(toSend);

            // Transform from output data packet
            CommandPacket result = adapter.TransformToCommandPacket(received);

            if (result.IsException) {
                string message = "[DSEthernet] ";
                // The message is the fixed prefix plus the first parameter when that parameter is
                // a string; otherwise it is the prefix alone.
                if (result.Parameters.Length > 0 && (result.Parameters[0] is string))
                    message += (string)result.Parameters[0];
                throw new CommunicationException(message);
            }

            return result;
        }



        /// <summary>
        /// Raw bytes skip both the adapter and the exception check, and the reply bytes are
        /// returned exactly as the manager gives them.
        /// </summary>
        public byte[] SendQuickCommand(byte[] byteData) {
            if (byteData == null) throw new ArgumentNullException("byteData");

            // Send
            byte[] received = Tcp.TcpPacketManager.Instance.SendQuickCommand(byteData);

            return received;
        }

        public void SendQuickCommandWithoutAnswer(byte[] byteData) {
            if (byteData == null) throw new ArgumentNullException("byteData");

            //Send
            Tcp.TcpPacketManager.Instance.SendQuickCommandWithoutAnswer(byteData);
        }

        public void SendWithoutAnswer(CommandPacket command) {
            CommandPacketAdapter adapter = new CommandPacketAdapter();

            // Transorm to data packet
            DataPacket toSend = adapter.TransformToDataPacket(command);

            // Send
            Tcp.TcpPacketManager.Instance.SendWithoutAnswer(toSend);
        }

        public void Notify(CommandPacket command) {
            CommandPacketAdapter adapter = new CommandPacketAdapter();

            // Transorm to data packet
            DataPacket toNotify = adapter.TransformToDataPacket(command);

            // Send
            Tcp.TcpPacketManager.Instance.Notify(toNotify);
        }

        /// <summary>
        /// Ping goes through a static manager method, not through Instance.
        /// </summary>
        public byte Ping(byte b) {
            return Tcp.TcpPacketManager.Ping(b);
        }

        /// <summary>
        /// Pairs with the constructor; once it runs, notifications are no longer routed to the
        /// console.
        /// </summary>
        public void Stop() {
            Tcp.TcpPacketManager.Instance.NotificationReceived -= RouteNotification;
            Tcp.TcpPacketManager.Instance.StopListening();
        }
    }
}
