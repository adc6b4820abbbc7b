/*
 * The exception for failures in the TCP layer; deriving from CommunicationException lets callers
 * handle both with one catch.
 */
using System;

namespace Communication.Tcp {

    public class TcpCommunicationException : CommunicationException {

        public TcpCommunicationException()
            : base() {
        }

        public TcpCommunicationException(string message)
            : base(message) {
        }

        public TcpCommunicationException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
