/*
 * Drives a rotor controller over a serial port: initCommunication opens the port, hooks the
 * receive handler and starts a background thread that sends C2 once a second, and the replies are
 * assembled into lines and decoded into currentAz and currentEl. Commands from both the poll
 * thread and sendPosition go through sendData, which serializes writes under one lock.
 * sendPosition drops moves within the configured hysteresis, clamps to the configured rotor limits
 * and sends a W command. strAccu is shared by the poll thread, which clears it before each query,
 * and the receive handler, which builds it up.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace SatTrack.RotorInterface
{
    class RotorGS232A: rotorInterface
    {
        const bool debug = false;
        /// <summary>
        /// Held while writing, so a poll query and a position command going through sendData are
        /// never interleaved on the wire.
        /// </summary>
        readonly object mutTX = new object();
        SerialPort serialport = new SerialPort();
        Thread threadHandler;
        ThreadStart tsHandler;
        /// <summary>
        /// Characters of the current reply line without CR or LF; reset by each poll, on growing
        /// past 16 characters, or when a 10-character line lacks the +0 prefix.
        /// </summary>
        string strAccu;

        public RotorGS232A()
        {

        }


        public override bool isConnectionOpen()
        {
            return serialport.IsOpen;
        }

        public override bool initCommunication(string comPort, int baudrate)
        {
            Console.WriteLine("GS-232A init port, comport=" + comPort + ", baudrate=" + baudrate);
            strAccu = "";
            try
            {
                // A second call on an open port returns false without touching its settings or the
                // poll thread.
                if (isConnectionOpen())
                {
                    Console.WriteLine("GS-232A, already open");
                    return false;
                }

                serialport.PortName = comPort;
                serialport.BaudRate = baudrate;

                serialport.DtrEnable = true;
                serialport.Handshake = Handshake.None;
                serialport.DataReceived -= MyPort_DataReceived;    // a retry after a failed Open keeps one handler
                serialport.DataReceived += new SerialDataReceivedEventHandler(MyPort_DataReceived);
                // A Write that cannot finish within 800 ms throws, which sendData turns into
                // false.
                serialport.WriteTimeout = 800;

                // Raise DataReceived as soon as one byte arrives; partial replies are stitched
                // together in strAccu.
                serialport.ReceivedBytesThreshold = 1;
                serialport.ReadBufferSize = 8192;

                serialport.Open();
                Console.WriteLine("Opening serial port");
                
                // Start the poll thread only when none is running, so repeated calls never run two
                // polling loops.
                if(threadHandler==null || threadHandler.IsAlive==false )
                {
                    tsHandler = new ThreadStart(thPoll);
                    threadHandler = new Thread(tsHandler);
                    threadHandler.Priority = ThreadPriority.AboveNormal;
                    threadHandler.IsBackground = true;
                    threadHandler.Start();
                }
              return serialport.IsOpen;
                
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Console.WriteLine("GS-232A, could not open port! Exception=" + e.Message);
            }

            return false;
        }


        private void MyPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort thisPort = (SerialPort)sender;
            // Read exactly what is buffered now; one reply may arrive split across several events.
            byte[] data = new byte[thisPort.BytesToRead];
            thisPort.Read(data, 0, data.Length);
            string incomingBuffer = System.Text.Encoding.UTF8.GetString(data);
            // CR is dropped so that only LF ends a line.
            incomingBuffer = incomingBuffer.Replace("\r", "");

          Console.WriteLine("(partial)Data from rotor=[" + incomingBuffer + "], strAccu=[" + strAccu.Replace("\n", "") + "]Len=" + incomingBuffer.Length);

          for (int i = 0; i < incomingBuffer.Length; i++)
            {
                // A run of more than 16 characters without LF is discarded.
                if (strAccu.Length > 16)
                    strAccu = "";

                if (incomingBuffer[i] == '\n')
                {
                    // A position reply is exactly 10 characters, e.g. +0123+0045 gives azimuth 123
                    // and elevation 45. A line of any other length is neither decoded nor cleared
                    // here.
                    if (strAccu.Length == 10)
                    {
                        Console.WriteLine("Accumulated string from rotor=[" + strAccu + "]");
                        if (strAccu.StartsWith("+0"))
                        {
                            try
                            {
                                // Characters 2 to 4 hold the azimuth digits; leading zeros are
                                // trimmed, so 045 parses as 45, while 000 is kept whole and parses
                                // as 0.
                                string strParam = strAccu.Substring(2, 3);
                                if (strParam != "000" && strParam.Length > 1)
                                    strParam = strParam.TrimStart(new Char[] { '0' });

                                currentAz = double.Parse(strParam, new CultureInfo("en-US").NumberFormat);
                                Console.WriteLine("AZ decoded:" + currentAz);

                                // Elevation is read only when its own +0 marker follows the
                                // azimuth; otherwise currentEl keeps its previous value.
                                if (strAccu.Substring(5, 2) == "+0")
                                {
                                    strParam = strAccu.Substring(7, 3);
                                    if (strParam != "000" && strParam.Length > 1)
                                        strParam = strParam.TrimStart(new Char[] { '0' });

                                    currentEl = double.Parse(strParam, new CultureInfo("en-US").NumberFormat);
                                    Console.WriteLine("EL decoded:" + currentEl);
                                }

                            }
                            catch
                            {
                                // If the azimuth field fails to parse, neither value changes; if
                                // only elevation fails, currentAz has already been updated.
                                Console.WriteLine("Could not decode AZ/EL:" + strAccu);
                            }
                        }
                        else
                        {
                            // Discard a 10-character line that is not a position reply.
                            strAccu = "";
                        }
                    }
                }
                else
                {
                    strAccu = strAccu + incomingBuffer[i];
                }
            }
        }


        public override void Close()
        {
            if (threadHandler!=null && threadHandler.IsAlive)
            {
                // thPoll catches the resulting ThreadAbortException and leaves its loop.
                threadHandler.Abort();
                Console.WriteLine("Stopping thPoll() thread");
            }

            Console.WriteLine("GS-232A Closing port");
            serialport.Close();
            serialport.Dispose();
        }


        void thPoll()
        {
            Console.WriteLine("thPoll() started");
            try
            {


                while (true)
                {
                    // While the port is closed the loop keeps sleeping rather than exiting, so the
                    // thread lives on until aborted.
                    if (isConnectionOpen())
                    {
                        try
                        {
                            // Clear the buffer before each query so a stale or partial line is not
                            // merged with the new reply.
                            strAccu = "";
                            // C2 requests azimuth and elevation; the answer arrives asynchronously
                            // in MyPort_DataReceived.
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
            // Checked before taking the lock, so a closed port returns false without logging or
            // waiting.
            if (!isConnectionOpen())
                return false;

            Console.WriteLine("Sending data to GS-232A controller=[" + data.Replace("\r", "") + "]");
           lock(mutTX)
            {
                try
                {
                    serialport.Write(data);
                }
                catch (Exception e)
                {
                    Console.WriteLine("GS-232A Senddata:" + e.ToString());
                    return false;
                }
            }
            // Only a write that went out returns true; a closed port or a throwing Write gives false.
            return true;
        }

        public override bool sendPosition(double azimuth, double elevation)
        {
            // Skip the move when both axes are within their hysteresis of the last set position;
            // true means no command was needed. E.g. AzHysteresis 2, last azimuth 100, new 101.5
            // with elevation also in range sends nothing.
            if (Math.Abs(lastSetAzimuth - azimuth) <= SatTrack.Properties.Settings.Default.AzHysteresis && Math.Abs(lastSetElevation - elevation) <= SatTrack.Properties.Settings.Default.ElHysteresis)
                return true;
            // Called before clamping, so the base receives the requested values, not the clamped
            // ones.
            base.sendPosition(azimuth, elevation);//save new position for comparing

            double minElevation = SatTrack.Properties.Settings.Default.MinRotorElevation;
            double maxElevation = SatTrack.Properties.Settings.Default.MaxRotorElevation;
            double minAzimuth = SatTrack.Properties.Settings.Default.MinRotorAzimuth;
            double maxAzimuth = SatTrack.Properties.Settings.Default.MaxRotorAzimuth;

            if (azimuth < minAzimuth)
                azimuth = minAzimuth;
            if (azimuth > maxAzimuth)
                azimuth = maxAzimuth;

            if (elevation < minElevation)
                elevation = minElevation;
            if (elevation > maxElevation)
                elevation = maxElevation;

            // Applied after clamping; e.g. with a maximum azimuth of 450, a request of 370 passes
            // the clamp and becomes 10.
            azimuth = azimuth % 360;

            // ToString("000") rounds and pads to three digits, so azimuth 10 and elevation 45.4
            // give W010 045 followed by CR LF.
            String command = "W" + azimuth.ToString("000") + " " + elevation.ToString("000") + "\r\n";

            return sendData(command);
        }



        public override bool sendPosition(double azimuth, double elevation, string satName, long frequencyDownlink, long frequencyUplink, SatTrack.RadioInterface.radioInterface.radioMode modeDownlink, SatTrack.RadioInterface.radioInterface.radioMode modeUplink)
        {
            // Same hysteresis, clamping and W command as the two-argument overload; satName,
            // frequencies and modes go only to the base call.
            if (Math.Abs(lastSetAzimuth - azimuth) <= SatTrack.Properties.Settings.Default.AzHysteresis && Math.Abs(lastSetElevation - elevation) <= SatTrack.Properties.Settings.Default.ElHysteresis)
                return true;
             base.sendPosition(azimuth, elevation, satName, frequencyDownlink, frequencyUplink, modeDownlink, modeUplink);//save new position for comparing

            double minElevation = SatTrack.Properties.Settings.Default.MinRotorElevation;
            double maxElevation = SatTrack.Properties.Settings.Default.MaxRotorElevation;
            double minAzimuth = SatTrack.Properties.Settings.Default.MinRotorAzimuth;
            double maxAzimuth = SatTrack.Properties.Settings.Default.MaxRotorAzimuth;

            if (azimuth < minAzimuth)
                azimuth = minAzimuth;
            if (azimuth > maxAzimuth)
                azimuth = maxAzimuth;

            if (elevation < minElevation)
                elevation = minElevation;
            if (elevation > maxElevation)
                elevation = maxElevation;

            azimuth = azimuth % 360;

            String command = "W" + azimuth.ToString("000") + " " + elevation.ToString("000") + "\r\n";

            return sendData(command);
        }

       

        
    }
}
