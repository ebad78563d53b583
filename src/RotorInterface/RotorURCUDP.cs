/*
 * Talks to a rotor controller over UDP with plain text lines. initCommunication starts a
 * UdpEndpoint on the receive port and a thPoll thread that sends "POLL" to the stored address once
 * a second. Replies such as "AZ=86.0,EL=9.0" are parsed in clientUDP_DatagramReceived into
 * currentAz and currentEl. After the same hysteresis check as the other rotors, sendPosition
 * builds an "SN" line with the target; the longer overload also carries the satellite name,
 * frequencies and modes.
 */
using System;
using System.Globalization;
using System.IO;
using SatTrack.Properties;
using SatTrack.RadioInterface;
using System.Text;
using System.Threading;
using SimpleUdp;

namespace SatTrack.RotorInterface
{
    internal class RotorURCUDP : rotorInterface
    {
        public UdpEndpoint clientUDP;
        /// <summary>
        /// Set only once the endpoint has started and cleared in Close; sendData checks it before
        /// sending.
        /// </summary>
        private bool isOpen;
        private int ipSendPort;
        private string ipAddress;
        private Thread threadHandler;
        private ThreadStart tsHandler;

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
                // Send errors are swallowed and reported only as false.
                clientUDP.Send(ipAddress, ipSendPort, data);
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

            // No clamping here; the raw target is recorded, then sent, with a decimal point
            // whatever the culture. Frequencies and modes are sent as 0 in this overload, so
            // azimuth 331.3 and elevation 0 give "SN AZ331.3 EL0.0 UP0 UM0 DN0 DM0 MA4711 RR-0,123456".
            base.sendPosition(azimuth, elevation);

            //SN  << Sat Name >>  AZxxx ELxxx UP<<MHZ uplink>>   UM<<uplink mode>> DN <<Mhz downlink>>   DM << downmlink mode>>   MAxxx- TP engange mode–track period
            //SN PORT33 AZ331.3 EL0.0 UP0 UM0 DN0 DM0 MA141-TP11111

            var data = "SN AZ" +
                       azimuth.ToString("F1", CultureInfo.InvariantCulture) +
                       " EL" +
                       elevation.ToString("F1", CultureInfo.InvariantCulture) +
                       " UP" +
                       0 +
                       " UM" +
                       0 +
                       " DN" +
                       0 +
                       " DM" +
                       0 +
                       " MA4711" +
                       " RR-0,123456\r\n";
            return sendData(data);
        }

        public override bool sendPosition(
            double azimuth,
            double elevation,
            string satName,
            long frequencyDownlink,
            long frequencyUplink,
            radioInterface.radioMode modeDownlink,
            radioInterface.radioMode modeUplink)
        {
            if (Math.Abs(lastSetAzimuth - azimuth) <= Settings.Default.AzHysteresis &&
                Math.Abs(lastSetElevation - elevation) <= Settings.Default.ElHysteresis)
            {
                return true;
            }

            // The raw target is recorded before the line is built, with no limit check.
            base.sendPosition(azimuth, elevation, satName, frequencyDownlink, frequencyUplink, modeDownlink, modeUplink);

            //SN  << Sat Name >>  AZxxx ELxxx UP<<MHZ uplink>>   UM<<uplink mode>> DN <<Mhz downlink>>   DM << downmlink mode>>   MAxxx- TP engange mode–track period
            //SN PORT33 AZ331.3 EL0.0 UP0 UM0 DN0 DM0 MA141-TP11111

            var data = "SN " +
                       satName +
                       " AZ" +
                       azimuth.ToString("F1", CultureInfo.InvariantCulture) +
                       " EL" +
                       elevation.ToString("F1", CultureInfo.InvariantCulture) +
                       " UP" +
                       frequencyUplink +
                       " UM" +
                       modeUplink +
                       " DN" +
                       frequencyDownlink +
                       " DM" +
                       modeDownlink +
                       " MA4711" +
                       " RR-0,123456\r\n";
            // Example: name SAT1, azimuth 10.04, elevation 45, uplink 435000000 and downlink
            // 145800000 give "SN SAT1 AZ10.0 EL45.0 UP435000000 UM<uplink mode name> DN145800000
            // DM<downlink mode name> MA4711 RR-0,123456\r\n". Each mode appears as its enum member
            // name and each frequency as a plain integer.
            return sendData(data);
        }

