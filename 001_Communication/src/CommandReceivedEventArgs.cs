/*
 * Carries the DataPacket of a server notification to handlers such as the router's
 * RouteNotification, which turns it into a CommandPacket.
 */
using System;

namespace Communication {
    public class CommandReceivedEventArgs : EventArgs {
        private readonly DataPacket __DataPacket;

        public CommandReceivedEventArgs(DataPacket dataPacket) {
            __DataPacket = dataPacket;
        }

        public DataPacket DataPacket { get { return __DataPacket; } }
    }
}
