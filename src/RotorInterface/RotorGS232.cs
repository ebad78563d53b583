/*
 * Drives a rotor controller over a serial port. initCommunication opens the port and starts a
 * background thread that writes the poll command "C2\r" about once a second. The controller's
 * replies come back through the DataReceived handler, which rejoins split replies and updates
 * currentAz and currentEl. Position requests go through sendPosition, which skips moves within the
 * configured hysteresis, clamps to the configured rotor limits and writes a "W" command. Every
 * write goes through sendData, whose lock keeps poll writes and position writes from interleaving
 * on the port, and Close stops the poll thread before closing the port.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using static SatTrack.RadioInterface.radioInterface;

namespace SatTrack.RotorInterface
{
    internal class RotorGS232 : rotorInterface
    {
        /// <summary>
        /// Lock object for sendData; the poll thread and the callers of sendPosition write to the
        /// port from different threads.
        /// </summary>
        readonly object mutTX = new object();

        /// <summary>
        /// Shared by the poll thread, the DataReceived handler and the public methods; its IsOpen
        /// state is what isConnectionOpen reports.
        /// </summary>
        SerialPort serialport = new SerialPort();

        // Holds a reply until it is whole, as it can arrive split across two DataReceived events.
        string strAccu = "";

        const bool debug = false;

        /// <summary>
        /// The poll thread, kept so that initCommunication starts only one while it is alive and
        /// Close can stop it.
        /// </summary>
        private Thread threadHandler;
        private ThreadStart tsHandler;

        public override bool isConnectionOpen()
        {
            return serialport.IsOpen;
        }

        /// <summary>
        /// Returns false without touching the port if it is already open, and also when opening
        /// throws an I/O, access or argument exception; otherwise it returns the port's open state.
        /// </summary>
        public override bool initCommunication(string comPort, int baudrate)
        {
            Console.WriteLine("GS232 init port, comport=" + comPort + ", baudrate=" + baudrate);
            try
            {
                //Check if port is open
                if (isConnectionOpen())
                {
                    Console.WriteLine("GS232, already open");
                    return false;
                }

                serialport.PortName = comPort;
                serialport.BaudRate = baudrate;

                serialport.DtrEnable = true;
                serialport.Handshake = Handshake.None;
                // Removed first, so calling init again after a failed Open keeps a single handler.
                serialport.DataReceived -= MyPort_DataReceived;
                serialport.DataReceived += new SerialDataReceivedEventHandler(MyPort_DataReceived);
                // A write blocked longer than this throws, and sendData reports that as false.
                serialport.WriteTimeout = 800;
                serialport.ReadBufferSize = 8192;
                serialport.Open();

                Console.WriteLine("Opening serial port");

                // A second init after a failed Open finds the first poll thread still alive and
                // starts no other; that thread resumes sending once the port is open.
                if ((threadHandler == null) || (threadHandler.IsAlive == false))
                {
                    tsHandler = new ThreadStart(thPoll);
                    threadHandler = new Thread(tsHandler);
                    threadHandler.Priority = ThreadPriority.AboveNormal;

                    threadHandler.IsBackground = true;
                    threadHandler.Start();
                }

                return serialport.IsOpen;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                Console.WriteLine("GS232, could not open port! Exception=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// MyPort_DataReceived
        /// Handles data received from COM port
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;

            // Reads only what has arrived so far, so one reply can be split across two events; it
            // is kept in strAccu until three elevation digits follow "EL=".
            byte[] buf = new byte[sp.BytesToRead];

            sp.Read(buf, 0, buf.Length);

            // The new bytes are decoded as UTF-8 and prefixed with any held-back part of the
            // previous reply.
            string adata1 = strAccu + System.Text.Encoding.UTF8.GetString(buf);

            Console.WriteLine(	"Data from rotor=[" + adata1 + "]");
            // Cleared before parsing, so a reply that does complete is not prepended again on the
            // next event.
            strAccu = "";
            // Example: in "AZ=123 EL=04", EL= sits at index 7, so at least 13 characters are
            // needed. Its 12 are held back until the next event's "5" completes "AZ=123 EL=045". A
            // reply with AZ= but no EL= yet is held in the same way.
            if (adata1.Contains("AZ=") && (!adata1.Contains("EL=") || adata1.Length < adata1.IndexOf("EL=") + 6))
            {
                strAccu = adata1;
                return;
            }


                    //Handle response from GS232B
                    if (adata1.Contains("AZ="))
            {
                try
                {
                    // Azimuth is the text between "AZ=" and the next space, so "AZ=045 EL=010"
                    // gives "045". Without a space, IndexOf returns -1, Substring throws and the
                    // catch logs it.
                    string _AZ = adata1.Substring(adata1.IndexOf("AZ=") + 3);
                    _AZ = _AZ.Substring(0, _AZ.IndexOf(" "));
                    // Trims leading zeros, so "045" becomes "45", while "000" is kept as it is.
                    if ((_AZ != "000") && (_AZ.Length > 1)) _AZ = _AZ.TrimStart('0'); //Remove leading zero's
                    // The en-US number format makes a decimal point parse the same way under any
                    // system culture.
                    currentAz = double.Parse(_AZ, new CultureInfo("en-US").NumberFormat);
                }
                catch
                {
                    // A parse failure only logs, and the previous currentAz stays in effect.
                    Console.WriteLine("Could not decode AZ:" + adata1);
                }
            }


            // Elevation is parsed from everything after "EL=" to the end of the text, and
            // double.Parse accepts trailing whitespace such as a line ending. A chunk with EL= but
            // no AZ= updates elevation only.
            if (adata1.Contains("EL="))
            {
                try
                {
                    string _EL = adata1.Substring(adata1.IndexOf("EL=") + 3);
                    if ((_EL != "000") && (_EL.Length > 1)) _EL = _EL.TrimStart('0'); //Remove leading zero's

                    currentEl = double.Parse(_EL, new CultureInfo("en-US").NumberFormat);
                }
                catch
                {
                    Console.WriteLine("Could not decode EL:" + adata1);
                }

            }
        }

        /// <summary>
        /// Stops the poll thread before closing, so it does not write to a closing port; the port
        /// is also disposed.
        /// </summary>
        public override void Close()
        {
            if ((threadHandler != null) && (threadHandler.IsAlive))
            {
                threadHandler.Abort();
                System.Console.WriteLine("Stopping thPoll() thread");
            }

            Console.WriteLine("GS232 Closing port");
            serialport.Close();
            serialport.Dispose();
        }

        /// <summary>
        /// thPoll
        /// Send periodic poll to GS232B to read back current Azimuth and elevation
        /// </summary>
        private void thPoll()
        {
            Console.WriteLine("thPoll() started");

            try
            {
                while (true)
                {
                    if (isConnectionOpen())
                    {
                        //Write data and wait for response from the GS232
                        try
                        {
                            // Only the request is sent here. The reply is handled asynchronously
                            // in MyPort_DataReceived, so this thread never reads the port.
                            sendData("C2\r");
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine("thPoll::" + ex.Message);
                        }

                    }
                    // The loop waits between cycles even while the port is closed, where it only
                    // checks again.
                    Thread.Sleep(1000);
                }
            }
            catch (ThreadAbortException)
            {
                Console.WriteLine("thPoll() stopped");
            }
        }

        /// <summary>
        /// sendData
        /// Write data to the GS-232B controller
        /// </summary>
        /// <param name="data"></param>
        public override bool sendData(string data)
        {
            // Returns false without writing when the port is closed.
            if (!isConnectionOpen())
            {
                return false;
            }

            Console.WriteLine("Sending data to GS-232B controller=[" + data + "]");

            //Block until finished transmitting to COM port
            lock (mutTX)
            {
                try
                {
                    serialport.Write(data);
                }
                catch (Exception ex)
                {
                    // Any write failure, such as the write timeout, is logged and reported as
                    // false instead of thrown.
                    System.Console.WriteLine("GS232 Senddata:" + ex.ToString());
                    return false;
                }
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
            if ((Math.Abs(lastSetAzimuth - azimuth) <= SatTrack.Properties.Settings.Default.AzHysteresis) && (Math.Abs(lastSetElevation - elevation) <= SatTrack.Properties.Settings.Default.ElHysteresis))
            {
                // A move is skipped only when both axes are within their configured hysteresis of
                // the last set values. The call still counts as success, and nothing is written.
                return true;
            }

            //Send to base class
            base.sendPosition(azimuth, elevation);

            //Check boundaries
            double minElevation = SatTrack.Properties.Settings.Default.MinRotorElevation;
            // Limits come from application settings and are applied after the base call, so the
            // base class receives the unclamped angles.
            double maxElevation = SatTrack.Properties.Settings.Default.MaxRotorElevation;
            double minAzimuth = SatTrack.Properties.Settings.Default.MinRotorAzimuth;
            double maxAzimuth = SatTrack.Properties.Settings.Default.MaxRotorAzimuth;

            // Example: with limits of 0 to 450, an azimuth of 470 becomes 450, and the modulo
            // below then turns it into 90.
            if (azimuth < minAzimuth) azimuth = minAzimuth;
            if (azimuth > maxAzimuth) azimuth = maxAzimuth;

            if (elevation < minElevation) elevation = minElevation;
            if (elevation > maxElevation) elevation = maxElevation;

            //Normalize azimuth 0 - 360 degrees
            azimuth = azimuth % 360;

            // The "000" format rounds to whole degrees and pads to three digits, so azimuth 45.6
            // and elevation 7.2 give "W046 007" followed by CR LF.
            string data = "W" + azimuth.ToString("000") + " " + elevation.ToString("000") + "\r\n";

            //Send data to Rotor
            return sendData(data);
        }

        /// <summary>
        /// Uses the same hysteresis, limits and command as the two-argument overload. The satellite
        /// name, frequencies and modes are only passed on to the base class and are not sent to
        /// this controller.
        /// </summary>
        public override bool sendPosition(double azimuth, double elevation, string satName, long frequencyDownlink,
                                                                                         long frequencyUplink,
                                                                                         radioMode modeDownlink,
                                                                                         radioMode modeUplink)
        {

            //Check for hysteresis
            if ((Math.Abs(lastSetAzimuth - azimuth) <= SatTrack.Properties.Settings.Default.AzHysteresis) &&
                 (Math.Abs(lastSetElevation - elevation) <= SatTrack.Properties.Settings.Default.ElHysteresis))
            {
                return true;
            }

                //Send to base class
            base.sendPosition(azimuth, elevation, satName, frequencyDownlink, frequencyUplink, modeDownlink, modeUplink);

            //Check boundaries
            double minElevation = SatTrack.Properties.Settings.Default.MinRotorElevation;
            double maxElevation = SatTrack.Properties.Settings.Default.MaxRotorElevation;
            double minAzimuth = SatTrack.Properties.Settings.Default.MinRotorAzimuth;
            double maxAzimuth = SatTrack.Properties.Settings.Default.MaxRotorAzimuth;

            if (azimuth < minAzimuth) azimuth = minAzimuth;
            if (azimuth > maxAzimuth) azimuth = maxAzimuth;

            if (elevation < minElevation) elevation = minElevation;
            if (elevation > maxElevation) elevation = maxElevation;

            // Wraps azimuths of 360 and above back into 0 to 359, so 360 becomes 0.
            azimuth = azimuth % 360;

            string data = "W" + azimuth.ToString("000") + " " + elevation.ToString("000") + "\r\n";
            
            //Send data to Rotor
            return sendData(data);
        }
    }
}
