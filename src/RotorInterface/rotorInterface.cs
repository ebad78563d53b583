/*
 * Base class for the rotor back ends. It holds the last commanded target and the last reported
 * position, which subclasses and their threads read and write, and it gives each virtual operation
 * a default that does nothing and returns false. Subclasses call sendPosition here to record a
 * target before sending it. Each instance starts, at construction, a background thread that only
 * counts seconds while the connection is open.
 */
using SatTrack.RadioInterface;
using System;
using System.Threading;

namespace SatTrack.RotorInterface
{
    internal class rotorInterface
    {
        /// <summary>
        /// The target starts at 4711 on both axes until a sendPosition call or a subclass replaces
        /// it.
        /// </summary>
        internal double lastSetAzimuth = 4711;
        internal double lastSetElevation = 4711;
        private Thread threadRotorHandler;
        private ThreadStart tsRotorHandler;
        internal double currentAz = 0;
        internal double currentEl = 0;
        /// <summary>
        /// Set only by subclasses that track motion; the base never changes them.
        /// </summary>
        internal bool AzRotorStopped=false;
        internal bool ElRotorStopped=false;

        public rotorInterface()
        {
            if (threadRotorHandler == null || !threadRotorHandler.IsAlive)
            {
                tsRotorHandler = thRotorHandler;
                threadRotorHandler = new Thread(tsRotorHandler);
                threadRotorHandler.Priority = ThreadPriority.AboveNormal;
                threadRotorHandler.IsBackground = true;
                threadRotorHandler.Start();

            }
        }

        public virtual bool isRotorActive()
        {
            return false;
        }
        public void getSetPosition(ref double azimuth, ref double elevation)
        {
            azimuth = lastSetAzimuth;
            elevation = lastSetElevation;
        }

        public void getCurrentPosition(ref double azimuth, ref double elevation)
        {
            azimuth = currentAz;
            elevation = currentEl;
        }

        public virtual bool initCommunication(string ipAddress, int ipSendPort, int ipReceivePort)
        {
            return false;
        }

        public virtual bool initCommunication(string comPort, int baudrate)
        {
            return false;
        }

        /// <summary>
        /// Only records the target; overrides return their own send result instead of this false.
        /// </summary>
        public virtual bool sendPosition(double azimuth, double elevation)
        {
            lastSetAzimuth = azimuth;
            lastSetElevation = elevation;

            return false;
        }

        public virtual bool sendPosition(
            double azimuth,
            double elevation,
            string satName,
            long frequencyDownlink,
            long frequencyUplink,
            radioInterface.radioMode modeDownlink,
            radioInterface.radioMode modeUplink)
        {
            lastSetAzimuth = azimuth;
            lastSetElevation = elevation;

            return false;
        }


        public virtual bool isConnectionOpen()
        {
            return false;
        }

        /// <summary>
        /// Aborts the handler thread and ignores any error raised while doing so.
        /// </summary>
        public virtual void Close()
        {
            try
            {
                if (threadRotorHandler != null && threadRotorHandler.IsAlive)
                {
                    threadRotorHandler.Abort();
                }
                Console.WriteLine("Stopping thRotorHandler() thread");
            }
            catch(Exception exc)
            {

            }
        }

        public virtual bool sendData(string data)
        {
            return false;
        }

        private void thRotorHandler()
        {
            var lastTimestamp = 0L;
            Console.WriteLine("++++++++++++++++++++++++ thRotorHandler() started");

            try
            {
                while (true)
                {
                    // Counts only while isConnectionOpen is true; that check runs the subclass
                    // override on this thread.
                    if (isConnectionOpen())
                    {
                        lastTimestamp++;
                    }

                    Thread.Sleep(1000);
                }
            }
            catch (ThreadAbortException exc)
            {
                Console.WriteLine("++++++++++++++++++++++++ stopping thRotorHandler() thread");
            }
        }
    }
}
