/*
 * Checks SatelliteStatus.getInfo against a local HttpListener that returns one canned JSON report.
 * The test sees both the query string getInfo sends and how the reply is mapped into infoStatus
 * fields.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SatTrack.Tests
{
    public class SatelliteStatusTests
    {
        [Fact]
        public void GetInfoAsksForTheSatelliteAndReadsReportedTimeDayFirst()
        {
            // Port 0 makes the system choose a free port, which is read and then released so that
            // HttpListener can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            string query = null;
            // Only one request is served. The continuation records the decoded query, writes the
            // JSON body and closes the response.
            Task serve = server.GetContextAsync().ContinueWith(t =>
            {
                query = Uri.UnescapeDataString(t.Result.Request.Url.Query);
                byte[] body = Encoding.UTF8.GetBytes("[{\"name\":\"DEMOSAT-1\",\"reported_time\":\"04-12-2026 13:45:10\"," +
                    "\"callsign\":\"OZ1ABC\",\"report\":\"Heard\",\"grid_square\":\"JO65\"}]");
                t.Result.Response.OutputStream.Write(body, 0, body.Length);
                t.Result.Response.Close();
            });
            // The status URL setting is pointed at the local server's path.
            TestSupport.Settings("AmsatStatusURL", "http://127.0.0.1:" + port + "/status/api/v1/sat_info.php");

            var reports = new SatelliteStatus().getInfo("DEMOSAT-1");
            // Waiting on serve makes sure query has been written before it is checked.
            serve.Wait();
            server.Stop();

            // The expected query has a space after the name, ahead of the hours parameter, and
            // asks for 24 hours.
            Assert.Equal("?name=DEMOSAT-1 &hours=24", query);
            infoStatus report = Assert.Single(reports);
            // reported_time is read day first, so its first field becomes the day and its second
            // the month.
            Assert.Equal(new DateTime(2026, 12, 4, 13, 45, 10), report.time);
            Assert.Equal("OZ1ABC", report.callsign);
            Assert.Equal("Heard", report.report);
            Assert.Equal("JO65", report.grid);
        }
    }
}
