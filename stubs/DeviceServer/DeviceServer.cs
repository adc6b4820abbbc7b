// Stand-in for the device server (the other end, which drives the ATA hardware). It listens on
// 127.0.0.1, on a send/receive port and a notify port, reads each frame (5-byte header: Int32 data
// length and a check byte, then the data) and writes the same frame back on the socket it came from.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceServer
{
    public sealed class EchoServer
    {
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        private readonly List<Socket> _clients = new List<Socket>();

        public EchoServer(params int[] ports)
        {
            foreach (int port in ports)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                _listeners.Add(listener);
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            }
        }

        public int Port(int index) { return ((IPEndPoint)_listeners[index].LocalEndpoint).Port; }

        public void Stop()
        {
            foreach (TcpListener listener in _listeners) listener.Stop();
            lock (_clients) foreach (Socket client in _clients) client.Close();
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    lock (_clients) _clients.Add(client);
                    new Thread(() => Echo(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private static void Echo(Socket client)
        {
            try
            {
                byte[] header = new byte[5];
                while (ReadExactly(client, header))
                {
                    byte[] data = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadExactly(client, data)) break;
                    client.Send(header);
                    client.Send(data);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            client.Close();
        }

        private static bool ReadExactly(Socket client, byte[] buffer)
        {
            for (int done = 0; done < buffer.Length; )
            {
                int read = client.Receive(buffer, done, buffer.Length - done, SocketFlags.None);
                if (read == 0) return false;
                done += read;
            }
            return true;
        }

        public static void Main(string[] args)
        {
            int sendReceivePort = args.Length > 0 ? int.Parse(args[0]) : 4444;
            int notifyPort = args.Length > 1 ? int.Parse(args[1]) : 5555;
            new EchoServer(sendReceivePort, notifyPort);
            Console.WriteLine("Device server stand-in on 127.0.0.1:{0} (send/receive) and :{1} (notify)", sendReceivePort, notifyPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
