/*
 * Controls a rotor through a TCP connection that carries JSON-like text. initCommunication only
 * builds the SimpleTcpClient and starts thPoll. That thread connects and reconnects when needed,
 * sends a poll every 250 ms and sets AzRotorStopped and ElRotorStopped from successive readings.
 * clientURC_DataReceived splits replies into fields and updates currentAz, currentEl and the time
 * of the last reading, which isRotorActive checks. The Connected and Disconnected events set
 * isOpen, and sendPosition sends GOTO commands without clamping.
 */
using System;
using System.Globalization;
using System.IO;
using SatTrack.Properties;
using SatTrack.RadioInterface;
using System.Text;
using System.Threading;
using SuperSimpleTcp;

namespace SatTrack.RotorInterface
{
    internal class RotorURCSocket : rotorInterface
    {
        private SimpleTcpClient clientURC;
        private bool isOpen;
        private Thread threadHandler;
        private ThreadStart tsHandler;
        private DateTime timeStamplastMessage;
        private double lastAz;
        private double lastEl;

        public override bool isRotorActive()
        {
            // True while a value was decoded less than 3 seconds ago; before any reading, the
            // default DateTime makes it false.
            return (timeStamplastMessage > DateTime.Now - TimeSpan.FromSeconds(3));
        }

        public override bool isConnectionOpen()
        {
            return isOpen;
        }

        public override bool sendData(string data)
        {
            if (!isConnectionOpen())
            {
                return false;
            }

            try
            {
                // Every message gets its carriage return here, so callers pass the bare text.
                clientURC.Send(data + "\r");
            }
            catch (Exception exc)
            {
                return false;
            }

            return true;
        }

        public override bool sendPosition(double azimuth, double elevation)
        {
            if (Math.Abs(lastSetAzimuth - azimuth) <= Settings.Default.AzHysteresis &&
                Math.Abs(lastSetElevation - elevation) <= Settings.Default.ElHysteresis)
            {
                return true;
            }

            // The raw target is recorded and sent with no limit check.
            base.sendPosition(azimuth, elevation);

            // Example: azimuth 12.3456 and elevation 3 give {"GOTO":[12.35,3.00]}, with two
            // decimals and a decimal point under any culture.
            var data = "{\"GOTO\":[" + azimuth.ToString("F2", new CultureInfo("en-US")) + "," + elevation.ToString("F2", new CultureInfo("en-US")) + "]}";

            return sendData(data);
        }

        public override bool sendPosition(
            double azimuth,
            double elevation,
            string satName,
            long frequencyDownlink,
            long frequencyUplink,
            RadioInterface.radioInterface.radioMode modeDownlink,
            RadioInterface.radioInterface.radioMode modeUplink)
        {
            if (Math.Abs(lastSetAzimuth - azimuth) <= Settings.Default.AzHysteresis &&
                Math.Abs(lastSetElevation - elevation) <= Settings.Default.ElHysteresis)
            {
                return true;
            }

            base.sendPosition(azimuth, elevation, satName, frequencyDownlink, frequencyUplink, modeDownlink, modeUplink);

            var data = "{\"GOTO\":[" + azimuth.ToString("F2", new CultureInfo("en-US")) + "," + elevation.ToString("F2", new CultureInfo("en-US")) + "]}";

            return sendData(data);
        }

        private void Logger(string msg)
        {
            Console.WriteLine(msg);
        }

        private void clientURC_Connected(object sender, ConnectionEventArgs e)
        {
            isOpen = true;
            Logger("Connected to URC Socket");
        }

        private void clientURC_Disconnected(object sender, ConnectionEventArgs e)
        {
            // While the flag is false, sendData returns false and initCommunication may run again;
            // once thPoll reconnects, Connected sets it back.
            isOpen = false;
            Logger("Disconnected from URC socket");
        }

        private void clientURC_DataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data.Count == 0)
            {
                return;
            }

            // Example: {"AZ":123.4,"EL":5.6}\r\n loses its line breaks and braces, then splits on
            // commas into "AZ":123.4 and "EL":5.6. In each part, the number after the first colon
            // is parsed.
            var data = Encoding.UTF8.GetString(e.Data.Array, 0, e.Data.Count).Replace("\r", "").Replace("\n", "")
                .Replace("{", "").Replace("}", "");

