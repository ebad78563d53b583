/*
 * Base rig controller that keeps a radio's downlink and uplink VFOs Doppler-corrected while
 * tracking a satellite transponder. The constructor starts a background loop that reads the rig.
 * The loop treats any retuning of the receive VFO as a new satellite downlink, derives the
 * matching uplink from the transponder pair, and writes either frequency back when it drifts
 * beyond a per-mode tolerance. Callers supply Doppler shifts through setDoppler, the transponder
 * through setTransponderForSatellite, and allow writes through sendUpdates. Rig subclasses
 * override the virtual VFO methods, which here return fixed values. myLock keeps multi-step
 * select-then-write sequences from interleaving between caller threads and the loop.
 */
using System;
using System.Linq;
using System.Threading;

namespace SatTrack.RadioInterface {
    public class radioInterface {
        public enum radioMode { LSB, USB, CW, FM, LSBD, USBD, FMD, DV, NotDefined, Auto }; // DV is only used for IC9100
        public enum radioVFO { Main, Sub, VFOA, VFOB, unknown };

        public bool debug = false;
        public bool sniffer = false;
        public bool showEnterExit = false;
        /// <summary>
        /// The transponder* pair is the fixed reference set by setTransponderForSatellite, while
        /// the sat* pair is the live frequency at the satellite that the loop moves as the operator
        /// tunes.
        /// </summary>
        public long transponderDownlinkFrequency = 0;
        public long transponderUplinkFrequency = 0;
        public bool invertingTransponder = false;
        public bool isSplit = false;
        /// <summary>
        /// Rig frequency equals satellite frequency minus Doppler. For example,
        /// satDownlinkFrequency 145,900,000 with dopplerDownlink 3,000 puts the receive VFO at
        /// 145,897,000.
        /// </summary>
        public long satDownlinkFrequency = 0;
        public long satUplinkFrequency = 0;
        /// <summary>
        /// The loop reads mainVFOFrequency right after calling getFrequencyVFO, so rig overrides
        /// are what keep these two fields current.
        /// </summary>
        public long mainVFOFrequency = 0;
        public long subVFOFrequency = 0;
        public long dopplerDownlink = 0;
        public long dopplerUplink = 0;
        public long offsetUplink = 0;
        public radioMode mainVFOMode = radioMode.NotDefined;
        public radioMode subVFOMode = radioMode.NotDefined;
        private Thread threadRadioHandler;
        private ThreadStart tsRadioHandler;

        /// <summary>
        /// This starts false, so the loop only reads the rig and never writes to it until
        /// sendUpdates(true) is called.
        /// </summary>
        private bool sendUpdatesToRadio = false;
        /// <summary>
        /// This starts true, so the first loop pass that passes the activity check resynchronises
        /// lastRXFrequency and the uplink baseline from the rig.
        /// </summary>
        private bool transponderUpdated = true;
        private long lastRXFrequency = 0;  // used for not to repeatedly send commands to the radio

        /// <summary>
        /// This is held around every multi-step VFO sequence, because selecting a VFO and then
        /// writing to it must not be split by another thread's selection.
        /// </summary>
        internal Object myLock = new Object();

        /// <summary>
        /// Every new instance starts its own background loop. Because the thread is a background
        /// thread, it does not keep the process alive.
        /// </summary>
        public radioInterface() {
            if ((threadRadioHandler == null) || !threadRadioHandler.IsAlive) {
                tsRadioHandler = new ThreadStart(this.thRadioHandler);
                threadRadioHandler = new Thread(tsRadioHandler);
                threadRadioHandler.Priority = ThreadPriority.AboveNormal;
                threadRadioHandler.IsBackground = true;
                threadRadioHandler.Start();
            }
        }

        // Virtual functions, implemented in the different rig implementations
        virtual public bool initCommunication(string comPort, int baudrate) { return false; }
        virtual public bool isConnectionOpen() { return false; }
        /// <summary>
        /// Aborting raises ThreadAbortException inside thRadioHandler, and its catch block ends the
        /// loop. Any exception thrown here is swallowed.
        /// </summary>
        virtual public void Close() {
            try {
                if ((threadRadioHandler != null) && threadRadioHandler.IsAlive)
                    threadRadioHandler.Abort();
                Console.WriteLine("Stopping thRadioHandler() thread");
            } catch (Exception) { }
        }
        /// <summary>
        /// This only gates writes to the rig. Reading the rig and recomputing the satellite
        /// frequencies continue either way.
        /// </summary>
        public void sendUpdates(bool enable) { sendUpdatesToRadio = enable; }
        public bool isRadioUpdating() { return sendUpdatesToRadio; }
        /// <summary>
        /// The loop acts only when this exceeds 1000. With this default of exactly 1000, the loop
        /// never reads or writes the rig and only copies mainVFOFrequency into
        /// satDownlinkFrequency.
        /// </summary>
        virtual public int timeSinceVFOActivity() { return 1000; }
        virtual public bool getRITFrequency() { return true; }
        virtual public bool setRITFrequency(int frequency) { return true; }
        virtual public bool voiceMessage(int message) { return true; }
        virtual public bool getRITSetting() { return true; }
        virtual public bool waitForRX() { return true; }

