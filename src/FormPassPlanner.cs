/*
 * Shows a scrollable grid of radar views, with one row for each non-geostationary satellite that
 * has predicted passes and one column for each of its passes, and remembers where the window was
 * placed. The constructor stores the ground station, the satellite list and the alarms. Load first
 * restores the saved bounds and then builds the grid from that data. Move, resize and close events
 * all call saveWindow, which does nothing until Load sets initDone.
 */
using SGPdotNET.Observation;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SatTrack
{
    public partial class FormPassPlanner : Form
    {
        /// <summary>
        /// Guards saveWindow: the Location and Size assignments in Load raise LocationChanged and
        /// SizeChanged, and without this flag they would overwrite the saved settings before the
        /// restore has finished.
        /// </summary>
        private bool initDone = false;
        private List<SatInfo> listSatInfo;
        private string strNameViewingSatellite;

        private PassAlarms passalarms;
        private GroundStation groundStation;
        private string strNameTrackingSatellite;

        /// <summary>
        /// The satellite list and the alarms object are kept as given and handed on to every
        /// RadarControl that Load creates.
        /// </summary>
        public FormPassPlanner(SGPdotNET.Observation.GroundStation groundStation, string strNameViewingSatellite, string strNameTrackingSatellite, List<SatInfo> listSatInfo, PassAlarms passalarms)
        {
            this.listSatInfo = listSatInfo;
            this.strNameViewingSatellite = strNameViewingSatellite;

            this.strNameTrackingSatellite = strNameTrackingSatellite;
            this.groundStation = groundStation;

            this.passalarms = passalarms;

            InitializeComponent();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // This style makes Windows paint the form and its many child radar controls
                // off-screen together, which reduces flicker while the grid scrolls or redraws.
                cp.ExStyle |= 0x02000000; // Turn on WS_EX_COMPOSITED
                return cp;
            }
        }

        private void FormPassPlanner_Load(object sender, EventArgs e)
        {
            // Any failure while reading or applying the saved bounds is swallowed, leaving the
            // designer's default placement; Maximized is checked before Minimized, so if both
            // flags were saved, maximized wins.
            try
            {
                if (Properties.Settings.Default.PassPlannerMaximized)
                {
                    this.Location = Properties.Settings.Default.PassPlannerLocation;
                    this.WindowState = FormWindowState.Maximized;
                    this.Size = Properties.Settings.Default.PassPlannerSize;
                }
                else if (Properties.Settings.Default.PassPlannerMinimized)
                {
                    this.Location = Properties.Settings.Default.PassPlannerLocation;
                    this.WindowState = FormWindowState.Minimized;
                    this.Size = Properties.Settings.Default.PassPlannerSize;
                }
                else
                {
                    this.Location = Properties.Settings.Default.PassPlannerLocation;
                    Size = Properties.Settings.Default.PassPlannerSize;
                }
            }
            catch (Exception)
            {
            }

            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            tlpView.Controls.Clear();


            int rowNum = 0;
            foreach (SatInfo satellite in listSatInfo)
            {
                // The column count only ever grows and ends at the largest pass count of any
                // satellite; for example, satellites with 3, 7 and 5 passes give 7 columns, and
                // shorter rows leave their trailing cells empty.
                if(satellite.futurePasses != null && tlpView.ColumnCount < satellite.futurePasses.Count)
                {
                    tlpView.ColumnCount = satellite.futurePasses.Count;
                }

                if (satellite != null && satellite.futurePasses != null && !satellite.isGeoSync)
                {
                    for (int i = 0; i < satellite.futurePasses.Count; i++)
                    {
                        // The pass index i tells the control which of the satellite's future
                        // passes to draw, matching the column it is placed in.
                        RadarControl radarcontrol = new RadarControl(groundStation, satellite.GetName(), strNameTrackingSatellite, i, passalarms, listSatInfo);
                        radarcontrol.Width = 250;
                        radarcontrol.Height = 250;
                        radarcontrol.Margin = new Padding(left: 1, top: 1, right: 1, bottom: 0);
                        tlpView.Controls.Add(radarcontrol, i, rowNum);
                    }
                    // Only non-geostationary satellites with predictions take a row, so rows have
                    // no gaps.
                    rowNum++;
                }
            }

            initDone = true;
        }

        private void saveWindow()
        {
            if (!initDone)
            {
                return;
            }
            if (this.WindowState == FormWindowState.Maximized)
            {
                // RestoreBounds holds the window's normal-state bounds, so the stored location and
                // size stay usable for the next Load even when the window is maximized or
                // minimized.
                Properties.Settings.Default.PassPlannerLocation = RestoreBounds.Location;
                Properties.Settings.Default.PassPlannerSize = RestoreBounds.Size;
                Properties.Settings.Default.PassPlannerMaximized = true;
                Properties.Settings.Default.PassPlannerMinimized = false;
            }
            else if (this.WindowState == FormWindowState.Normal)
            {
                Properties.Settings.Default.PassPlannerLocation = this.Location;
                Properties.Settings.Default.PassPlannerSize = this.Size;
                Properties.Settings.Default.PassPlannerMaximized = false;
                Properties.Settings.Default.PassPlannerMinimized = false;
            }
            else
            {
                Properties.Settings.Default.PassPlannerLocation = this.RestoreBounds.Location;
                Properties.Settings.Default.PassPlannerSize = RestoreBounds.Size;
                Properties.Settings.Default.PassPlannerMaximized = false;
                Properties.Settings.Default.PassPlannerMinimized = true;
            }

            // This runs on every move or resize event, so the settings are written again and again
            // while the window is being dragged or resized.
            Properties.Settings.Default.Save();
        }

        private void FormPassPlanner_FormClosing(object sender, FormClosingEventArgs e)
        {
            saveWindow();
        }

        private void FormPassPlanner_SizeChanged(object sender, EventArgs e)
        {
            saveWindow();
        }

        private void FormPassPlanner_LocationChanged(object sender, EventArgs e)
        {
            saveWindow();
        }

        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            
        }
    }
}
