/*
 * Exchanges rotor positions with a control program over UDP, using messages wrapped in PST tags.
 * initCommunication starts a UdpEndpoint listening on the receive port and a thPoll thread that
 * asks for azimuth and elevation every 500 ms. Replies of the form "AZ:value" or "EL:value" are
 * parsed in clientUDP_DatagramReceived into currentAz and currentEl. sendPosition applies
 * hysteresis and the configured limits, records the clamped target and sends both axes in one
 * datagram to the stored address and send port.
 */
using System;
using System.Globalization;
using SatTrack.Properties;
using SatTrack.RadioInterface;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SimpleUdp;

namespace SatTrack.RotorInterface
{
    // The messages can be XML tags encapsulated messages according to the PstRotator XML UDP protocol: 
    // <PST><AZIMUTH>180.0</AZIMUTH></PST>
    //
    internal class RotorPST : rotorInterface
    {
        public UdpEndpoint clientUDP;
        /// <summary>
        /// Set only after the endpoint has started and cleared in Close; sendData and thPoll check
        /// this flag rather than the endpoint.
        /// </summary>
        private bool isOpen;
        private int ipSendPort;
        private string ipAddress;
        private Thread threadHandler;
        private ThreadStart tsHandler;
        /// <summary>
        /// Time of the last reply that decoded without error, set in clientUDP_DatagramReceived.
        /// </summary>
        private DateTime timeStamplastMessage;
        /// <summary>
        /// Copies of the reported position, taken on every poll pass.
        /// </summary>
        private double lastAz;
        private double lastEl;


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
                // Any send error is swallowed and reported only as false.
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

            var minElevation = Settings.Default.MinRotorElevation;
            var maxElevation = Settings.Default.MaxRotorElevation;
            var minAzimuth = Settings.Default.MinRotorAzimuth;
            var maxAzimuth = Settings.Default.MaxRotorAzimuth;

            if (azimuth < minAzimuth)
            {
                azimuth = minAzimuth;
            }

            if (azimuth > maxAzimuth)
            {
                azimuth = maxAzimuth;
            }

            if (elevation < minElevation)
            {
                elevation = minElevation;
            }

            if (elevation > maxElevation)
            {
                elevation = maxElevation;
            }

            // Here the target is recorded after clamping, so lastSetAzimuth holds the value
            // actually sent and the next hysteresis check compares against it.
            base.sendPosition(azimuth, elevation);

            // Using XML UDP protocol for communication with PstRotator
            var data = "<PST><AZIMUTH>" +
                       azimuth.ToString("F1", new CultureInfo("en-US").NumberFormat) +
                       "</AZIMUTH></PST><PST><ELEVATION>" +
                       elevation.ToString("F1", new CultureInfo("en-US").NumberFormat) +
                       "</ELEVATION></PST> ";

            // For azimuth 123.456 and elevation 7 the datagram is
            // "<PST><AZIMUTH>123.5</AZIMUTH></PST><PST><ELEVATION>7.0</ELEVATION></PST> ". Each
            // value has one decimal and a decimal point under any culture, and the message ends
            // with a trailing space.
            Console.WriteLine(data);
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

            var minElevation = Settings.Default.MinRotorElevation;
            var maxElevation = Settings.Default.MaxRotorElevation;
            var minAzimuth = Settings.Default.MinRotorAzimuth;
            var maxAzimuth = Settings.Default.MaxRotorAzimuth;

            if (azimuth < minAzimuth)
            {
                azimuth = minAzimuth;
            }

            if (azimuth > maxAzimuth)
            {
                azimuth = maxAzimuth;
            }

            if (elevation < minElevation)
            {
                elevation = minElevation;
            }

            if (elevation > maxElevation)
            {
                elevation = maxElevation;
            }

            // Only the two-value base overload is called, so the satellite name, frequencies and
            // modes are neither recorded nor sent.
            base.sendPosition(azimuth, elevation);