        /// <summary>
        /// There is no lock here. The loop copies both values into locals at the start of each
        /// pass.
        /// </summary>
        public void setDoppler(Int64 downlink, long uplink) {
            dopplerDownlink = downlink;
            dopplerUplink = uplink;
        }
        public void setUplinkOffset(Int64 offsetUplink) {
            this.offsetUplink = offsetUplink;
        }

        // Somewhat generic for the FT-2000 and FT-991a, might actually be generic for all FT-series
        public bool setTransponderForSatellite(Int64 downlink, Int64 uplink, Int64 offsetUplink, bool inverting, bool isSplit) {
            // res ends up holding only the result of the last rig call made. Earlier failures are
            // logged to the console but do not change the return value.
            bool res = true;
            lock (myLock) {
                if (showEnterExit) Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::===== setTransponderForSatellite Enter");
                transponderDownlinkFrequency = downlink;
                transponderUplinkFrequency = uplink;
                invertingTransponder = inverting;
                this.offsetUplink = offsetUplink;
                this.isSplit = isSplit;
                // The live satellite frequencies are reset to the transponder reference, which
                // discards any earlier tuning by the operator.
                satDownlinkFrequency = downlink;
                satUplinkFrequency = uplink;
                if (!isSplit) {
                    res = getFrequencyVFO();
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, getFrequencyVFO 1");
                    // If the main VFO is more than 10 MHz away from the downlink, for example main
                    // on 435 MHz while the downlink is 145.9 MHz, the VFOs are swapped so that
                    // main is on the downlink band. The frequencies are then read again.
                    if ((transponderDownlinkFrequency > 0) &&
                        (Math.Abs(mainVFOFrequency - transponderDownlinkFrequency) > 10000000)) {
                        swapMainSubVFO();
                        res = getFrequencyVFO();
                        if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, getFrequencyVFO 2");
                    }
                }
                // Set VFO B to uplink
                if (!isSplit && (satUplinkFrequency > 0)) {
                    res = selectVFO(radioVFO.Sub);
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, selectVFO 1");
                    res = setFrequencyVFO(satUplinkFrequency - dopplerUplink);
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, setFrequencyVFO 1");
                    res = selectVFO(radioVFO.Main);
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, selectVFO 2");
                }

                // Set VFO B to uplink
                if (isSplit && (satUplinkFrequency > 0)) {
                    res = selectVFO(radioVFO.VFOB);
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, selectVFO 3");
                    res = setFrequencyVFO(satUplinkFrequency - dopplerUplink);
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, setFrequencyVFO 2");
                    res = selectVFO(radioVFO.VFOA);
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, selectVFO 4");
                }
                if (satDownlinkFrequency > 0) {
                    // This writes to whichever VFO is currently selected. When an uplink was set
                    // above, that is Main or VFOA.
                    res = setFrequencyVFO(satDownlinkFrequency - dopplerDownlink);
                    if (!res) Console.WriteLine("+++++ Error setTransponderForSatellite, setFrequencyVFO 3");
                    // Recording what was just written means the loop does not mistake it for the
                    // operator retuning.
                    lastRXFrequency = satDownlinkFrequency - dopplerDownlink;
                }
                // This makes the loop re-read the rig and reset its baselines on its next pass.
                transponderUpdated = true;
                if (showEnterExit) Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::===== setTransponderForSatellite Exit");
            }
            return res;
        }
        /// <summary>
        /// This selects the receive VFO, VFOA in split and Main otherwise, and sets the mode on it.
        /// </summary>
        public void setDownlinkRadioMode(radioMode modeDownlink, bool split) {
            lock (myLock) {
                if (showEnterExit) Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::===== setDownlinkRadioMode Enter");
                if (!selectVFO(split ? radioVFO.VFOA : radioVFO.Main)) Console.WriteLine("+++++ Error Error setDownlinkRadioMode, selectVFO");
                if (!setModeVFO(modeDownlink)) Console.WriteLine("+++++ Error setDownlinkRadioMode, setModeVFO");
                if (showEnterExit) Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::===== setDownlinkRadioMode Exit");
            }
        }
        /// <summary>
        /// This selects the transmit VFO, VFOB in split and Sub otherwise, sets the mode on it, and
        /// leaves that VFO selected.
        /// </summary>
        public void setUplinkRadioMode(radioMode modeUplink, bool split) {
            lock (myLock) {
                if (showEnterExit) Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::===== setUplinkRadioMode Enter");
                if (!selectVFO(split ? radioVFO.VFOB : radioVFO.Sub)) Console.WriteLine("+++++ Error setUplinkRadioMode, selectVFO");
                if (!setModeVFO(modeUplink)) Console.WriteLine("+++++ Error setUplinkRadioMode, setModeVFO");
                if (showEnterExit) Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::===== setUplinkRadioMode Exit");
            }
        }
        /// <summary>
        /// These defaults report success without touching any rig, so the base class behaves as a
        /// silent no-op radio.
        /// </summary>
        virtual public bool swapMainSubVFO() { return true; }
        virtual public bool activateSatelliteMode(bool enable) { return true; }
        virtual public bool activateSplit(bool enable) { return true; }
        virtual public bool selectVFO(radioVFO vfo) { return true; }
        virtual public bool getFrequencyVFO() { return true; }
        virtual public bool setFrequencyVFO(double frequency) { return true; }
        virtual public bool getModeVFO() { return true; }
        virtual public bool setModeVFO(radioMode mode) { return true; }

