/*
 * Keeps a TCP link to ACLog and fills its entry fields with satellite contact data. A background
 * thread tries to reconnect every second, and each new connection asks ACLog for update state.
 * Incoming grid and call events set the public grid, location and callsign fields, then recompute
 * look angles from that location to the satellite saved by the latest sendData call. sendData
 * writes satellite name, uplink and downlink frequency and band, mode, report defaults and both
 * stations' antenna angles as command lines. clearData blanks the same fields.
 */
using System;
using SuperSimpleTcp;
using System.Text;
using System.Threading;
using System.Drawing;
using static SatTrack.RadioInterface.radioInterface;
using SGPdotNET.CoordinateSystem;
using SGPdotNET.Util;
using SGPdotNET.Observation;


namespace SatTrack
{
    public class ACLog
    {
        /// <summary>
        /// Created in the constructor, reconnected by thHandler and disposed by close.
        /// </summary>
        private SimpleTcpClient clientACLog;
        /// <summary>
        /// Written when either side uses a data mode; also a case label in the report-default
        /// switch, so it must stay const.
        /// </summary>
        private const string PACKET_MODE = "PKT";
        /// <summary>
        /// Field suffixes for the extra ACLog fields: setFieldACLog prefixes TXTENTRY, so DX_ANT_AZ
        /// addresses the control TXTENTRYOTHER3.
        /// </summary>
        private string DX_ANT_AZ = "OTHER3";
        private string DX_ANT_EL = "OTHER4";

        private string ANT_AZ = "OTHER5";
        private string ANT_EL = "OTHER6";

        private string FREQ_RX = "OTHER7";
        private string BAND_RX = "OTHER8";

        /// <summary>
        /// Mode last written to MODE; report defaults are resent only when this changes, and
        /// clearData empties it so the next sendData writes them again.
        /// </summary>
        private string lastMode = string.Empty;

        /// <summary>
        /// X holds longitude and Y latitude, the order recalcDXAntenna reads them in.
        /// </summary>
        public PointF gridLatLon = new PointF();
        public string callsign = "";
        public string grid = "";
        public double distance;

        /// <summary>
        /// Satellite saved by the latest sendData; while null, the DX angles stay 0.
        /// </summary>
        SatInfo satTracking = null;

        public ACLog()
        {
            // Address and port are read from application settings once, here.
            clientACLog = new SimpleTcpClient(SatTrack.Properties.Settings.Default.ACLogIPAddress, SatTrack.Properties.Settings.Default.PortACLog);
            clientACLog.Events.Connected += clientACLog_Connected;
            clientACLog.Events.Disconnected += clientACLog_Disconnected;
            clientACLog.Events.DataReceived += clientACLog_DataReceived;
            clientACLog.Events.DataSent += clientACLog_DataSent;
            clientACLog.Keepalive.EnableTcpKeepAlives = true;
            clientACLog.Settings.MutuallyAuthenticate = false;
            clientACLog.Settings.AcceptInvalidCertificates = false;
            // A short connect timeout keeps each pass of the reconnect loop brief.
            clientACLog.Settings.ConnectTimeoutMs = 500;


            // Background thread, so it does not keep the process running by itself.
            if (threadHandler == null || threadHandler.IsAlive == false)
            {
                tsHandler = thHandler;
                threadHandler = new Thread(tsHandler);
                threadHandler.Priority = ThreadPriority.AboveNormal;
                threadHandler.IsBackground = true;
                threadHandler.Start();
            }
        }

        Thread threadHandler;
        ThreadStart tsHandler;

