/*
 * Runs Program.Main end to end. One test starts it on an STA thread with a TLE file and a
 * satellite name, with rotor and logging settings pointed at local sockets. It then checks the
 * rotor datagram, the commands on the TCP link, the exit code after the planner form closes, and
 * the clearing commands sent at shutdown. The other test checks the usage text and the non-zero
 * exit code when no arguments are given.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SatTrack.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartDrivesTheRotorAndACLogForTheTrackedSatellite()
        {
            // Both sockets bind port 0, so the system picks free ports, which are then passed to
            // the program through TestSupport.Settings.
            using (var rotorSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var aclogListener = new TcpListener(IPAddress.Loopback, 0);
                aclogListener.Start();
                TestSupport.Settings("RotorType", "RotorURCUDP", "RotorIPAddress", "127.0.0.1",
                    "RotorSendPort", ((IPEndPoint)rotorSocket.Client.LocalEndPoint).Port, "RotorReceivePort", 0,
                    "ACLogIPAddress", "127.0.0.1", "PortACLog", ((IPEndPoint)aclogListener.LocalEndpoint).Port);
                int exitCode = -1;
                // Main runs on its own single-threaded-apartment thread, as Windows Forms needs,
                // which leaves the test thread free to read the sockets. exitCode is read only
                // after Join.
                var ui = new Thread(() => exitCode = Program.Main(new[] { TestSupport.TleFile, "DEMOSAT-1" }));
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();

                rotorSocket.Client.ReceiveTimeout = 15000;
                IPEndPoint from = null;
                string datagram;
                // POLL datagrams are skipped so that the first tracking command is the one
                // checked. Receive throws if nothing arrives within the 15-second timeout.
                do datagram = Encoding.UTF8.GetString(rotorSocket.Receive(ref from));
                while (datagram == "POLL");
                Assert.StartsWith("SN DEMOSAT-1 AZ", datagram);
                Assert.Contains(" EL", datagram);

                aclogListener.Server.ReceiveTimeout = 15000;
                using (TcpClient aclog = aclogListener.AcceptTcpClient())
                {
                    var received = new StringBuilder();
                    var buffer = new byte[4096];
                    aclog.ReceiveTimeout = 15000;
                    // Reads arrive in arbitrary chunks, so text is gathered until the
                    // satellite-name command appears. The very first command must be the one that
                    // turns updates on.
                    while (!received.ToString().Contains("<CONTROL>TXTENTRYSATNAME</CONTROL><VALUE>DEMOSAT-1</VALUE>"))
                        received.Append(Encoding.UTF8.GetString(buffer, 0, aclog.GetStream().Read(buffer, 0, buffer.Length)));
                    Assert.StartsWith("<CMD><SETUPDATESTATE><VALUE>TRUE</VALUE></CMD>", received.ToString());

                    // The planner is closed through BeginInvoke so that Close runs on the UI
                    // thread that owns the form.
                    TestSupport.WaitUntil(() => Application.OpenForms.Count > 0);
                    Form planner = Application.OpenForms[0];
                    planner.BeginInvoke((Action)planner.Close);
                    Assert.True(ui.Join(15000));
                    Assert.Equal(0, exitCode);

                    // When tracking ends, the satellite's fields are emptied before the link closes.
                    int count;
                    // After Main returns, the stream is read until the program closes the
                    // connection and Read returns 0.
                    while ((count = aclog.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        received.Append(Encoding.UTF8.GetString(buffer, 0, count));
                    Assert.Contains("<CONTROL>TXTENTRYSATNAME</CONTROL><VALUE></VALUE>", received.ToString());
                    Assert.EndsWith("<CONTROL>TXTENTRYOTHER6</CONTROL><VALUE></VALUE></CMD>\r\n", received.ToString());
                }
                aclogListener.Stop();
            }
        }

        [Fact]
        public void StartWithoutArgumentsPrintsUsageAndFails()
        {
            // Console output is captured and restored in finally, so later tests get the real
            // console back even if Main throws.
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.NotEqual(0, Program.Main(new string[0]));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.StartsWith("Usage:", output.ToString());
        }
    }
}
