// Stand-in for the SimpleUdp package (namespace SimpleUdp), which NuGet here does not serve. It
// holds only the members SatTrack calls (RotorPST, RotorURC, RotorURCUDP) and does the real work
// over System.Net.Sockets: one bound socket that receives on a background thread and sends, so
// that replies come back to it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimpleUdp
{
    public class EndpointMetadata
    {
        public string Ip { get; internal set; }
        public int Port { get; internal set; }
    }

    public class Datagram
    {
        public string Ip { get; internal set; }
        public int Port { get; internal set; }
        public byte[] Data { get; internal set; }
    }

    public class UdpEndpoint : IDisposable
    {
        /// <summary>Raised for the first datagram from a sender.</summary>
        public event EventHandler<EndpointMetadata> EndpointDetected;
        public event EventHandler<Datagram> DatagramReceived;

        private readonly Socket socket;
        private readonly HashSet<string> endpoints = new HashSet<string>();
        private Thread receiver;

        /// <summary>An empty ip listens on every local address.</summary>
        public UdpEndpoint(string ip, int port)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(ip.Length == 0 ? IPAddress.Any : Resolve(ip), port));
        }

        private static IPAddress Resolve(string ip) =>
            IPAddress.TryParse(ip, out IPAddress address) ? address : Dns.GetHostAddresses(ip)[0];

        public void Start()
        {
            receiver = new Thread(Receive) { IsBackground = true };
            receiver.Start();
        }

        private void Receive()
        {
            var buffer = new byte[65536];
            try
            {
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int count = socket.ReceiveFrom(buffer, ref from);
                    var sender = (IPEndPoint)from;
                    var data = new byte[count];
                    Array.Copy(buffer, data, count);
                    if (endpoints.Add(sender.ToString()))
                        EndpointDetected?.Invoke(this, new EndpointMetadata { Ip = sender.Address.ToString(), Port = sender.Port });
                    DatagramReceived?.Invoke(this, new Datagram { Ip = sender.Address.ToString(), Port = sender.Port, Data = data });
                }
            }
            catch (Exception)
            {
                // The socket was closed by Stop.
            }
        }

        public void Send(string ip, int port, string text)
        {
            socket.SendTo(Encoding.UTF8.GetBytes(text), new IPEndPoint(Resolve(ip), port));
        }

        public void Send(string ip, int port, string text, int ttl)
        {
            lock (socket)
            {
                socket.Ttl = (short)ttl;
                Send(ip, port, text);
            }
        }

        public void Stop()
        {
            socket.Close();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