        /// <summary>
        /// Calculates the Doppler corrected downlink and uplink frequencies, and calls the rig
        /// to set these frequencies.
        /// </summary>
        private void thRadioHandler() {
            int counter = 0;
            // This holds the last uplink frequency written to the rig. It is compared against each
            // new value to suppress writes for small changes.
            long subVFOFrequencyPrevious = 0;
            // This persists across passes. For modes missing from the switch (NotDefined, Auto),
            // it keeps its previous value, which is 0 before any match, so any difference at all
            // triggers a write.
            long maxFrequencyDelta = 0;

            Console.WriteLine("++++++++++++++++++++++++ thRadioHandler() started");
            try {
                while (true) {
                    counter++;
                    // In sniffer mode, and while the connection is closed, no rig traffic happens
                    // and the loop only sleeps.
                    if (!sniffer && isConnectionOpen()) {
                        long downlinkDoppler = dopplerDownlink;
                        long uplinkDoppler = dopplerUplink;

                        // Don't send updates to the rig, if the user just changed the frequency
                        if (timeSinceVFOActivity() > 1000) {
                            // Reading the rig and taking it as the operator's tuning must not interleave with
                            // setTransponderForSatellite, or a frequency read before the transponder was set
                            // replaces the satellite downlink.
                            lock (myLock) {
                                // In split mode the rig is read only when a new transponder
                                // arrives, so mainVFOFrequency otherwise reflects the last value
                                // written.
                                if (!isSplit) {
                                    if (!getFrequencyVFO()) Console.WriteLine("+++++ Error thRadioHandler, getFrequencyVFO 1");
                                }

                                // new transponder
                                if (transponderUpdated) {
                                    transponderUpdated = false;
                                    // get the main VFO frequency from the rig to get the mode set back
                                    if (!getFrequencyVFO()) Console.WriteLine("+++++ Error thRadioHandler, getFrequencyVFO 2");
                                    // Setting these baselines to the values just read makes the
                                    // change check below see no change on this pass.
                                    lastRXFrequency = mainVFOFrequency;
                                    subVFOFrequencyPrevious = subVFOFrequency;
                                }

                                switch (mainVFOMode) {
                                    case radioMode.LSB:
                                    case radioMode.USB:
                                        maxFrequencyDelta = Properties.Settings.Default.MaxDeltaSSB;
                                        break;
                                    case radioMode.LSBD:
                                    case radioMode.USBD:
                                        maxFrequencyDelta = Properties.Settings.Default.MaxDeltaSSBD;
                                        break;
                                    case radioMode.CW:
                                        maxFrequencyDelta = Properties.Settings.Default.MaxDeltaCW;
                                        break;
                                    case radioMode.FM:
                                    case radioMode.FMD:
                                    case radioMode.DV:
                                        maxFrequencyDelta = Properties.Settings.Default.MaxDeltaFM;
                                        break;
                                }

                                // Detect external downlink change
                                if (lastRXFrequency != mainVFOFrequency) {
                                    lastRXFrequency = mainVFOFrequency;
                                    satDownlinkFrequency = mainVFOFrequency + downlinkDoppler;
                                } else {
                                    // In split mode the downlink is pinned to the transponder
                                    // reference plus offsetUplink, whatever the tuning.
                                    if (isSplit) {
                                        satDownlinkFrequency = transponderDownlinkFrequency;
                                        satDownlinkFrequency += offsetUplink;
                                    }

                                    // A write happens only when Doppler drift exceeds the
                                    // tolerance. For example, lastRXFrequency 145,897,000 against
                                    // a target of 145,896,800 is a drift of 200, which is written
                                    // only if maxFrequencyDelta is below 200.
                                    if (sendUpdatesToRadio &&
                                    Math.Abs(lastRXFrequency - (satDownlinkFrequency - downlinkDoppler)) > maxFrequencyDelta) {
                                        lastRXFrequency = satDownlinkFrequency - downlinkDoppler;
                                        Console.WriteLine("Setting VFOA to " + lastRXFrequency.ToString("0,########") + " Hz");
                                        if (!setFrequencyVFO(lastRXFrequency))
                                            Console.WriteLine("+++++ Error thRadioHandler, setFrequencyVFO 1");
                                        // This keeps the next rig reading equal to
                                        // lastRXFrequency, so the loop's own write is not treated
                                        // as operator tuning.
                                        mainVFOFrequency = lastRXFrequency;
                                    }
                                }
                            }

                            if (transponderUplinkFrequency > 0) {
                                // The uplink follows the downlink's distance from the
                                // transponder's reference downlink. Example: reference downlink
                                // 145,900,000 and satellite downlink 145,901,000 give diff -1,000,
                                // so a 435,600,000 reference uplink becomes 435,599,000 on an
                                // inverting transponder and 435,601,000 on a normal one.
                                long diff = transponderDownlinkFrequency - satDownlinkFrequency;
                                satUplinkFrequency = transponderUplinkFrequency + (invertingTransponder ? diff : -diff);
                                if (!isSplit) {
                                    // Without split the offset is added once. In split it is added
                                    // twice, because the downlink already carries it. With an
                                    // inverting transponder and offset 500, the diff is -500, so
                                    // the uplink becomes reference - 500 + 1000 = reference + 500.
                                    satUplinkFrequency += offsetUplink;
                                }
                                if (isSplit) {
                                    satUplinkFrequency += 2 * offsetUplink;
                                }

                                // The uplink rig frequency is computed even when writes are
                                // disabled, so subVFOFrequency always shows the current target.
                                subVFOFrequency = satUplinkFrequency - uplinkDoppler;
                                if (sendUpdatesToRadio && Math.Abs(subVFOFrequencyPrevious - subVFOFrequency) > maxFrequencyDelta) {
                                    // The uplink VFO is selected, written and then deselected
                                    // under the lock, so a caller's downlink write cannot land on
                                    // the uplink VFO.
                                    lock (myLock) {
                                        if (!selectVFO(isSplit ? radioVFO.VFOB : radioVFO.Sub)) Console.WriteLine("+++++ Error thRadioHandler, selectVFO 3");
                                        if (!setFrequencyVFO(subVFOFrequency)) Console.WriteLine("+++++ Error thRadioHandler, setFrequencyVFO 3");
                                        Console.WriteLine("Setting VFOB to " + subVFOFrequency.ToString("0,########") + " Hz");
                                        if (!selectVFO(isSplit ? radioVFO.VFOA : radioVFO.Main)) Console.WriteLine("+++++ Error thRadioHandler, selectVFO 4");
                                    }
                                    // The baseline moves only when a write happens, so small
                                    // drifts add up until they pass the tolerance.
                                    subVFOFrequencyPrevious = subVFOFrequency;
                                }
                            }
                            // Together with the 50 ms sleep below, an active pass repeats about
                            // every 800 ms.
                            Thread.Sleep(750);
                        } else {
                            // While the operator is tuning, the satellite downlink follows the
                            // last rig reading without any new rig traffic.
                            satDownlinkFrequency = mainVFOFrequency + downlinkDoppler;
                        }
                    }

                    // This short sleep is the polling interval whenever no active pass runs.
                    Thread.Sleep(50);
                }
            } catch (ThreadAbortException) {
                Console.WriteLine("++++++++++++++++++++++++ stopping thRadioHandler() thread");
            }
        }
    }
}
