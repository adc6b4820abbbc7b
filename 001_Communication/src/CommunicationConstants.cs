/*
 * Central compile-time settings for the Communication namespace: default ports and server address,
 * a transfer buffer size, send and receive timeouts, and internal one-byte codes that tag data
 * fields by kind.
 */
using System;

namespace Communication
{
    public static class CommunicationConstants
    {
        /// <summary>
        /// Public constants are copied into calling assemblies at compile time, so changing these
        /// values requires rebuilding those callers.
        /// </summary>
        public const UInt16 DEFAULT_SEND_RECEIVE_PORT = 4444;
        public const UInt16 DEFAULT_NOTIFY_PORT = 5555;
        /// <summary>
        /// IPv4 loopback, so by default the server is on the local machine.
        /// </summary>
        public const string DEFAULT_SERVER_IP = "127.0.0.1";

        public const int DATA_TRANSFER_BUFFER_SIZE = 8120;

        public const int SERVER_RECEIVE_TIMEOUT = 1000 * 60 * 1;
        public const int SERVER_SEND_TIMEOUT = 1000 * 60 * 1;

        /// <summary>
        /// Each field kind gets its own byte code, and the codes must stay distinct for a code to
        /// identify one kind.
        /// </summary>
        internal const byte DATAFIELD_TYPE_OBJECT = 0;
        internal const byte DATAFIELD_TYPE_ARRAY = 1;

        internal const byte DATAFIELD_TYPE_STRING = 2;
        internal const byte DATAFIELD_TYPE_CHAR = 3;

        internal const byte DATAFIELD_TYPE_INT32 = 4;
        internal const byte DATAFIELD_TYPE_BYTE = 5;
        internal const byte DATAFIELD_TYPE_SBYTE = 6;
        internal const byte DATAFIELD_TYPE_INT16 = 7;
        internal const byte DATAFIELD_TYPE_UINT16 = 8;
        internal const byte DATAFIELD_TYPE_UINT32 = 9;
        internal const byte DATAFIELD_TYPE_INT64 = 10;
        internal const byte DATAFIELD_TYPE_UINT64 = 11;

        internal const byte DATAFIELD_TYPE_BOOLEAN = 13;
        internal const byte DATAFIELD_TYPE_DATETIME = 14;
        internal const byte DATAFIELD_TYPE_DECIMAL = 15;
        internal const byte DATAFIELD_TYPE_DOUBLE = 16;
        internal const byte DATAFIELD_TYPE_GUID = 17;
        internal const byte DATAFIELD_TYPE_SINGLE = 18;
        internal const byte DATAFIELD_TYPE_TIMESPAN = 19;
        internal const byte DATAFIELD_TYPE_ENUM = 20;
    }
}