        public override bool initCommunication(string ip, int sendPort, int receivePort)
        {
            // A port that cannot be opened, such as a receive port in use, returns false.
            try
            {
                if (isConnectionOpen())
                {
                    Console.WriteLine("Allready open");
                    return false;
                }

                // The address and send port are stored for sendData, and replies are received on
                // the local receive port.
                ipSendPort = sendPort;
                ipAddress = ip;
                clientUDP = new UdpEndpoint("", receivePort);
                clientUDP.EndpointDetected += clientUDP_EndpointDetected;
                clientUDP.DatagramReceived += clientUDP_DatagramReceived;
                clientUDP.Start();
                Console.WriteLine("port open");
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
            catch (Exception exc) when (exc is IOException || exc is System.Net.Sockets.SocketException)
            {
                // Only I/O and socket errors are caught; any other exception from creating or
                // starting the endpoint reaches the caller.
                Console.WriteLine("Could not open port! Exception=" + exc.Message);
            }

            return false;
        }

        private void thPoll()
        {
            Console.WriteLine("Starting thPoll() thread");
            // Runs until Close aborts the thread, which ends it directly because there is no abort
            // handler. Failures in a pass are ignored.
            while (true)
            {
                try
                {
                    if (isOpen)
                    {
                        sendData("POLL");
                    }
                }
                catch (Exception exc)
                {
                }

                Thread.Sleep(1000);
            }
        }

        public override void Close()
        {
            if (threadHandler != null && threadHandler.IsAlive)
            {
                threadHandler.Abort();
                Console.WriteLine("Stopping thPoll() thread");
            }

            if (clientUDP != null)
            {
                // The endpoint is stopped and disposed, but the reference stays; a later
                // initCommunication builds a new one.
                clientUDP.Stop();
                isOpen = false;
                clientUDP.Dispose();
                Console.WriteLine("Closing port");
            }
        }

        private static void clientUDP_EndpointDetected(object sender, EndpointMetadata md)
        {
            Console.WriteLine("Endpoint detected: " + md.Ip + ":" + md.Port);
        }

        private void clientUDP_DatagramReceived(object sender, Datagram dg)
        {
            /*
             * AZ=86.0,EL=9.0
             * AZ=86.0,EL=5.0
             */
            var dataStr = Encoding.UTF8.GetString(dg.Data);
            // Exactly two comma-separated parts are required; any other shape is only logged.
            var split = dataStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 2)
            {
                try
                {
                    // The number is whatever follows the first "=" in each part, so "AZ=86.0"
                    // gives 86.0. A part with no "=" is parsed whole and fails. Azimuth is set
                    // before elevation is tried, so a bad elevation still leaves the new azimuth
                    // in place.
                    currentAz = double.Parse(
                        split[0].Substring(split[0].IndexOf("=") + 1),
                        new CultureInfo("en-US").NumberFormat);
                    currentEl = double.Parse(
                        split[1].Substring(split[1].IndexOf("=") + 1),
                        new CultureInfo("en-US").NumberFormat);
                }
                catch
                {
                    Console.WriteLine("[" + dg.Ip + ":" + dg.Port + "]: Could not decode "+Encoding.UTF8.GetString(dg.Data));
                }
            }
            else
            {
                Console.WriteLine("[" + dg.Ip + ":" + dg.Port + "]: " + Encoding.UTF8.GetString(dg.Data));
            }
        }
    }
}
