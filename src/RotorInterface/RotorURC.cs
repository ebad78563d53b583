/*
 * Drives a rotor controller over UDP. initCommunication starts a UdpEndpoint that listens on the
 * receive port, records the controller's address and send port, and starts a background thread
 * that sends "POLL" about once a second. Replies arrive in clientUDP_DatagramReceived, which
 * parses comma-separated azimuth and elevation values into currentAz and currentEl. The
 * sendPosition overloads skip moves within the configured hysteresis and otherwise send an "SN"
 * text line of angle and radio fields through sendData. The isOpen flag, set by initCommunication
 * and cleared by Close, gates every send.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using static SatTrack.RadioInterface.radioInterface;

namespace SatTrack.RotorInterface
{
    internal class RotorURC : rotorInterface
    {
        /// <summary>
        /// Created in initCommunication and null until then, which Close checks for.
        /// </summary>
        public SimpleUdp.UdpEndpoint clientUDP;

        private int ipSendPort;
        private string ipAddress;
        /// <summary>
        /// Set only after the endpoint has started, so a failed Start leaves the controller
        /// reported as closed.
        /// </summary>
        private bool isOpen;

        private Thread threadHandler;
        private ThreadStart tsHandler;

        public override bool isConnectionOpen()
        {
            return isOpen;
        }

        /// <summary>
        /// sendData
        /// Write data to rotor controller
        /// </summary>
        /// <param name="data"></param>
        public override bool sendData(string data)
        {
            // Returns false when not open; a send exception is also turned into false.
            if (!isConnectionOpen()) return false;
            try
            {
                clientUDP.Send(ipAddress, ipSendPort, data, 64);
            }
            catch (Exception) //Error when writing to the Rotor controller
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// sendPosition
        /// Send rotor position to modem if needed...
        /// </summary>
        /// <param name="azimuth"></param>
        /// <param name="elevation"></param>
        /// <returns></returns>
        public override bool sendPosition(double azimuth, double elevation)
        {

            //Check for hysteresis
            if ((Math.Abs(lastSetAzimuth - azimuth) <= SatTrack.Properties.Settings.Default.AzHysteresis) &&
                 (Math.Abs(lastSetElevation - elevation) <= SatTrack.Properties.Settings.Default.ElHysteresis))
            {
                // Skipped moves still report success and send nothing. Unlike the serial rotor,
                // angles are not clamped or wrapped here. They go out with one decimal in
                // invariant culture, so 45.67 becomes "AZ45.7". With no satellite given, the name
                // is empty and the uplink and downlink fields are all zero.
                return true;
            }

            //Send to base class
            base.sendPosition(azimuth, elevation);

            //Create string to send
            string data = "SN AZ" + azimuth.ToString("F1", CultureInfo.InvariantCulture) + " EL" + elevation.ToString("F1", CultureInfo.InvariantCulture) +
                          " UP" + 0.ToString() +
                          " UM" + 0.ToString() +
                          " DN" + 0.ToString() +
                          " DM" + 0.ToString() +
                          " MA4711 RR-0,123456\r\n";



            //Send data to Rotor
            return sendData(data);
        }

        /// <summary>
        /// sendPosition
        /// Send rotor position to modem if needed...
        /// </summary>
        /// <param name="azimuth"></param>
        /// <param name="elevation"></param>
        /// <param name="frequencyDownlink">Radio frequency</param>
        /// ///  <param name="frequencyUplink">Corrected frequency that should be set on the radio</param>
        /// <returns></returns>
        public override bool sendPosition(double azimuth,
                                          double elevation,
                                          string satName,
                                          long frequencyDownlink,
                                          long frequencyUplink,
                                          radioMode modeDownlink,
                                          radioMode modeUplink)
        {



            //Check for hysteresis
            if ((Math.Abs(lastSetAzimuth - azimuth) <= SatTrack.Properties.Settings.Default.AzHysteresis) &&
                 (Math.Abs(lastSetElevation - elevation) <= SatTrack.Properties.Settings.Default.ElHysteresis))
            {
                // Angles are formatted as in the two-argument overload. The line also carries the
                // satellite name, both frequencies as plain integer text and the enum names of
                // both modes.
                return true;
            }

            //Send to base class
            base.sendPosition(azimuth, elevation, satName, frequencyDownlink, frequencyUplink, modeDownlink, modeUplink);

            //Create string to send
            string data = "SN " + satName +
                            " AZ" + azimuth.ToString("F1", CultureInfo.InvariantCulture) + 
                            " EL" + elevation.ToString("F1", CultureInfo.InvariantCulture) +
                            " UP" + frequencyUplink.ToString() +
                            " UM" + modeUplink.ToString() +
                            " DN" + frequencyDownlink.ToString() +
                            " DM" + modeDownlink.ToString() +
                            " MA4711 RR-0,123456\r\n";


            //Send data to Rotor
            return sendData(data);
        }

        /// <summary>
        /// Returns false if already open, or when starting the endpoint throws an I/O or socket
        /// exception.
        /// </summary>
        public override bool initCommunication(string ip, int sendPort, int receivePort)
        {
            try
            {
                //Check if port is open
                if (isConnectionOpen())
                {
                    System.Console.WriteLine("Allready open");
                    return false;
                }

                // Stored before the endpoint starts, so sendData has its destination as soon as
                // isOpen is set.
                this.ipSendPort = sendPort;
                this.ipAddress = ip;

                //Rotor controller is sending
                this.clientUDP = new SimpleUdp.UdpEndpoint("", receivePort);
                // The handlers are attached to a newly created endpoint object on each call, so
                // they are never doubled on one endpoint.
                this.clientUDP.EndpointDetected += clientUDP_EndpointDetected;
                this.clientUDP.DatagramReceived += clientUDP_DatagramReceived;
                clientUDP.Start();
                System.Console.WriteLine("port open");

                isOpen = true;

                // Only one poll thread runs; a live thread from an earlier call is kept.
                if ((threadHandler == null) || (threadHandler.IsAlive == false))
                {
                    tsHandler = new ThreadStart(this.thPoll);
                    threadHandler = new Thread(tsHandler);
                    threadHandler.Priority = ThreadPriority.AboveNormal;

                    threadHandler.IsBackground = true;
                    threadHandler.Start();
                }

                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is System.Net.Sockets.SocketException)
            {
                System.Console.WriteLine("Could not open port! Exception=" + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// thPoll
        /// Handles polling of the URC-7Express rotor controller
        /// </summary>
        private void thPoll()
        {
            System.Console.WriteLine("Starting thPoll() thread");
            while (true)
            {
                try
                {
                    // Any exception in a cycle is ignored so polling continues. The controller's
                    // answers come back through clientUDP_DatagramReceived.
                    if (isOpen) sendData("POLL");
                }
                catch (Exception)
                {
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Close
        /// Close communication port
        /// </summary>
        public override void Close()
        {
            // Stops polling first, then stops and disposes the endpoint. isOpen is cleared only
            // when an endpoint exists.
            if ((threadHandler != null) && (threadHandler.IsAlive))
            {
                threadHandler.Abort();
                System.Console.WriteLine("Stopping thPoll() thread");
            }

            if (clientUDP != null)
            {
                clientUDP.Stop();
                isOpen = false;
                clientUDP.Dispose();
                System.Console.WriteLine("Closing port");
            }

        }

        /// <summary>
        /// Only logs the address and port of the detected endpoint.
        /// </summary>
        private static void clientUDP_EndpointDetected(object sender, SimpleUdp.EndpointMetadata md)
        {
            System.Console.WriteLine("Endpoint detected: " + md.Ip + ":" + md.Port);
        }

        /// <summary>
        /// clientUDP_DatagramReceived
        /// Handle incoming rotor position packets from the URC-7E
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="dg"></param>
        private void clientUDP_DatagramReceived(object sender, SimpleUdp.Datagram dg)
        {
            // Example: "AZ=123.4,EL=45.6" splits into two fields, and each value is taken after
            // its first "=", giving 123.4 and 45.6. A field without "=" is parsed whole, because
            // IndexOf returns -1 and the substring starts at 0.
            string[] args = Encoding.UTF8.GetString(dg.Data).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 2)
            {
                //Received Az/El data
                try
                {
                    currentAz = double.Parse(args[0].Substring(args[0].IndexOf("=") + 1), new CultureInfo("en-US").NumberFormat);
                    // If azimuth parses but elevation does not, currentAz keeps its new value
                    // while currentEl stays unchanged.
                    currentEl = double.Parse(args[1].Substring(args[1].IndexOf("=") + 1), new CultureInfo("en-US").NumberFormat);
                }
                catch
                {
                    System.Console.WriteLine("[" + dg.Ip + ":" + dg.Port + "]: Could not decode " + Encoding.UTF8.GetString(dg.Data));
                }
            }
            else
            {
                // Any other field count is not treated as position data and is only logged.
                System.Console.WriteLine("[" + dg.Ip + ":" + dg.Port + "]: " + Encoding.UTF8.GetString(dg.Data));
            }

        }
    }
}