            var parts = data.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var s in parts)
            {
                // Each part is parsed on its own. A part that fails is skipped silently while the
                // others still apply, and only a successful parse refreshes timeStamplastMessage.
                try
                {
                    if (s.Contains("\"AZ\":"))
                    {
                        currentAz = double.Parse(
                            s.Substring(s.IndexOf(":") + 1),
                            new CultureInfo("en-US").NumberFormat);

                        timeStamplastMessage = DateTime.Now;
                    }
                    else if (s.Contains("\"EL\":"))
                    {
                        currentEl = double.Parse(
                            s.Substring(s.IndexOf(":") + 1),
                            new CultureInfo("en-US").NumberFormat);

                        timeStamplastMessage = DateTime.Now;
                    }
                }
                catch
                {
                }
            }
        }

        private void clientURC_DataSent(object sender, DataSentEventArgs e)
        {
        }

        public override bool initCommunication(string ip, int sendPort, int receivePort)
        {
            try
            {
                if (isConnectionOpen())
                {
                    Console.WriteLine("Allready open");
                    return false;
                }

                // Creating the client does not connect; thPoll does. A client left from a dropped
                // connection is released first.
                clientURC?.Dispose();
                clientURC = new SimpleTcpClient(ip, sendPort);
                clientURC.Events.Connected += clientURC_Connected;
                clientURC.Events.Disconnected += clientURC_Disconnected;
                clientURC.Events.DataReceived += clientURC_DataReceived;
                clientURC.Events.DataSent += clientURC_DataSent;
                clientURC.Keepalive.EnableTcpKeepAlives = true;
                clientURC.Settings.MutuallyAuthenticate = false;
                clientURC.Settings.AcceptInvalidCertificates = false;
                // This timeout bounds each Connect attempt that thPoll makes.
                clientURC.Settings.ConnectTimeoutMs = 500;
                Console.WriteLine("URC socket port open");
                // isOpen is set before any connection exists, so polls and commands are attempted
                // and return false until Connect succeeds.
                isOpen = true;

                if (threadHandler == null || !threadHandler.IsAlive)
                {
                    tsHandler = thPoll;
                    threadHandler = new Thread(tsHandler);
                    threadHandler.Priority = ThreadPriority.AboveNormal;
                    threadHandler.IsBackground = true;
                    threadHandler.Start();
                }

                return true;
            }
            catch (IOException exc)
            {
                Console.WriteLine("Could not open port! Exception=" + exc.Message);
            }

            return false;
        }

        private void thPoll()
        {
            Console.WriteLine("Starting thPoll() thread");
            while (true)
            {
                try
                {
                    // When the client exists but is not connected, the expression is true and
                    // Connect is tried. A null client gives null, which ?? turns into false. A
                    // failed attempt is ignored and retried on the next pass, 250 ms later.
                    if (!clientURC?.IsConnected ?? false)
                    {
                        clientURC?.Connect();
                    }
                }
                catch (Exception exc)
                {
                }

                try
                {
                    if(isOpen)
                    {
                       sendData("{\"POLL\"}");
                    }
                   
                    // An axis counts as stopped only when its reading is unchanged since the
                    // previous pass and within 0.2 degrees of the last target. Readings of 100.0
                    // then 100.0 with target 100.1 mean stopped; with target 101 they mean moving.
                    if(lastAz!=currentAz || Math.Abs(currentAz-lastSetAzimuth) > 0.2)
                    {
                        AzRotorStopped = false;
                    }
                    else
                    {
                        AzRotorStopped = true;
                    }
                    lastAz = currentAz;

                    if (lastEl != currentEl|| Math.Abs(currentEl - lastSetElevation) > 0.2)
                    {
                        ElRotorStopped = false;
                    }
                    else
                    {
                        ElRotorStopped = true;
                    }
                    lastEl = currentEl;
                }
                catch (Exception exc)
                {
                }

                Thread.Sleep(250);
            }
        }

        public override void Close()
        {
            if (threadHandler != null && threadHandler.IsAlive)
            {
                threadHandler.Abort();
                Console.WriteLine("Stopping thPoll() thread");
            }

            if (clientURC != null)
            {
                clientURC.Disconnect();
                isOpen = false;
                clientURC.Dispose();
                Console.WriteLine("Closing port");
            }
        }
    }
}