            // Using XML UDP protocol for communication with PstRotator
            var data = "<PST><AZIMUTH>" +
                       azimuth.ToString("F1", new CultureInfo("en-US").NumberFormat) +
                       "</AZIMUTH></PST><PST><ELEVATION>" +
                       elevation.ToString("F1", new CultureInfo("en-US").NumberFormat) +
                       "</ELEVATION></PST> ";

            Console.WriteLine(data);
            return sendData(data);
        }

        public override bool initCommunication(string ip, int sendPort, int receivePort)
        {
            try
            {
                // An endpoint that is already open is kept, and the call reports false.
                if (isConnectionOpen())
                {
                    Console.WriteLine("Allready open");
                    return false;
                }

                ipSendPort = sendPort;
                ipAddress = ip;
                clientUDP = new UdpEndpoint("", receivePort);
                // Both handlers are attached before Start, so they are in place when the endpoint
                // begins receiving.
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
            catch (Exception exc)
            {
                Console.WriteLine("Could not open port! Exception=" + exc.Message);
                // Any failure is logged and shown in a modal warning box, which blocks this thread
                // until it is dismissed; the call then returns false.
                MessageBox.Show(
                    "Was not able to open communications (UDP) with PstRotator. Do you have other applications running that uses UDP interface of PstRotator?",
                    "Error connecting", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return false;
        }

        private void thPoll()
        {
            Console.WriteLine("Starting thPoll() thread");
            // Runs until Close aborts the thread, which ends it directly because there is no abort
            // handler. Errors in a pass are ignored, and the next query follows 500 ms later.
            while (true)
            {
                try
                {
                    if (isOpen)
                    {
                        sendData("<PST>AZ?</PST><PST>EL?</PST>");
                    }
                    lastAz = currentAz;
                    lastEl = currentEl;
                }
                catch (Exception exc)
                {
                }

                Thread.Sleep(500);
            }
        }

        public override void Close()
        {
            if (threadHandler != null && threadHandler.IsAlive)
            {
                threadHandler.Abort();
                Console.WriteLine("Stopping thPoll() thread");
            }

            // The endpoint is stopped and disposed, but the field keeps the reference; a later
            // initCommunication replaces it with a new endpoint.
            if (clientUDP != null)
            {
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
            var dataStr = Encoding.UTF8.GetString(dg.Data);
            dataStr = dataStr.Replace("\n", "");
            dataStr = dataStr.Replace("\r", "");
            // Example: "AZ:180.5\r\n" loses its line breaks and splits into "AZ" and "180.5".
            // Anything that does not split into exactly two parts is only logged.
            var split = dataStr.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

            if (split.Length == 2)
            {
                try
                {
                    split[1] = split[1].Replace("\n", "");
                    if (split[0] == "AZ")
                    {
                        currentAz = double.Parse(
                            split[1],
                            new CultureInfo("en-US").NumberFormat);

                        // While lastSetAzimuth still holds the base's initial 4711, the first
                        // reported azimuth replaces it. The next sendPosition is then checked for
                        // hysteresis against the reported position.
                        if (lastSetAzimuth == 4711)
                        {
                            lastSetAzimuth = currentAz;
                        }
                    }
                    else if (split[0] == "EL")
                    {

                        currentEl = double.Parse(
                            split[1],
                            new CultureInfo("en-US").NumberFormat);

                        if (lastSetElevation == 4711)
                        {
                            lastSetElevation = currentEl;
                        }
                    }

                    // This line is reached for any two-part message that raised no exception,
                    // including one whose key is neither AZ nor EL.
                    timeStamplastMessage = DateTime.Now;
                }
                catch (Exception exc)
                {
                    Console.WriteLine("[" + dg.Ip + ":" + dg.Port + "]: Could not decode [" + dataStr + "]: "+exc.Message);
                }
            }
            else
            {
                Console.WriteLine("[" + dg.Ip + ":" + dg.Port + "]: " + Encoding.UTF8.GetString(dg.Data));
            }
        }
    }
}
