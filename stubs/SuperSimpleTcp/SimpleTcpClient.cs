// Stand-in for the SuperSimpleTcp package's client (namespace SuperSimpleTcp), which NuGet here
// does not serve. It holds only the members SatTrack calls (ACLog, RotorURCSocket) and does the
// real work over System.Net.Sockets: connect with a time-out, send text, and read on a background
// thread, raising DataReceived, and Disconnected when the peer closes.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SuperSimpleTcp
{
    public class ConnectionEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
    }

    public class DataReceivedEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
        public ArraySegment<byte> Data { get; internal set; }
    }

    public class DataSentEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
        public long BytesSent { get; internal set; }
    }

    public class SimpleTcpClientEvents
    {
        public event EventHandler<ConnectionEventArgs> Connected;
        public event EventHandler<ConnectionEventArgs> Disconnected;
        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler<DataSentEventArgs> DataSent;

        internal void HandleConnected(object sender, ConnectionEventArgs e) => Connected?.Invoke(sender, e);
        internal void HandleDisconnected(object sender, ConnectionEventArgs e) => Disconnected?.Invoke(sender, e);
        internal void HandleDataReceived(object sender, DataReceivedEventArgs e) => DataReceived?.Invoke(sender, e);
        internal void HandleDataSent(object sender, DataSentEventArgs e) => DataSent?.Invoke(sender, e);
    }

    public class SimpleTcpKeepaliveSettings
    {
        public bool EnableTcpKeepAlives { get; set; }
    }

    public class SimpleTcpClientSettings
    {
        public bool MutuallyAuthenticate { get; set; }
        public bool AcceptInvalidCertificates { get; set; }
        public int ConnectTimeoutMs { get; set; } = 5000;
    }

    public class SimpleTcpClient : IDisposable
    {
        public SimpleTcpClientEvents Events { get; } = new SimpleTcpClientEvents();
        public SimpleTcpKeepaliveSettings Keepalive { get; } = new SimpleTcpKeepaliveSettings();
        public SimpleTcpClientSettings Settings { get; } = new SimpleTcpClientSettings();
        public bool IsConnected { get; private set; }

        private readonly string ip;
        private readonly int port;
        private readonly object sendLock = new object();
        private TcpClient client;
        private NetworkStream stream;

        public SimpleTcpClient(string ip, int port)
        {
            this.ip = ip;
            this.port = port;
        }

        private string IpPort => ip + ":" + port;

        /// <summary>Throws when no connection is made within Settings.ConnectTimeoutMs.</summary>
        public void Connect()
        {
            var tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(ip, port).Wait(Settings.ConnectTimeoutMs))
                    throw new TimeoutException("Timeout connecting to " + IpPort);
            }
            catch
            {
                tcp.Close();
                throw;
            }
            // Only the on/off keep-alive socket option is set here. SuperSimpleTcp also applies
            // its keep-alive time, interval and retry-count settings, which this stub does not
            // have.
            tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, Keepalive.EnableTcpKeepAlives);
            client = tcp;
            stream = tcp.GetStream();
            IsConnected = true;
            var reader = new Thread(() => Read(tcp, stream)) { IsBackground = true };
            reader.Start();
            Events.HandleConnected(this, new ConnectionEventArgs { IpPort = IpPort });
        }

        private void Read(TcpClient tcp, NetworkStream ns)
        {
            var buffer = new byte[65536];
            try
            {
                int count;
                while ((count = ns.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var data = new byte[count];
                    Array.Copy(buffer, data, count);
                    Events.HandleDataReceived(this, new DataReceivedEventArgs { IpPort = IpPort, Data = new ArraySegment<byte>(data) });
                }
            }
            catch (Exception)
            {
            }
            // Only the connection still in use reports its end.
            if (client == tcp)
                Drop();
        }

        private void Drop()
        {
            lock (sendLock)
            {
                if (!IsConnected)
                    return;
                IsConnected = false;
                client?.Close();
            }
            Events.HandleDisconnected(this, new ConnectionEventArgs { IpPort = IpPort });
        }

        /// <summary>
        /// While disconnected the data is dropped; a connection that fails while sending is
        /// dropped and reported through Disconnected.
        /// </summary>
        public void Send(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            try
            {
                lock (sendLock)
                {
                    // A send while disconnected returns here silently, where SuperSimpleTcp throws
                    // an IOException. An empty string is written as zero bytes and still raises
                    // DataSent, where the library rejects it with an ArgumentNullException.
                    if (!IsConnected)
                        return;
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                }
            }
            catch (IOException)
            {
                Drop();
                return;
            }
            Events.HandleDataSent(this, new DataSentEventArgs { IpPort = IpPort, BytesSent = bytes.Length });
        }

        public void Disconnect()
        {
            Drop();
        }

        public void Dispose()
        {
            Drop();
            client = null;
        }
    }
}
