/*
 * Main reads the station position from saved settings and loads every satellite through
 * loadSatellites. When the second argument matches a loaded satellite, it also sets up that
 * satellite's transponder data, rotor, radio, ACLog link and a radar window. A one-second WinForms
 * timer then recalculates all satellites and pushes the tracked one's azimuth, elevation and
 * Doppler offsets to whichever devices exist. Application.Run blocks until the planner closes, and
 * the devices are then released. The timer closure reads locals that are all fixed before
 * timer.Start.
 */
using SatTrack.Properties;
using SatTrack.RadioInterface;
using SatTrack.RotorInterface;
using SGPdotNET.CoordinateSystem;
using SGPdotNET.Observation;
using SGPdotNET.TLE;
using SGPdotNET.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SatTrack
{
    /// <summary>
    /// Loads a TLE file, opens the pass planner and, for a named satellite, its live radar, and
    /// once a second drives rotor, radio and ACLog from the tracked satellite's position.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Dividing RangeRate by this in the timer gives the fractional Doppler factor, which is
        /// unitless when both are in km/s.
        /// </summary>
        private const double SpeedOfLightKmPerSecond = 299792.458;

        [STAThread]
        public static int Main(string[] args)
        {
            // Without a TLE path nothing is opened; the usage line is printed and the exit code is
            // 1.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: SatTrack.exe <TLE file> [<name of the satellite to track>]");
                return 1;
            }
            string trackName = args.Length > 1 ? args[1] : string.Empty;

            // The altitude setting is divided by 1000, so 250 becomes 0.25, the kilometre altitude
            // that GeodeticCoordinate takes.
            GroundStation groundStation = new GroundStation(new GeodeticCoordinate(
                Angle.FromDegrees(Settings.Default.StationLatitude),
                Angle.FromDegrees(Settings.Default.StationLongitude),
                Settings.Default.StationAltitude / 1000.0));

            List<SatInfo> listSatInfo = loadSatellites(args[0], groundStation);

            // The alarm timer runs on a thread-pool thread; the message box is posted to the UI
            // thread and shown once the message loop runs.
            WindowsFormsSynchronizationContext ui = new WindowsFormsSynchronizationContext();
            PassAlarms alarms = new PassAlarms();
            alarms.eventAOSAlarm += (sender, e) => ui.Post(_ => MessageBox.Show(
                e._name + " AOS at " + e._alarmtime.ToString("HH:mm:ss") + "z", "Pass alarm"), null);

            FormPassPlanner planner = new FormPassPlanner(groundStation, trackName, trackName, listSatInfo, alarms);
            // Find returns the first satellite whose name matches exactly, or null; null skips
            // every device branch below and the tracking half of each tick.
            SatInfo tracked = listSatInfo.Find(s => s.GetName() == trackName);
            rotorInterface rotor = null;
            radioInterface radio = null;
            ACLog aclog = null;
            TransponderData transponder = null;
            // If no transponder entry is found, these keep zero and NotDefined, and the rotor and
            // ACLog still receive them.
            long downlink = 0, uplink = 0;
            radioInterface.radioMode modeDownlink = radioInterface.radioMode.NotDefined, modeUplink = radioInterface.radioMode.NotDefined;
            if (tracked != null)
            {
                transponder = new Transponder().getTransponder(trackName);
                if (transponder != null)
                {
                    downlink = transponder.frequencyDownlink;
                    uplink = transponder.frequencyUplink;
                    modeDownlink = transponder.modeDownlink;
                    modeUplink = transponder.modeUplink;
                }

                if (Settings.Default.RotorType.Length > 0)
                {
                    // Each controller overrides only the initCommunication it uses.
                    rotor = (rotorInterface)Activator.CreateInstance(Type.GetType("SatTrack.RotorInterface." + Settings.Default.RotorType, true));
                    // If the serial form returns false, the IP form is tried; rotor is kept
                    // whatever that second call returns, so sendPosition is still called each
                    // tick.
                    if (!rotor.initCommunication(Settings.Default.RotorComPort, Settings.Default.RotorBaudrate))
                        rotor.initCommunication(Settings.Default.RotorIPAddress, Settings.Default.RotorSendPort, Settings.Default.RotorReceivePort);
                }

                // A radio is only opened when there is both transponder data and a configured COM
                // port.
                if (transponder != null && Settings.Default.RadioComPort.Length > 0)
                {
                    radio = new RadioFT991A();
                    radio.initCommunication(Settings.Default.RadioComPort, Settings.Default.RadioBaudrate);
                    radio.setTransponderForSatellite(downlink, uplink, transponder.offsetUplink,
                        transponder.transponder == TransponderData.transponderMode.Inverting, transponder.isSplit());
                    // The downlink's VFO is selected last, as the Doppler loop expects.
                    radio.setUplinkRadioMode(modeUplink, transponder.isSplit());
                    radio.setDownlinkRadioMode(modeDownlink, transponder.isSplit());
                    radio.sendUpdates(true);
                }

                aclog = new ACLog();

                // A manual start position lets the Shown handler place the radar flush against the
                // planner's right edge.
                Form radarForm = new Form { Text = trackName, ClientSize = new Size(500, 500), StartPosition = FormStartPosition.Manual };
                radarForm.Controls.Add(new RadarControl(groundStation, trackName, trackName, -1, alarms, listSatInfo) { Dock = DockStyle.Fill });
                planner.Shown += (sender, e) =>
                {
                    radarForm.Location = new Point(planner.Right, planner.Top);
                    // Show(planner) makes the radar an owned window of the planner, placed once
                    // the planner has its on-screen bounds.
                    radarForm.Show(planner);
                };
            }

            // This is the WinForms timer, so Tick runs on the UI thread and only starts firing
            // once Application.Run pumps messages.
            Timer timer = new Timer { Interval = 1000 };
            timer.Tick += (sender, e) =>
            {
                // All entries are refreshed, not just the tracked one, so every SatInfo stays
                // current each second.
                foreach (SatInfo satInfo in listSatInfo)
                    satInfo.reCalculate(groundStation, 24);
                if (tracked == null || tracked.observation == null)
                    return;

                double azimuth = tracked.observation.Azimuth.Degrees;
                double elevation = tracked.observation.Elevation.Degrees;
                rotor?.sendPosition(azimuth, elevation, trackName, downlink, uplink, modeDownlink, modeUplink);
                // aclog is always set when tracked is non-null, so no null check is needed here.
                aclog.sendData(trackName, downlink, uplink, modeDownlink, modeUplink, azimuth, elevation, tracked);
                // Range rate is positive while the satellite recedes: the rig then receives
                // below and transmits above the nominal frequencies.
                double factor = tracked.observation.RangeRate / SpeedOfLightKmPerSecond;
                // Worked example: at +5 km/s the factor is about 1.668e-5. A 435,000,000 Hz
                // downlink gives about 7255, and a 145,900,000 Hz uplink gives about -2433. The
                // long casts truncate toward zero.
                radio?.setDoppler((long)(downlink * factor), (long)(-uplink * factor));
            };
            timer.Start();

            Application.Run(planner);

            // The timer is stopped first so that no tick runs against a device that has already
            // been closed.
            timer.Stop();
            rotor?.Close();
            radio?.Close();
            aclog?.clearData();
            aclog?.close();
            return 0;
        }

        /// <summary>
        /// Reads a TLE file, three lines a satellite (name, line 1, line 2), and computes each
        /// satellite's passes once, since the planner and the radars read futurePasses at once.
        /// </summary>
        public static List<SatInfo> loadSatellites(string tleFile, GroundStation groundStation)
        {
            string[] lines = File.ReadAllLines(tleFile).Where(l => l.Trim().Length > 0).ToArray();
            List<SatInfo> listSatInfo = new List<SatInfo>();
            // A trailing group of one or two lines is ignored; for example, 7 lines yield two
            // satellites.
            for (int i = 0; i + 2 < lines.Length; i += 3)
            {
                SatInfo satInfo = new SatInfo(0);
                satInfo.satellite = new Satellite(new Tle(lines[i], lines[i + 1], lines[i + 2]));
                satInfo.reCalculate(groundStation, 24);
                listSatInfo.Add(satInfo);
            }
            return listSatInfo;
        }
    }
}