        /// <summary>
        /// Once a second, calls Connect if the client is not connected; a failed attempt's
        /// exception is swallowed and the next pass tries again. The loop has no exit of its own
        /// and runs until close stops it.
        /// </summary>
        private void thHandler()
        {
            Console.WriteLine("Starting thHandler() thread");

            while (true)
            {
                try
                {
                    // With a null client the comparison is false, so no connect is attempted.
                    if (clientACLog?.IsConnected == false)
                    {
                        clientACLog?.Connect();
                    }
                }
                catch (Exception )
                {
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The reconnect loop is stopped before disconnecting so it cannot reconnect a client that
        /// is being disposed.
        /// </summary>
        public void close()
        {
            if(threadHandler != null && threadHandler.IsAlive == true)
            {
                threadHandler.Abort();
            }

            Console.WriteLine("Stopping thHandler() thread");

            clientACLog.Disconnect();
            clientACLog.Dispose();
        }

        private void timerACLog_Tick(object sender, EventArgs e)
        {
            _ = clientACLog.IsConnected;
        }


        /// <summary>
        /// Blanks the same fields as clearData but leaves lastMode as it is.
        /// </summary>
        private void clearAll()
        {
            setFieldACLog("PROPMODE", "");
            setFieldACLog("SATNAME", "");
            setFieldACLog("FREQUENCY", "");
            setFieldACLog("BAND", "");
            setFieldACLog("MODE", "");
            setFieldACLog(FREQ_RX, "");
            setFieldACLog(BAND_RX, "");
            setFieldACLog(DX_ANT_AZ, "");
            setFieldACLog(DX_ANT_EL, "");
            setFieldACLog(ANT_AZ, "");
            setFieldACLog(ANT_EL, "");
        }


        private void clientACLog_Connected(object sender, ConnectionEventArgs e)
        {
            // Sent on every connect, including reconnects made by thHandler.
            clientACLog.Send("<CMD><SETUPDATESTATE><VALUE>TRUE</VALUE></CMD>\r\n");
            Logger("Connected to ACLog");
        }

        private void clientACLog_Disconnected(object sender, ConnectionEventArgs e)
        {
            Logger("Disconnected from ACLog");
        }

        /// <summary>
        /// Empty or null values give an empty string, so the field is left out entirely; ("call",
        /// "K1A") gives "&lt;CALL&gt;K1A&lt;/CALL&gt;".
        /// </summary>
        static string CreateFieldForXMLRecord(string fieldtag, string value)
        {
            if ((value != null) && (value.Length > 0))
            {
                string startofield = "<" + fieldtag.ToUpper() + ">";
                string endoffield = "</" + fieldtag.ToUpper() + ">";
                return (startofield + value + endoffield);
            }
            return "";
        }
        /// <summary>
        /// For "&lt;CMD&gt;&lt;UPDATE&gt;…", "&lt;CMD&gt;" is found at 0, and the first "&gt;"
        /// searched from index 6 is at 12. Adding 6 skips "&lt;CMD&gt;&lt;", so Substring(6, 6)
        /// returns "UPDATE". Records of five characters or fewer return "".
        /// </summary>
        static string GetCurrentInstruction(string currentRecord)
        {
            if (currentRecord.Length > 5)
            {
                int currentPos = currentRecord.ToUpper().IndexOf("<CMD>");           // Search from start of the data and look for the first <CMD> - should be at the start

                int endOfInstructionPos = currentRecord.ToUpper().IndexOf(">", 6);  // search for the end tag of this instruction
                if ((currentPos > -1) && (endOfInstructionPos > -1))
                {
                    currentPos += 6;
                    return currentRecord.Substring(currentPos, endOfInstructionPos - currentPos);
                }
                else
                    return ("");      // No instruction - Returns an EMPTY string
            }
            else
                return (""); // Returns AN EMPTY string
        }
        /// <summary>
        /// Tag search is case-insensitive because only the copy being searched is upper-cased, so
        /// the value keeps its own case: "&lt;CMD&gt;&lt;CALL&gt;k1a&lt;/CALL&gt;&lt;/CMD&gt;" with
        /// "call" returns "k1a". The first start tag and first end tag are used. If either is
        /// missing, the result is "".
        /// </summary>
        static string ParseFieldInXMLRecord(string record, string fieldtag)
        {
            string startofield = "<" + fieldtag.ToUpper() + ">";                                            // Build the xml field tag
            string endoffield = "</" + fieldtag.ToUpper() + ">";

            int startofvalue = record.ToUpper().IndexOf(startofield);                                      // Find the field
            if (startofvalue > -1) startofvalue += startofield.Length;                                     // look for the value after the tag

            int endoffvalue = record.ToUpper().IndexOf(endoffield);                                        // Look for the end of value

            if ((startofvalue > -1) && (endoffvalue > -1))
            {
                return (record.Substring(startofvalue, endoffvalue - startofvalue));
            }
            return ("");
        }

        /// <summary>
        /// DX look angles in degrees, reset to 0 at each recalculation.
        /// </summary>
        double dxAntAz = 0;
        double dxAntEl = 0;

   
        /// <summary>
        /// Observes the tracked satellite from lonLat at height 0, reading Y as latitude and X as
        /// longitude, and stores azimuth and elevation in degrees.
        /// </summary>
        private void recalcDXAntenna(PointF lonLat)
        {
            dxAntAz = 0;
            dxAntEl = 0;
            
            if (satTracking != null)
            {

                GroundStation myLocation = new GroundStation(
                    new GeodeticCoordinate(Angle.FromDegrees(lonLat.Y), Angle.FromDegrees(lonLat.X), 0));

                // Taken at the current UTC instant, so the angles date from the last received grid
                // or call event.
                var lookAngles = myLocation.Observe(satTracking.satellite, DateTime.UtcNow);
                dxAntAz = lookAngles.Azimuth.Degrees;
                dxAntEl = lookAngles.Elevation.Degrees;
            }

        }

        private void clientACLog_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // receive data from ACLog and set the internal vars

            if (e.Data.Count == 0) 
                return;

            // Each received chunk is decoded and examined on its own.
            string ACLogRecordData = Encoding.UTF8.GetString(e.Data.Array, 0, e.Data.Count);

            if (ACLogRecordData.Contains("TXTENTRYGRID"))
            {
                // A record containing TXTENTRYGRID carries the locator in its VALUE field.
                grid = ParseFieldInXMLRecord(ACLogRecordData, "VALUE");
                Logger(ParseFieldInXMLRecord(ACLogRecordData, "VALUE"));
                double lat = 0;
                double lon = 0;
                Misc.gridSquareToLatLon(ParseFieldInXMLRecord(ACLogRecordData, "VALUE"), ref lat, ref lon);
                Logger("---- GRID Lat=" + lat.ToString("F4") + " Lon=" + lon.ToString("F4") + " [" + ACLogRecordData+"]");

                // lat and lon start at 0, so a result with either coordinate exactly 0 keeps the
                // previous gridLatLon. The recalculation below then uses the last accepted
                // location.
                if ((lat != 0) && (lon != 0))
                {
                    gridLatLon = new PointF((float)lon, (float)lat);
                }
                recalcDXAntenna(gridLatLon);
            }
            else if (ACLogRecordData.Contains("CALLTABEVENT"))
            {
                // The callsign comes from the CALL field. Angles are recomputed for the current
                // instant, with the location unchanged.
                callsign = ParseFieldInXMLRecord(ACLogRecordData, "CALL");
                Logger("---- CALLSIGN=" + callsign + " [" + ACLogRecordData + "]");
                recalcDXAntenna(gridLatLon);
            }
        }

        private void clientACLog_DataSent(object sender, DataSentEventArgs e)
        {
        }

        private void Logger(string msg)
        {
            Console.WriteLine(msg);
        }
 

        /// <summary>
        /// Sends only while connected; otherwise the update is dropped, not queued. ("BAND", "2")
        /// sends
        /// &lt;CMD&gt;&lt;UPDATE&gt;&lt;CONTROL&gt;TXTENTRYBAND&lt;/CONTROL&gt;&lt;VALUE&gt;2&lt;/VALUE&gt;&lt;/CMD&gt;
        /// followed by CR LF.
        /// </summary>
        private void setFieldACLog(string field, string value)
        {
            if (clientACLog.IsConnected == true)
            {
                clientACLog.Send("<CMD><UPDATE><CONTROL>TXTENTRY" + field + "</CONTROL><VALUE>" + value + "</VALUE></CMD>\r\n");
            }
        }

        public void clearData()
        {
            // Blanks every field sendData writes except RSTS and RSTR.
            setFieldACLog("PROPMODE", "");
            setFieldACLog("SATNAME", "");
            setFieldACLog("FREQUENCY", "");
            setFieldACLog("BAND", "");
            setFieldACLog("MODE", "");
            // Emptied so the next sendData treats its mode as new and resends report defaults.
            lastMode = string.Empty;
            setFieldACLog(FREQ_RX, "");
            setFieldACLog(BAND_RX, "");
            setFieldACLog(DX_ANT_AZ, "");
            setFieldACLog(DX_ANT_EL, "");
            setFieldACLog(ANT_AZ, "");
            setFieldACLog(ANT_EL, "");
        }


        public void sendData(string satName, long frequencyDownlink, long frequencyUplink, radioMode modeDownlink, radioMode modeUplink, double azimuth, double elevation, SatInfo satTracking, bool setMinimal = false)
        {
            // Saved before anything else so that later grid or call events compute DX angles
            // against this satellite.
            this.satTracking = satTracking;
            setFieldACLog("PROPMODE", "SAT");

            // Each name is compared as given, so only these exact spellings are mapped.
            if (satName == "ISS") satName = "ARISS"; // ACLOG database defines this as ARISS

            // change from Tevel-n to TEVELn for the ACLOG database
            if (satName == "Tevel-1") satName = "TEVEL1";
            if (satName == "Tevel-2") satName = "TEVEL2";
            if (satName == "Tevel-3") satName = "TEVEL3";
            if (satName == "Tevel-4") satName = "TEVEL4";
            if (satName == "Tevel-5") satName = "TEVEL5";
            if (satName == "Tevel-6") satName = "TEVEL6";
            if (satName == "Tevel-7") satName = "TEVEL7";
            if (satName == "Tevel-8") satName = "TEVEL8";
            if (satName == "Tevel-9") satName = "TEVEL9";
            if (satName == "HADES-D") satName = "SO-121"; // ACLOG database defines this as SO-121
            if (satName == "GREENCUBE") satName = "IO-117"; // ACLOG database defines this as IO-117

            // write satellite name
            setFieldACLog("SATNAME", satName);

            // write Uplink frequency
            double frequencyUplinkMhz = frequencyUplink; frequencyUplinkMhz = frequencyUplinkMhz / 1000000;
            // Frequencies arrive in Hz; 145900000 becomes 145.9 MHz, written as "145.900000".
            double frequencyDownlinkMhz = frequencyDownlink; frequencyDownlinkMhz = frequencyDownlinkMhz / 1000000;
            // A zero uplink also blanks the receive fields further down.
            if (frequencyUplinkMhz == 0) // in case there is no uplink frequency, clear the field
            {
                setFieldACLog("FREQUENCY", "");
                setFieldACLog("BAND", "");
                setFieldACLog("MODE", "");
            }
            else
            {
                // Replace keeps a dot separator under cultures that format with a decimal comma.
                setFieldACLog("FREQUENCY", frequencyUplinkMhz.ToString("F6").Replace(',', '.'));
                // Only these four ranges set BAND; 435.5 MHz gives "70", and a frequency outside
                // all of them leaves BAND untouched.
                if ((frequencyUplinkMhz >= 28) && (frequencyUplinkMhz <= 30)) setFieldACLog("BAND", "10");
                else if ((frequencyUplinkMhz >= 144) && (frequencyUplinkMhz <= 146)) setFieldACLog("BAND", "2");
                else if ((frequencyUplinkMhz >= 430) && (frequencyUplinkMhz <= 440)) setFieldACLog("BAND", "70");
                else if ((frequencyUplinkMhz >= 1290) && (frequencyUplinkMhz <= 1300)) setFieldACLog("BAND", "23");

                // USB, LSB and Auto give SSB; FM, CW and DV give FM, CW and DSTAR; other uplink
                // modes leave the string empty.
                string modeString = "";
                // LSB and Auto are logged as SSB.
                if (frequencyUplinkMhz > 0 && (modeUplink == radioMode.USB || modeUplink == radioMode.LSB || modeUplink == radioMode.Auto))
                {
                    modeString = "SSB"; // this will then be changed to PKT if need be
                }
                else
                {
                    if (modeUplink == radioMode.FM) modeString = "FM";
                    else if (modeUplink == radioMode.CW) modeString = "CW";
                    else if (modeUplink == radioMode.DV) modeString = "DSTAR";
                }
                // Checked after the uplink choice so that a data mode on either side wins: uplink
                // USB with downlink USBD logs PKT.
                if (modeUplink == radioMode.USBD || modeUplink == radioMode.LSBD) modeString = PACKET_MODE;
                if (modeDownlink == radioMode.USBD || modeDownlink == radioMode.LSBD) modeString = PACKET_MODE;
                if (modeDownlink == radioMode.FMD || modeUplink == radioMode.FMD) modeString = PACKET_MODE;
                // setMinimal skips MODE and report defaults; frequencies, bands and angles are
                // still sent.
                if (setMinimal == false)
                {
                    setFieldACLog("MODE", modeString);

                    // if mode is different than the last one, we want to reset RSTS and RSTR to defaults
                    if(lastMode != modeString)
                    {
                        // CW and PKT get three-digit reports and the voice modes two. An empty
                        // mode matches no case but is still stored in lastMode.
                        switch(modeString)
                        {
                            case "SSB":
                                setFieldACLog("RSTS", "59");
                                setFieldACLog("RSTR", "59");
                                break;
                            case "CW":
                                setFieldACLog("RSTS", "599");
                                setFieldACLog("RSTR", "599");
                                break;
                            case "FM":
                                setFieldACLog("RSTS", "59");
                                setFieldACLog("RSTR", "59");
                                break;
                            case PACKET_MODE:
                                setFieldACLog("RSTS", "599");
                                setFieldACLog("RSTR", "599");
                                break;
                            case "DSTAR":
                                setFieldACLog("RSTS", "59");
                                setFieldACLog("RSTR", "59");
                                break;
                        }
                        lastMode = modeString;
                    }
                  }
            }



            // Azimuth and Elevation
            string azString;
            // Own antenna angles use one decimal and a dot separator.
            azString = azimuth.ToString("F1");
            azString = azString.Replace(',', '.');
            setFieldACLog(ANT_AZ, azString);

            string elString;
            elString = elevation.ToString("F1");
            elString = elString.Replace(',', '.');
            setFieldACLog(ANT_EL, elString);

            // Antenna Az,El for the dx location
            string dxAntennaAzString = dxAntAz.ToString("F1");
            // These are the DX angles from the last grid or call event, not recomputed here.
            dxAntennaAzString = dxAntennaAzString.Replace(',', '.');
            setFieldACLog(DX_ANT_AZ, dxAntennaAzString);

            string dxAntennaElString = dxAntEl.ToString("F1");
            dxAntennaElString = dxAntennaElString.Replace(',', '.');
            setFieldACLog(DX_ANT_EL, dxAntennaElString);


            // The receive fields are blanked when the uplink is zero.
            if (frequencyUplinkMhz == 0)    // in case there is no uplink frequency, clear the field
            {
                setFieldACLog(BAND_RX, "");
                setFieldACLog(FREQ_RX, "");
            }
            else
            {
                // 435800000 Hz gives "435.800000" and "70CM"; receive band labels carry a unit
                // suffix, unlike BAND.
                string downlinkFrequencyMhz = frequencyDownlinkMhz.ToString("F6");
                downlinkFrequencyMhz = downlinkFrequencyMhz.Replace(',', '.');
                setFieldACLog(FREQ_RX, downlinkFrequencyMhz);
                if ((frequencyDownlinkMhz >= 28) && (frequencyDownlinkMhz <= 30)) setFieldACLog(BAND_RX, "10M");
                else if ((frequencyDownlinkMhz >= 144) && (frequencyDownlinkMhz <= 146)) setFieldACLog(BAND_RX, "2M");
                else if ((frequencyDownlinkMhz >= 430) && (frequencyDownlinkMhz <= 440)) setFieldACLog(BAND_RX, "70CM");
                else if ((frequencyDownlinkMhz >= 1290) && (frequencyDownlinkMhz <= 1300)) setFieldACLog(BAND_RX, "23CM");
            }

        }
    }
}
