/*
 * Frames byte packets over two TCP connections to one IPv4 host. A send/receive socket carries
 * requests and their answers, and a notify socket is read by a background thread that reports each
 * packet through DataReceived. Each packet is a header, holding the body length as a 4-byte
 * BitConverter integer and one checksum byte, followed by the body in pieces of at most
 * PACKET_BUFFER_SIZE bytes. Each socket has its own header and data buffers. The constructor
 * connects at once, Listen starts the notify thread, and Stop aborts it and closes both sockets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Logger;

namespace Communication.Tcp
{
    internal sealed class TcpPacketGateway
    {
        private const String LOG_MESSAGE_PREFIX = "[Communication] ";
        /// <summary>
        /// Set only on the send/receive socket. The notify socket keeps the default of 0, so its
        /// reads wait without limit.
        /// </summary>
        private const Int32 RECEIVE_TIMEOUT = 10 * 60 * 1000;    // around 10 minutes (milliseconds)
        private const Int32 SEND_TIMEOUT = 10 * 60 * 1000;       // around 10 minutes (milliseconds)
        /// <summary>
        /// 8120 bytes. This is the size of each data buffer and the largest piece sent or read in
        /// one call.
        /// </summary>
        private const Int32 PACKET_BUFFER_SIZE = 8192 - 72; // 8k (1024 * 8) minus 72 bytes

        private readonly String __ServerHost;
        private readonly UInt16 __SendRecievePort;
        private readonly UInt16 __NotifyPort;

        private Thread __ListenNotifyThread;

        private byte[] __SendReceiveHeader;
        private byte[] __NotifyHeader;
        
        private byte[] __SendReceiveData;
        private byte[] __NotifyData;

        private Socket __SendReceiveSocket;
        private Socket __NotifySocket;


        private readonly bool __CreateNotificationConnection;
        public event DataReceivedEventHandler DataReceived;

        private Boolean __IsLogPackets;
        private List<Byte[]> __Packets;

        /// <summary>
        /// Ports of 0 fall back to 4444 for send/receive and 5555 for notify. The host must be a
        /// literal IP address, since it goes to IPAddress.Parse rather than to DNS. A failed
        /// connection throws TcpCommunicationException from the constructor.
        /// </summary>
        public TcpPacketGateway(String host, UInt16 sendReceivePort, UInt16 notifyPort)
        {
            if (String.IsNullOrEmpty(host))
            {
                throw new ArgumentException(null, "host");
            }

            __CreateNotificationConnection = true;

            __IsLogPackets = false;
            __Packets = new List<Byte[]>();

            if (sendReceivePort == 0)
            {
                sendReceivePort = 4444;
            }

            if (notifyPort == 0)
            {
                notifyPort = 5555;
            }

            __ServerHost = host;
            __SendRecievePort = sendReceivePort;
            __NotifyPort = notifyPort;

            __SendReceiveHeader = new Byte[TcpPacketHeader.Size];
            __NotifyHeader = new Byte[TcpPacketHeader.Size];
            __SendReceiveData = new Byte[PACKET_BUFFER_SIZE];
            __NotifyData = new Byte[PACKET_BUFFER_SIZE];

            ConnectToServer();
        }

        /// <summary>
        /// Socket.Connected reflects the state after the last operation, so this can still be true
        /// after the peer has gone, until a read or write fails.
        /// </summary>
        public Boolean IsConnected => __SendReceiveSocket != null && __SendReceiveSocket.Connected && (!__CreateNotificationConnection || (__NotifySocket != null && __NotifySocket.Connected));

        private void StartToLogPackets()
        {
            __IsLogPackets = true;
            __Packets.Clear();
        }

        #region Connection Functions

        private void DisconnectSocket(Socket socket)
        {
            try
            {
                if (socket != null)
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    socket = null;
                }
            }
            catch (SocketException ex)
            {
                Logger.FileLogger.WriteError(LOG_MESSAGE_PREFIX + ex.Message);
                socket.Close();
            }
        }

        /// <summary>
        /// Replaces the socket passed by ref with a new connected one. NoDelay turns off Nagle
        /// buffering, so a small header is sent without waiting for more data. Socket errors come
        /// back as TcpCommunicationException carrying the message.
        /// </summary>
        private void ConnectSocket(ref Socket socket, UInt16 port)
        {
            if (socket != null && socket.Connected)
            {
                socket.Disconnect(true);
            }

            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.ExclusiveAddressUse = false;
                socket.DontFragment = true;
                socket.NoDelay = true;

                IPAddress ip = IPAddress.Parse(__ServerHost);
                if (ip == null)
                {
                    throw new TcpCommunicationException("Unable to parse host IP");
                }

                IPEndPoint ipEndPoint = new IPEndPoint(ip, port);
                socket.Connect(ipEndPoint);
                socket.SendTimeout = SEND_TIMEOUT;
            }
            catch (SocketException ex)
            {
                throw new TcpCommunicationException("Unable to connect to the server: " + ex.Message);
            }
        }

        /// <summary>
        /// The receive timeout is set after ConnectSocket, because ConnectSocket replaces the
        /// socket object.
        /// </summary>
        private void ConnectToServer()
        {
            ConnectSocket(ref __SendReceiveSocket, __SendRecievePort);
            __SendReceiveSocket.ReceiveTimeout = RECEIVE_TIMEOUT;

            if (__CreateNotificationConnection)
            {
                ConnectSocket(ref __NotifySocket, __NotifyPort);
            }
        }

        #endregion

        #region Send/Receive Functions

        /// <summary>
        /// Recomputes the checksum byte of a received body and throws when it differs from the
        /// header's byte. The exception leaves ListenInternal.
        /// </summary>
        private void CheckAcceptedData(byte[] byteData, TcpPacketHeader header)
        {
            Byte computedCrc32 = Crc32Calculator.ProcessSimpleSum(byteData);

            if (computedCrc32 != header.Crc32)
            {
                throw new TcpCommunicationException("computedCrc32 != header.Crc32");
            }
        }

        /// <summary>
        /// Writes the body length into the first four bytes of the header buffer, in the machine
        /// byte order that BitConverter uses, and puts the checksum byte right after it.
        /// ReceiveHeader reads the same layout. For a 300-byte body the buffer starts 2C 01 00 00
        /// on a little-endian machine.
        /// </summary>
        private void CreateHeader(Byte[] data, Byte[] headerBuffer)
        {
            var crc = Crc32Calculator.ProcessSimpleSum(data);
            var arr = BitConverter.GetBytes(data.Length);
            Array.Copy(arr, 0, headerBuffer, 0, arr.Length);
            headerBuffer[arr.Length] = crc;
        }

        /// <summary>
        /// Sends the whole header buffer, so the buffer must be exactly TcpPacketHeader.Size bytes,
        /// as allocated in the constructor.
        /// </summary>
        private void SendHeader(Socket socket, byte[] headerBuffer, byte[] data)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            CreateHeader(data, headerBuffer);
            try
            {
                socket.Send(headerBuffer, headerBuffer.Length, SocketFlags.None);
            }
            catch (IOException)
            {
                throw;
            }
        }

        /// <summary>
        /// Blocks until a full header is read. If the peer closes early, the count check throws
        /// TcpCommunicationException. A negative length is rejected.
        /// </summary>
        private TcpPacketHeader ReceiveHeader(Socket socket, byte[] headerBuffer)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            TcpPacketHeader header = TcpPacketHeader.Empty;

            Int32 receiveBytesCount = TcpPacketHeader.Size;

            try
            {
                // NOTE: answer is blocked (it may waits for a while)
                var readBytes = socket.Receive(headerBuffer, receiveBytesCount, SocketFlags.None);
                // The header may come in several segments; a closed connection stops the reading.
                for (var moreBytes = readBytes; moreBytes > 0 && readBytes < receiveBytesCount; readBytes += moreBytes)
                {
                    moreBytes = socket.Receive(headerBuffer, readBytes, receiveBytesCount - readBytes, SocketFlags.None);
                }
                if (readBytes != receiveBytesCount)
                {
                    throw new TcpCommunicationException("readBytes != size");
                }

                var arr = new byte[4];
                Array.Copy(headerBuffer, 0, arr, 0, arr.Length);
                Int32 packetLength = BitConverter.ToInt32(arr, 0);
                if (packetLength < 0)
                {
                    throw new TcpCommunicationException("packetLength < 0");
                }
                Byte crc = headerBuffer[arr.Length];

                header = new TcpPacketHeader(packetLength, crc);
            }
            catch (IOException)
            {
                throw;
            }

            return header;
        }

        /// <summary>
        /// Sends the body in pieces through the fixed data buffer. A 20000-byte body goes out as
        /// 8120, 8120 and 3760 bytes. An empty body still makes one zero-length Send, because the
        /// loop tests its condition at the end.
        /// </summary>
        private void SendData(Socket socket, Byte[] dataBuffer, Byte[] data)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            try
            {
                int sentBytesXXX = 0;

                do
                {
                    Int32 lenXXX = data.Length - sentBytesXXX > PACKET_BUFFER_SIZE
                                      ? PACKET_BUFFER_SIZE
                                      : data.Length - sentBytesXXX;

                    Array.Copy(data, sentBytesXXX, dataBuffer, 0, lenXXX);

                    socket.Send(dataBuffer, lenXXX, SocketFlags.Partial);

                    sentBytesXXX += lenXXX;

                    if (sentBytesXXX > data.Length)
                    {
                        throw new TcpCommunicationException("sentBytes > __LastHeaderLength");
                    }
                } while (sentBytesXXX < data.Length);
            }
            catch (IOException)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads exactly header.Length bytes, asking for at most 8120 per call. Each call may
        /// return fewer, so a 10000-byte body can arrive as 8120 then 1880 bytes, or in smaller
        /// reads. A zero-byte read means the peer closed and throws. An IOException instead yields
        /// an empty array.
        /// </summary>
        private Byte[] ReceiveData(Socket socket, Byte[] dataBuffer, TcpPacketHeader header)
        {
            if (TcpPacketHeader.Empty.Equals(header))
            {
                throw new ArgumentNullException("header");
            }

            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            var receivedBytesXXX = 0;

            List<Byte> listOfBytesXXX = new List<Byte>(Math.Min(header.Length, PACKET_BUFFER_SIZE));

            try
            {
                do
                {
                    Int32 lenXXX = (header.Length - receivedBytesXXX) > PACKET_BUFFER_SIZE ? PACKET_BUFFER_SIZE : (header.Length - receivedBytesXXX);

                    Int32 readBytesXXX = socket.Receive(dataBuffer, lenXXX, SocketFlags.Partial);
                    if (readBytesXXX == 0)
                    {
                        throw new TcpCommunicationException("Connection closed before the whole packet was read");
                    }

                    receivedBytesXXX += readBytesXXX;

                    var arr = new byte[readBytesXXX];

                    Array.Copy(dataBuffer, 0, arr, 0, readBytesXXX);

                    listOfBytesXXX.AddRange(arr);
                } while (receivedBytesXXX < header.Length);

                if (listOfBytesXXX.Count != header.Length)
                {
                    throw new TcpCommunicationException("Reading bytes error");
                }
            }
            catch (IOException)
            {
                listOfBytesXXX.Clear();
            }

            return listOfBytesXXX.ToArray();
        }

        /// <summary>
        /// Body of the notify thread. It runs the event-raising loop until an error ends it.
        /// </summary>
        private void ListenInternalVoid()
        {
            if (__CreateNotificationConnection)
            {
                // A dropped notify connection ends listening; it must not end the process.
                try
                {
                    ListenInternal(__NotifySocket, __NotifyHeader, __NotifyData, true);
                }
                catch (TcpCommunicationException ex)
                {
                    Logger.FileLogger.WriteError(LOG_MESSAGE_PREFIX + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads packets one at a time: header, body, checksum check. With raiseEvent false, or
        /// with no DataReceived handler, it returns the first packet. With a handler and raiseEvent
        /// true it loops, raising the event for each packet, and leaves only by an exception.
        /// Socket errors are rewrapped as TcpCommunicationException.
        /// </summary>
        private Byte[] ListenInternal(Socket socket, byte[] headerBuffer, byte[] dataBuffer, bool raiseEvent)
        {
            Byte[] result = null;

            try
            {
                TcpPacketHeader packetHeader = TcpPacketHeader.Empty;
                while (true)
                {
                    while (TcpPacketHeader.Empty.Equals(packetHeader))
                    {
                        packetHeader = ReceiveHeader(socket, headerBuffer);
                    }

                    result = ReceiveData(socket, dataBuffer, packetHeader);
                    CheckAcceptedData(result, packetHeader);

                    // Reset so the next pass reads a new header instead of reusing this one.
                    packetHeader = TcpPacketHeader.Empty;

                    if (raiseEvent && DataReceived != null)
                    {
                        // The handler runs on the reading thread, so the next packet is not read
                        // until the handler returns.
                        DataReceived(result, new DataReceivedEventArgs(result));
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (SocketException ex)
            {
                throw new TcpCommunicationException(ex.Message, ex);
            }

            return result;
        }

        #endregion

        #region Posting Message Functions

        /// <summary>
        /// Needs a DataReceived handler. Calling it again aborts the previous listener thread
        /// before starting a new one. The thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        internal void Listen()
        {
            if (DataReceived == null)
            {
                throw new TcpCommunicationException("DataReceived() is null");
            }

            if (__ListenNotifyThread != null)
            {
                __ListenNotifyThread.Abort();
            }

            if (__NotifySocket != null && __CreateNotificationConnection)
            {
                __ListenNotifyThread = new Thread(ListenInternalVoid)
                {
                    IsBackground = true,
                    Name = "ListenNotify"
                };
                __ListenNotifyThread.Start();
            }
        }

        /// <summary>
        /// Sends given packet data, waits for an answer (data callback) which returns back in the same
        /// thread, return incoming packet data.
        /// </summary>
        /// <param name="byteData">byte array of packet given data which should be sent</param>
        /// <returns>incoming packet data</returns>
        internal Byte[] Send(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            // The answer is read on this thread from the same socket right after the send.
            // Whatever packet arrives first on that socket is returned as the answer.
            SendWithoutAnswer(byteData);
            byte[] result = WaitForAnswer(__SendReceiveSocket);
            return result;
        }

        /// <summary>
        /// Sends given packet data.
        /// </summary>
        /// <param name="byteData">byte array of packet given data which should be sent</param>
        internal void SendWithoutAnswer(Byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            SendHeader(__SendReceiveSocket, __SendReceiveHeader, byteData);
            SendData(__SendReceiveSocket, __SendReceiveData, byteData);
        }

        /// <summary>
        /// It's waits for the answer from the server
        /// and returns callback which is an answer.
        /// </summary>
        /// <returns>incoming packet data</returns>
        internal Byte[] WaitForAnswer(Socket socket)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            Byte[] headerBuffer;
            Byte[] dataBuffer;

            // Selects the buffers that belong to the given socket, so reading one connection does
            // not write into the other's buffers. Any other socket is rejected.
            if (socket == __SendReceiveSocket)
            {
                headerBuffer = __SendReceiveHeader;
                dataBuffer = __SendReceiveData;
            }
            else if (socket == __NotifySocket)
            {
                headerBuffer = __NotifyHeader;
                dataBuffer = __NotifyData;
            }
            else
            {
                throw new NotSupportedException(socket.ToString());
            }

            byte[] result = ListenInternal(socket, headerBuffer, dataBuffer, false);
            return result;
        }

        #endregion

        #region Other Members

        /// <summary>
        /// Aborts the notify listener first, then shuts down both connections. Socket errors during
        /// shutdown are logged, not thrown.
        /// </summary>
        internal void Stop()
        {
            if (__ListenNotifyThread != null)
            {
                __ListenNotifyThread.Abort();
            }
            __ListenNotifyThread = null;

            DisconnectSocket(__SendReceiveSocket);
            DisconnectSocket(__NotifySocket);
        }

        /// <summary>
        /// Sends a packet on the notify connection, using the notify buffers, and waits for no
        /// reply.
        /// </summary>
        internal void Notify(Byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            SendHeader(__NotifySocket, __NotifyHeader, byteData);
            SendData(__NotifySocket, __NotifyData, byteData);
        }

        #endregion
    }
}
