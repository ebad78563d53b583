using System;
using System.IO.Ports;

namespace SatTrack.RadioInterface
{
    /// <summary>
    /// Yaesu FT-991A driver over CAT: ASCII commands that end in ';'. Queries are answered at once,
    /// so each exchange writes and then reads up to ';' with a time-out. VFO-A is the main VFO and
    /// VFO-B the sub VFO.
    /// </summary>
    public class RadioFT991A : radioInterface
    {
        readonly object mutTX = new object();

        SerialPort serialport = new SerialPort();

        private radioVFO selectedVFO = radioVFO.Main;
        private long lastVFOAFrequency = 0;
        private DateTime lastVFOActivity = DateTime.MinValue;

        public override bool isConnectionOpen()
        {
            return serialport.IsOpen;
        }

        public override bool initCommunication(string comPort, int baudrate)
        {
            Console.WriteLine("FT-991A init port, comport=" + comPort + ", baudrate=" + baudrate);
            try
            {
                if (isConnectionOpen())
                {
                    Console.WriteLine("FT-991A, already open");
                    return false;
                }

                serialport.PortName = comPort;
                serialport.BaudRate = baudrate;
                serialport.Handshake = Handshake.None;
                serialport.ReadTimeout = 500;
                serialport.WriteTimeout = 500;
                serialport.Open();
                return serialport.IsOpen;
            }
            catch (Exception ex)
            {
                Console.WriteLine("FT-991A, could not open port! Exception=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the Doppler thread, then closes the port.
        /// </summary>
        public override void Close()
        {
            base.Close();
            Console.WriteLine("FT-991A Closing port");
            serialport.Close();
        }

        /// <summary>
        /// Writes a command; for a query, returns the answer without its ';', else null.
        /// </summary>
        private string exchange(string command, bool query)
        {
            lock (mutTX)
            {
                try
                {
                    if (sniffer || debug) Console.WriteLine("FT-991A <- " + command);
                    if (query) serialport.DiscardInBuffer();
                    serialport.Write(command);
                    if (!query)
                        return string.Empty;
                    string answer = serialport.ReadTo(";");
                    if (sniffer || debug) Console.WriteLine("FT-991A -> " + answer);
                    return answer;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("FT-991A " + command + " " + ex.Message);
                    return null;
                }
            }
        }

        private static readonly string modeCodes = "12348CA";
        private static readonly radioMode[] modes = { radioMode.LSB, radioMode.USB, radioMode.CW, radioMode.FM, radioMode.LSBD, radioMode.USBD, radioMode.FMD };

        public override bool getFrequencyVFO()
        {
            string a = exchange("FA;", true);
            string b = exchange("FB;", true);
            string md = exchange("MD0;", true);
            if (a == null || b == null || md == null || !a.StartsWith("FA") || !b.StartsWith("FB") || !md.StartsWith("MD0"))
                return false;

            long frequencyA = long.Parse(a.Substring(2));
            // A VFO-A frequency the driver neither read nor set last means the operator turned the dial.
            if (lastVFOAFrequency != 0 && frequencyA != lastVFOAFrequency)
                lastVFOActivity = DateTime.Now;
            lastVFOAFrequency = frequencyA;
            mainVFOFrequency = frequencyA;
            subVFOFrequency = long.Parse(b.Substring(2));
            int code = modeCodes.IndexOf(md.Substring(3));
            mainVFOMode = code < 0 ? radioMode.NotDefined : modes[code];
            return true;
        }

        public override bool setFrequencyVFO(double frequency)
        {
            bool vfoA = selectedVFO == radioVFO.Main || selectedVFO == radioVFO.VFOA;
            if (vfoA)
                lastVFOAFrequency = (long)frequency;
            return exchange((vfoA ? "FA" : "FB") + ((long)frequency).ToString("D9") + ";", false) != null;
        }

        public override bool selectVFO(radioVFO vfo)
        {
            selectedVFO = vfo;
            return exchange(vfo == radioVFO.Main || vfo == radioVFO.VFOA ? "VS0;" : "VS1;", false) != null;
        }

        public override bool swapMainSubVFO()
        {
            // The swap moves VFO-A without the operator; the next read is not dial activity.
            lastVFOAFrequency = 0;
            return exchange("SV;", false) != null;
        }

        /// <summary>
        /// Sets the mode of the VFO last selected; a mode the rig lacks returns false.
        /// </summary>
        public override bool setModeVFO(radioMode mode)
        {
            int index = Array.IndexOf(modes, mode);
            if (index < 0)
                return false;
            return exchange("MD0" + modeCodes[index] + ";", false) != null;
        }

        public override int timeSinceVFOActivity()
        {
            return (int)Math.Min(int.MaxValue, (DateTime.Now - lastVFOActivity).TotalMilliseconds);
        }
    }
}
