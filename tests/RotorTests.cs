/*
 * Tests the rotor drivers over a pseudo-terminal, UDP and TCP, with each test playing the
 * controller. It reads the command a driver sends and checks clamping, wrapping and the skipping
 * of small moves. Then it sends a position reply and reads it back through getCurrentPosition.
 * Private members are reached by reflection: Field reads them, and Reply drives the serial data
 * handler by hand. Settings are reset first because the drivers read their limits from them.
 */
using SatTrack.RadioInterface;
using SatTrack.RotorInterface;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace SatTrack.Tests
{
    public class RotorTests
    {
        private const radioInterface.radioMode USB = radioInterface.radioMode.USB;

        /// <summary>
        /// Reads a private instance field by name from the driver's runtime type.
        /// </summary>
        private static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>
        /// Returns the last position the driver parsed, as {azimuth, elevation}.
        /// </summary>
        private static double[] Position(rotorInterface rotor)
        {
            double az = 0, el = 0;
            rotor.getCurrentPosition(ref az, ref el);
            return new[] { az, el };
        }

        /// <summary>
        /// Under Mono DataReceived never fires, so the handler is called with the rotor's own open
        /// port as sender once the reply has arrived.
        /// </summary>
        private static void Reply(rotorInterface rotor, Pty pty, string reply)
        {
            var port = Field<SerialPort>(rotor, "serialport");
            // Each piece between '|' arrives as an event of its own.
            foreach (string piece in reply.Split('|'))
            {
                pty.Write(piece);
                // Waits until the whole piece is readable, so the handler finds all of it.
                TestSupport.WaitUntil(() => port.BytesToRead == piece.Length);
                rotor.GetType().GetMethod("MyPort_DataReceived", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(rotor, new object[] { port, null });
            }
        }

        [Theory]
        [InlineData(typeof(RotorGS232), "AZ=123  EL=0|45")]
        [InlineData(typeof(RotorGS232B), "AZ=123  EL=0|45")]
        [InlineData(typeof(RotorGS232A), "+0123+0045\r\n")]
        public void SerialRotorClampsWrapsSkipsSmallMovesAndReadsThePositionBack(Type type, string reply)
        {
            TestSupport.Settings("MaxRotorAzimuth", 450.0);
            var rotor = (rotorInterface)Activator.CreateInstance(type);
            using (var pty = new Pty())
            {
                // An empty port name fails before any port is opened.
                Assert.False(rotor.initCommunication("", 9600));
                try
                {
                    Assert.True(rotor.initCommunication(pty.SlavePath, 9600));
                }
                catch (NotImplementedException)
                {
                    // Mono lacks ReceivedBytesThreshold, which RotorGS232A sets before Open.
                    Field<SerialPort>(rotor, "serialport").Open();
                }
                // Azimuth 400 goes out as 040, and elevation 95 is clamped to 090.
                Assert.True(rotor.sendPosition(400, 95, "DEMOSAT-1", 0, 0, USB, USB));
                // Position queries may precede the target, so "C2\r" is removed and only the end
                // is matched.
                Assert.EndsWith("W040 090\r\n", pty.ReadUntil("\n").Replace("C2\r", ""));
                // 1.5° and 1° from the last target count as a small move and are not written; the
                // next line read is the later target.
                Assert.True(rotor.sendPosition(401.5, 94));
                // Negative angles are clamped to 0.
                Assert.True(rotor.sendPosition(-10, -5));
                Assert.EndsWith("W000 000\r\n", pty.ReadUntil("\n").Replace("C2\r", ""));

                // Every form must read as 123° azimuth and 45° elevation. The split replies make
                // the driver join "EL=0" and "45" across two events.
                Reply(rotor, pty, reply);
                Assert.Equal(new[] { 123.0, 45.0 }, Position(rotor));
                rotor.Close();
            }
        }

        [Fact]
        public void PstRotatorSeedsItsTargetFromTheFirstReplyAndClampsBeforeRecording()
        {
            TestSupport.Settings();
            using (var controller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var rotor = new RotorPST();
                // A missing datagram fails the test after 5 s.
                controller.Client.ReceiveTimeout = 5000;
                Assert.True(rotor.initCommunication("127.0.0.1", ((IPEndPoint)controller.Client.LocalEndPoint).Port, 0));
                IPEndPoint from = null;
                // The driver polls both axes as soon as it starts.
                Assert.Equal("<PST>AZ?</PST><PST>EL?</PST>", Encoding.UTF8.GetString(controller.Receive(ref from)));
                // The axes arrive in separate datagrams; each count is that message's byte length.
                controller.Send(Encoding.UTF8.GetBytes("AZ:123.4\r\n"), 10, from);
                controller.Send(Encoding.UTF8.GetBytes("EL:10.5"), 7, from);
                // Elevation is awaited because it is sent last.
                TestSupport.WaitUntil(() => Position(rotor)[1] == 10.5);
                Assert.Equal(123.4, Position(rotor)[0]);

                // The target is seeded from the reported 123.4/10.5, so this small move is not
                // sent; the only target datagram is the next one.
                Assert.True(rotor.sendPosition(124.0, 11.0));
                // Clamped to 360 and 90 rather than wrapped.
                Assert.True(rotor.sendPosition(380.0, 95.0));
                string sent;
                // Polls contain "?" and are skipped.
                do sent = Encoding.UTF8.GetString(controller.Receive(ref from));
                while (sent.Contains("?"));
                Assert.Equal("<PST><AZIMUTH>360.0</AZIMUTH></PST><PST><ELEVATION>90.0</ELEVATION></PST> ", sent);
                double az = 0, el = 0;
                // The recorded target holds the clamped values.
                rotor.getSetPosition(ref az, ref el);
                Assert.Equal(new[] { 360.0, 90.0 }, new[] { az, el });
                rotor.Close();
            }
        }

        [Theory]
        [InlineData(typeof(RotorURC))]
        [InlineData(typeof(RotorURCUDP))]
        public void UrcOverUdpSendsTheTargetAndReadsThePollReply(Type type)
        {
            TestSupport.Settings();
            using (var controller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var rotor = (rotorInterface)Activator.CreateInstance(type);
                controller.Client.ReceiveTimeout = 5000;
                int port = ((IPEndPoint)controller.Client.LocalEndPoint).Port;
                // Another program holds the receive port (Mono's own sockets would share it).
                using (var busy = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
                {
                    // Bound exclusively to a free port, which the driver is then asked to receive
                    // on.
                    busy.Bind(new IPEndPoint(IPAddress.Any, 0));
                    // Starting on a port that is taken must fail.
                    Assert.False(((rotorInterface)Activator.CreateInstance(type)).initCommunication("127.0.0.1", port, ((IPEndPoint)busy.LocalEndPoint).Port));
                }
                // 0 lets the driver pick its own receive port.
                Assert.True(rotor.initCommunication("127.0.0.1", port, 0));
                // Both overloads send a decimal point under a culture with a decimal comma.
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // The second target is within the hysteresis and is not sent.
                bool allSent = rotor.sendPosition(331.25, 12.5, "DEMOSAT-1", 435800000, 145900000, USB, radioInterface.radioMode.LSB) &
                    rotor.sendPosition(332.0, 13.0) & rotor.sendPosition(20.0, 5.0);
                Thread.CurrentThread.CurrentCulture = culture;
                Assert.True(allSent);
                IPEndPoint from = null;
                string sent;
                do sent = Encoding.UTF8.GetString(controller.Receive(ref from));
                while (sent == "POLL");
                // 331.25 shows as 331.3 with a point. UP takes the fifth argument with LSB, and DN
                // takes the fourth with USB.
                Assert.Equal("SN DEMOSAT-1 AZ331.3 EL12.5 UP145900000 UMLSB DN435800000 DMUSB MA4711 RR-0,123456\r\n", sent);
                do sent = Encoding.UTF8.GetString(controller.Receive(ref from));
                while (sent == "POLL");
                // The short overload sends no name and zeros for frequencies and modes.
                Assert.Equal("SN AZ20.0 EL5.0 UP0 UM0 DN0 DM0 MA4711 RR-0,123456\r\n", sent);

                // A poll reply carrying both axes.
                controller.Send(Encoding.UTF8.GetBytes("AZ=86.0,EL=9.5"), 14, from);
                // Elevation is parsed last in the reply.
                TestSupport.WaitUntil(() => Position(rotor)[1] == 9.5);
                Assert.Equal(86.0, Position(rotor)[0]);
                rotor.Close();
            }
        }

        [Fact]
        public void UrcSocketConnectsSendsGotoAndReportsStoppedAxes()
        {
            TestSupport.Settings();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var rotor = new RotorURCSocket();
            Assert.True(rotor.initCommunication("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 0));
            using (TcpClient controller = listener.AcceptTcpClient())
            {
                NetworkStream stream = controller.GetStream();
                var received = new StringBuilder();
                var buffer = new byte[4096];
                // Appends stream reads until the text appears, then returns true so the call can
                // sit inside Assert.True.
                Func<string, bool> receivedText = text =>
                {
                    while (!received.ToString().Contains(text))
                        received.Append(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    return true;
                };
                controller.ReceiveTimeout = 5000;
                // The driver polls as soon as it connects.
                Assert.True(receivedText("{\"POLL\"}\r"));
                Assert.True(rotor.sendPosition(120.0, 10.0));
                // GOTO angles are written with two decimals.
                Assert.True(receivedText("{\"GOTO\":[120.00,10.00]}\r"));

                byte[] reply = Encoding.UTF8.GetBytes("{\"AZ\":120.1,\"EL\":10.0}\r\n");
                stream.Write(reply, 0, reply.Length);
                // 120.1 is within tolerance of the 120 target, so both axes count as stopped.
                TestSupport.WaitUntil(() => rotor.AzRotorStopped && rotor.ElRotorStopped);
                Assert.Equal(new[] { 120.1, 10.0 }, Position(rotor));
                Assert.True(rotor.isRotorActive());

                reply = Encoding.UTF8.GetBytes("{\"AZ\":125.0,\"EL\":10.0}\r\n");
                stream.Write(reply, 0, reply.Length);
                // Azimuth now reads 5° away from the 120 target, while elevation still matches.
                TestSupport.WaitUntil(() => Position(rotor)[0] == 125.0);
                // A steady reading 5 degrees from the target is not stopped.
                System.Threading.Thread.Sleep(600);
                Assert.False(rotor.AzRotorStopped);
                Assert.True(rotor.ElRotorStopped);
            }
            rotor.Close();
            listener.Stop();
        }
    }
}
