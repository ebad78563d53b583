/*
 * Plays the logbook's side of ACLog's TCP link: a loopback listener takes a free port, the address
 * goes into settings, and the ACLog built next must connect and send SETUPDATESTATE before any
 * test runs. Tests either call sendData and compare the exact command text ACLog writes, or push
 * logbook commands through Send and poll ACLog's public fields. Read, Field and Value share one
 * framing of update commands. Each test reads up to the known last field of an update, so the next
 * read starts at a command boundary.
 */
using SatTrack.RadioInterface;
using SGPdotNET.CoordinateSystem;
using SGPdotNET.Observation;
using SGPdotNET.Util;
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SatTrack.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own listener, connection
    /// and ACLog.
    /// </summary>
    public class ACLogTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back below and written to the
        /// settings.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// The logbook end of the connection ACLog opened. Tests read ACLog's commands from it and
        /// write logbook events to it.
        /// </summary>
        private readonly TcpClient program;
        private readonly ACLog aclog;
        /// <summary>
        /// Text of the latest Read, cleared at the start of each call.
        /// </summary>
        private string received = "";

        public ACLogTests()
        {
            listener.Start();
            // The settings must be in place before ACLog is built, because the accept below waits
            // for the connection it opens.
            TestSupport.Settings("ACLogIPAddress", "127.0.0.1", "PortACLog", ((IPEndPoint)listener.LocalEndpoint).Port);
            aclog = new ACLog();
            listener.Server.ReceiveTimeout = 5000;
            // Blocks until ACLog's connection arrives. The listener queues it, so accepting after
            // construction still works.
            program = listener.AcceptTcpClient();
            // A 5 s timeout makes a missing reply fail the test instead of hanging it.
            program.ReceiveTimeout = 5000;
            // The handshake is consumed here so that later Reads begin at the first update
            // command.
            Assert.Equal("<CMD><SETUPDATESTATE><VALUE>TRUE</VALUE></CMD>\r\n", Read("</CMD>\r\n"));
        }

        public void Dispose()
        {
            // ACLog is closed before the sockets it talks to.
            aclog.close();
            program.Close();
            listener.Stop();
        }

        /// <summary>What the program sent until the text ends with the marker.</summary>
        private string Read(string marker)
        {
            var buffer = new byte[65536];
            received = "";
            // TCP may split or merge writes, so chunks are appended until the text ends with the
            // marker. If the marker arrives followed by more text, the loop keeps reading until
            // the timeout.
            while (!received.EndsWith(marker))
                received += Encoding.UTF8.GetString(buffer, 0, program.GetStream().Read(buffer, 0, buffer.Length));
            return received;
        }

        /// <summary>
        /// Frames one update as ACLog sends it. For example, Field("BAND", "2") gives
        /// "&lt;CMD&gt;&lt;UPDATE&gt;&lt;CONTROL&gt;TXTENTRYBAND&lt;/CONTROL&gt;&lt;VALUE&gt;2&lt;/VALUE&gt;&lt;/CMD&gt;"
        /// plus CRLF.
        /// </summary>
        private static string Field(string name, string value) =>
            "<CMD><UPDATE><CONTROL>TXTENTRY" + name + "</CONTROL><VALUE>" + value + "</VALUE></CMD>\r\n";

        private static double Value(string sent, string name)
        {
            string start = "TXTENTRY" + name + "</CONTROL><VALUE>";
            // index points just past the field's opening "<VALUE>", and the number runs to the
            // next '<'.
            int index = sent.IndexOf(start) + start.Length;
            // Invariant culture, because ACLog writes dots whatever the thread culture.
            return double.Parse(sent.Substring(index, sent.IndexOf('<', index) - index), CultureInfo.InvariantCulture);
        }

        private void Send(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            program.GetStream().Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public void SendDataFillsTheSatelliteFieldsWithDotsAndResetsReportsOnlyOnAModeChange()
        {
            // A culture with a decimal comma shows that numbers are still written with dots.
            // finally restores the culture for later tests on this thread.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The second argument fills OTHER7/OTHER8 and the third fills FREQUENCY/BAND.
                // 435800000 becomes "435.800000" and "70CM"; 145990000 becomes "145.990000" with
                // BAND "2". 123.44 and 12.34 round to one decimal, and with no SatInfo the DX
                // angles are 0.0.
                aclog.sendData("ISS", 435800000, 145990000, radioInterface.radioMode.FM, radioInterface.radioMode.FM, 123.44, 12.34, null);
                // OTHER8 is the last field of these updates, so it marks the end of one sendData.
                string sent = Read(Field("OTHER8", "70CM"));
                Assert.Equal(Field("PROPMODE", "SAT") + Field("SATNAME", "ARISS") + Field("FREQUENCY", "145.990000") +
                    Field("BAND", "2") + Field("MODE", "FM") + Field("RSTS", "59") + Field("RSTR", "59") +
                    Field("OTHER5", "123.4") + Field("OTHER6", "12.3") + Field("OTHER3", "0.0") + Field("OTHER4", "0.0") +
                    Field("OTHER7", "435.800000") + Field("OTHER8", "70CM"), sent);

                // The modes are the same FM/FM as the last call, so no signal reports are sent,
                // but the name is still mapped.
                aclog.sendData("GREENCUBE", 435310000, 435310000, radioInterface.radioMode.FM, radioInterface.radioMode.FM, 1, 2, null);
                sent = Read(Field("OTHER8", "70CM"));
                Assert.Contains(Field("SATNAME", "IO-117"), sent);
                Assert.DoesNotContain("RSTS", sent);

                // A mode change resets the reports. This data mode is logged as PKT with
                // three-digit reports.
                aclog.sendData("Tevel-3", 145970000, 145970000, radioInterface.radioMode.USBD, radioInterface.radioMode.USB, 1, 2, null);
                sent = Read(Field("OTHER8", "2M"));
                Assert.Contains(Field("SATNAME", "TEVEL3") + Field("FREQUENCY", "145.970000") + Field("BAND", "2") +
                    Field("MODE", "PKT") + Field("RSTS", "599") + Field("RSTR", "599"), sent);

                // Digital voice logs as DSTAR, and the reports go back to two digits.
                aclog.sendData("DEMOSAT-1", 145850000, 435850000, radioInterface.radioMode.DV, radioInterface.radioMode.DV, 1, 2, null);
                sent = Read(Field("OTHER8", "2M"));
                Assert.Contains(Field("MODE", "DSTAR") + Field("RSTS", "59") + Field("RSTR", "59"), sent);

                // USB and LSB both log as SSB.
                aclog.sendData("DEMOSAT-1", 435800000, 145900000, radioInterface.radioMode.USB, radioInterface.radioMode.LSB, 1, 2, null);
                sent = Read(Field("OTHER8", "70CM"));
                Assert.Contains(Field("MODE", "SSB") + Field("RSTS", "59") + Field("RSTR", "59"), sent);

                // A zero third frequency blanks FREQUENCY, BAND and MODE. OTHER8 and OTHER7 come
                // last, both empty.
                aclog.sendData("DEMOSAT-1", 145900000, 0, radioInterface.radioMode.FM, radioInterface.radioMode.FM, 1, 2, null);
                // OTHER7 is the last field of this update, so it marks the end here.
                sent = Read(Field("OTHER7", ""));
                Assert.Contains(Field("FREQUENCY", "") + Field("BAND", "") + Field("MODE", ""), sent);
                Assert.EndsWith(Field("OTHER8", "") + Field("OTHER7", ""), sent);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ReconnectsAfterTheLogbookClosesTheConnection()
        {
            // Closing the logbook end drops ACLog's connection. ACLog must connect to the same
            // listener again and repeat the handshake.
            program.Close();
            using (TcpClient again = listener.AcceptTcpClient())
            {
                var buffer = new byte[256];
                again.ReceiveTimeout = 5000;
                // Only the first read is checked, so the handshake is expected to arrive in one
                // piece.
                Assert.Equal("<CMD><SETUPDATESTATE><VALUE>TRUE</VALUE></CMD>\r\n", Encoding.UTF8.GetString(buffer, 0, again.GetStream().Read(buffer, 0, buffer.Length)));
            }
        }

        [Fact]
        public void GridUpdateSetsTheDxAntennaAnglesAndAnInvalidGridKeepsTheLocation()
        {
            // This satellite's orbit is what sendData later observes from the grid's location.
            SatInfo sat = TestSupport.Satellites()[0];
            // The DX angles are computed when the grid arrives, for the satellite sendData set.
            aclog.sendData("DEMOSAT-1", 435800000, 145900000, radioInterface.radioMode.USB, radioInterface.radioMode.LSB, 1, 2, sat);
            Read(Field("OTHER8", "70CM"));
            // Pushed the way the logbook reports a grid change, over the same connection.
            Send("<CMD><UPDATE><CONTROL>TXTENTRYGRID</CONTROL><VALUE>JO65hq</VALUE></CMD>\r\n");
            // ACLog handles incoming commands on its own thread, so the test polls until the field
            // changes.
            TestSupport.WaitUntil(() => aclog.grid == "JO65hq");
            // JO65hq decodes by the Maidenhead rules to its subsquare's centre. J and O give 0°E
            // 50°N; 6 and 5 add 12° and 5°; h and q add 35' and 40'; the half-subsquare offset
            // adds 2.5' and 1.25'. That makes X longitude 12.625 and Y latitude 55.6875.
            Assert.Equal(12.625, aclog.gridLatLon.X, 3);
            Assert.Equal(55.6875, aclog.gridLatLon.Y, 3);

            // ZZ99 is not a valid locator: the text is stored, but the previous location is kept.
            Send("<CMD><UPDATE><CONTROL>TXTENTRYGRID</CONTROL><VALUE>ZZ99</VALUE></CMD>\r\n");
            TestSupport.WaitUntil(() => aclog.grid == "ZZ99");
            Assert.Equal(12.625, aclog.gridLatLon.X, 3);

            aclog.sendData("DEMOSAT-1", 435800000, 145900000, radioInterface.radioMode.USB, radioInterface.radioMode.LSB, 1, 2, sat);
            string sent = Read(Field("OTHER8", "70CM"));
            // The expected angles come from SGP.NET at the same location and nearly the same
            // moment. The 0.5° tolerance covers the time between the two observations.
            var dx = new GroundStation(new GeodeticCoordinate(Angle.FromDegrees(55.6875), Angle.FromDegrees(12.625), 0)).Observe(sat.satellite, DateTime.UtcNow);
            Assert.Equal(dx.Azimuth.Degrees, Value(sent, "OTHER3"), 0.5);
            Assert.Equal(dx.Elevation.Degrees, Value(sent, "OTHER4"), 0.5);

            // A call-tab event carries the callsign, which ACLog stores.
            Send("<CMD><CALLTABEVENT><CALL>OZ1ABC</CALL></CMD>\r\n");
            TestSupport.WaitUntil(() => aclog.callsign == "OZ1ABC");
        }
    }
}
