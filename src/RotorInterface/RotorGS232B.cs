/*
 * Drives a rotor controller over a serial port with short text commands. initCommunication opens
 * the port and starts thPoll, a background thread that asks for the position with "C2\r" once a
 * second. Replies arrive through the port's DataReceived event, where MyPort_DataReceived builds
 * them up character by character in strAccu and parses "AZ=" and "EL=" fields into currentAz and
 * currentEl. sendPosition skips targets within the hysteresis of the last target, clamps to the
 * configured limits and writes a "W" command. The poll thread and callers both write through
 * sendData, which serializes writes with mutTX.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using SatTrack.Properties;
using System.IO;
using System.Text;
using System.Threading;

namespace SatTrack.RotorInterface
{
    internal class RotorGS232B : rotorInterface
    {
        private const bool debug = false;
        /// <summary>
        /// Held around each serial write so that a poll from thPoll and a position command from
        /// another thread never interleave on the wire.
        /// </summary>
        private readonly object mutTX = new object();
        private SerialPort serialport = new SerialPort();
        private Thread threadHandler;
        private ThreadStart tsHandler;
        /// <summary>
        /// Holds received characters that have not yet formed a complete field. It persists between
        /// DataReceived events because one reply can arrive split over several events, and
        /// initCommunication empties it.
        /// </summary>
        private string strAccu;

        public override bool isConnectionOpen()
        {
            return serialport.IsOpen;
        }

        public override bool initCommunication(string comPort, int baudrate)
        {
            Console.WriteLine("GS-232B init port, comport=" + comPort + ", baudrate=" + baudrate);
            strAccu = "";
            try
            {
                // A port that is already open is left as it is and reported as false, so a second
                // call never changes the settings of a live connection.
                if (isConnectionOpen())
                {
                    Console.WriteLine("GS-232B, already open");
                    return false;
                }

                serialport.PortName = comPort;
                serialport.BaudRate = baudrate;
                serialport.DtrEnable = true;
                serialport.Handshake = Handshake.None;
                serialport.DataReceived -= MyPort_DataReceived;    // a retry after a failed Open keeps one handler
                serialport.DataReceived += MyPort_DataReceived;
                serialport.WriteTimeout = 800;
                // A threshold of one byte raises DataReceived as soon as any byte arrives, so
                // fields are assembled from small pieces rather than whole lines.
                serialport.ReceivedBytesThreshold = 1;
                serialport.ReadBufferSize = 8192;
                serialport.Open();
                Console.WriteLine("Opening serial port");

                // The poll thread is created only when none is running, so repeated opens never
                // start a second poller.
                if (threadHandler == null || !threadHandler.IsAlive)
                {
                    tsHandler = thPoll;
                    threadHandler = new Thread(tsHandler);
                    threadHandler.Priority = ThreadPriority.AboveNormal;
                    threadHandler.IsBackground = true;
                    threadHandler.Start();
                }

                return serialport.IsOpen;
            }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException || exc is ArgumentException)
            {
                // Only I/O, access and argument errors from configuring or opening the port end up
                // here and turn into false; any other exception reaches the caller.
                Console.WriteLine("GS-232B, could not open port! Exception=" + exc.Message);
            }

            return false;
        }

        private void MyPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var sp = (SerialPort)sender;
            var data = new byte[sp.BytesToRead];
            sp.Read(data, 0, data.Length);
            var encoding = Encoding.UTF8;
            var strData = encoding.GetString(data);

            Console.WriteLine("(partial)Data from rotor=[" + strData + "], strAccu=[" + strAccu + "]");

            for (var t = 0; t < strData.Length; ++t)
            {
                // Once the accumulator holds more than seven characters it is emptied before the
                // next character is added, so unmatched bytes cannot make it grow without bound.
                if (strAccu.Length > 7)
                {
                    strAccu = "";
                }

                strAccu += strData[t];

                // Trimming after each append drops whitespace as it arrives, so the blanks between
                // "AZ=086" and "EL=015" never reach the next field.
                strAccu = strAccu.Trim();

                //AZ=086  EL=015
                if (strAccu.IndexOf("AZ=") != -1 && strAccu.Length >= 6)
                {
                    try
                    {
                        // Trace for "AZ=086": after the sixth character the accumulator is
                        // "AZ=086", the text after the tag is "086", the leading zero is trimmed
                        // to give "86", and currentAz becomes 86. A field is only tried once the
                        // accumulator holds at least six characters.
                        var decodedAz = strAccu.Substring(strAccu.IndexOf("AZ=")
                                                          + 3);
                        // "000" is left untouched because trimming all of its zeros would leave an
                        // empty string, which double.Parse rejects; as it stands it parses as 0.
                        if (decodedAz != "000")
                        {
                            if (decodedAz.Length > 1)
                            {
                                decodedAz = decodedAz.TrimStart(new char[] { '0' });
                            }
                        }

                        // Parsing with the en-US number format makes the result independent of the
                        // machine's culture. A bad value throws, is logged below and leaves
                        // currentAz unchanged.
                        currentAz = double.Parse(
                            decodedAz,
                            new CultureInfo("en-US").NumberFormat);

                        Console.WriteLine("AZ decoded:" + currentAz);
                    }
                    catch
                    {
                        Console.WriteLine("Could not decode AZ:" + strAccu);
                    }

                    // The accumulator is cleared whether or not parsing worked, so the elevation
                    // check that follows sees it empty and a bad field is never retried.
                    strAccu = "";
                }

                // This follows the same steps as for azimuth: "EL=015" trims to "15" and sets
                // currentEl to 15.
                if (strAccu.IndexOf("EL=") != -1 && strAccu.Length >= 6)
                {
                    try
                    {
                        var decodedEl = strAccu.Substring(strAccu.IndexOf("EL=")
                                                          + 3);

                        if (decodedEl != "000")
                        {
                            if (decodedEl.Length > 1)
                            {
                                decodedEl = decodedEl.TrimStart(new char[] { '0' });
                            }

                        }

                        currentEl = double.Parse(
                            decodedEl,
                            new CultureInfo("en-US").NumberFormat);

                        Console.WriteLine("EL decoded:" + currentEl);
                    }
                    catch
                    {
                        Console.WriteLine("Could not decode EL:" + strAccu);
                    }

                    strAccu = "";
                }
            }

            // After the whole chunk is consumed, more than three characters with neither tag are
            // discarded. A partial field such as "AZ=0" stays for the next event.
            if (strAccu.IndexOf("EL=") == -1
                && strAccu.IndexOf("AZ=") == -1
                && strAccu.Length > 3)
            {
                strAccu = "";
            }

            if (strAccu.Length > 0)
            {
                Console.WriteLine("Accumulated string from rotor=[" + strAccu + "]");
            }
        }

        public override void Close()
        {
            // The poller is stopped before the port closes so it does not write during Close;
            // thPoll catches the abort and leaves its loop.
            if (threadHandler != null && threadHandler.IsAlive)
            {
                threadHandler.Abort();
                Console.WriteLine("Stopping thPoll() thread");
            }

            Console.WriteLine("GS-232B Closing port");
            serialport.Close();
            serialport.Dispose();
        }

        private void thPoll()
        {
            Console.WriteLine("thPoll() started");
            try
            {
                while (true)
                {
                    if (isConnectionOpen())
                    {
                        try
                        {
                            sendData("C2\r");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("thPoll::" + e.Message);
                        }
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (ThreadAbortException)
            {
                Console.WriteLine("thPoll() stopped");
            }
        }

        public override bool sendData(string data)
        {
            if (!isConnectionOpen())
            {
                return false;
            }

            Console.WriteLine("Sending data to GS-232B controller=[" + data + "]");
            lock (mutTX)
            {
                try
                {
                    serialport.Write(data);
                }
                catch (Exception e)
                {
                    Console.WriteLine("GS-232B Senddata:" + e);
                    return false;
                }
            }

            // Only a write that went out returns true; a closed port, a failed write or a timeout
            // (800 ms) gives false.
            return true;
        }

        public override bool sendPosition(double azimuth, double elevation)
        {
            // When the new target is within the configured hysteresis of the last recorded target
            // on both axes, nothing is sent and the call counts as success.
            if (Math.Abs(lastSetAzimuth - azimuth) <= Settings.Default.AzHysteresis &&
                Math.Abs(lastSetElevation - elevation) <= Settings.Default.ElHysteresis)
            {
                return true;
            }

            // The target is recorded before clamping, so later hysteresis checks compare against
            // what the caller asked for, not against what was sent.
            base.sendPosition(azimuth, elevation);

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

            // Example with limits that allow it: azimuth 370.4 becomes 10.4 here, format "000"
            // rounds it to "010", and elevation 15.6 gives "016". The command is "W010 016\r\n".
            azimuth %= 360.0;

            var data = "W"+azimuth.ToString("000") + " "
                           + elevation.ToString("000") + "\r\n";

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
            // This overload takes the same steps as the two-value one. The satellite name,
            // frequencies and modes only go to the base and never reach the controller.
            if (Math.Abs(lastSetAzimuth - azimuth) <= Settings.Default.AzHysteresis &&
                Math.Abs(lastSetElevation - elevation) <= Settings.Default.ElHysteresis)
            {
                return true;
            }

            base.sendPosition(azimuth, elevation, satName, frequencyDownlink, frequencyUplink, modeDownlink, modeUplink);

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

            azimuth %= 360.0;

            var data = "W" + azimuth.ToString("000") + " "
                           + elevation.ToString("000") + "\r\n";

            return sendData(data);
        }
    }
}
