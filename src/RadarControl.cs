/*
 * Draws a round sky chart for one satellite as seen from the ground station: the outer rim is the
 * horizon, the center is straight up, north is at the top and east on the right. Each paint draws
 * the fixed background and then one of two layers: the live view with the current position, next
 * or active pass and countdown, or a chosen future pass picked by showSpecific. A one-second timer
 * refreshes timeAOS from the satellite's pass list and repaints, so the countdowns move. The same
 * timeAOS and satellite name key the alarms that the right-click menu sets or clears through
 * PassAlarms. An alarm clock is drawn when that pass has an alarm.
 */
using SGPdotNET.CoordinateSystem;
using SGPdotNET.Observation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SatTrack
{
    public class RadarControl : Control
    {
        bool debugShowPerformance = false;
        private Timer timer1;
        private IContainer components;
        /// <summary>
        /// Name of the satellite this radar shows; it selects sat from listSatInfo and keys every
        /// alarm set or checked here.
        /// </summary>
        public string strNameViewingSatellite;
        /// <summary>
        /// Name of the satellite being actively tracked; when it matches the shown satellite, the
        /// track and name are drawn green.
        /// </summary>
        public string strNameTrackingSatellite;
        /// <summary>
        /// -1 selects the live view; any other value is an index into the satellite's futurePasses
        /// and listTracks for the pass to show.
        /// </summary>
        private int showSpecific = -1;
        private ContextMenuStrip ctxRadarControl;
        private ToolStripMenuItem SetAlarmForPass;
        private ToolStripMenuItem ClearAllAlarms;
        /// <summary>
        /// Start of the pass on display; together with strNameViewingSatellite it forms the
        /// AlarmEntry used by the menu handlers and by the alarm-clock check in RadarControl_Paint.
        /// </summary>
        public DateTime timeAOS;
        private ToolStripMenuItem ClearThisPassAlarm;
        private ToolStripSeparator toolStripSeparator1;

        private PassAlarms alarmHandler;
        private List<SatInfo> listSatInfo;
        private bool forceUpdate = true;

        private GroundStation groundstation;
        /// <summary>
        /// Entry from listSatInfo whose name matches strNameViewingSatellite; while it is null, the
        /// timer and both drawing layers return without doing anything.
        /// </summary>
        private SatInfo sat;

        /// <summary>
        /// Sets only the alarm handler and showSpecific, so sat, groundstation and listSatInfo stay
        /// null and the menu click handlers are not attached; only the background is drawn.
        /// </summary>
        public RadarControl(PassAlarms passalarms)
        {
            this.alarmHandler = passalarms;
            this.showSpecific = -1;
            this.InitializeComponent();
            // Double buffering draws each frame off screen first, so the once-per-second repaint
            // appears in one step.
            this.DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Adds an alarm for the pass currently in timeAOS, then repaints so the alarm clock
        /// appears.
        /// </summary>
        void menuitemSetAlarmPass_Click(object sender, EventArgs e)
        {
            AlarmEntry alarm = new AlarmEntry(this.timeAOS, this.strNameViewingSatellite);
            alarmHandler.Add(alarm);
            Invalidate();
        }

        /// <summary>
        /// Removes only the alarm matching timeAOS; other alarms for this satellite stay.
        /// </summary>
        void menuitemClearThisAlarm_Click(object sender, EventArgs e)
        {
            AlarmEntry alarm = new AlarmEntry(this.timeAOS, this.strNameViewingSatellite);
            alarmHandler.Delete(alarm);
            Invalidate();
        }

        /// <summary>
        /// Removes every alarm stored under this satellite's name, whatever its pass time.
        /// </summary>
        void menuitemClearAllAlarms_Click(object sender, EventArgs e)
        {
            alarmHandler.Delete(strNameViewingSatellite);
            Invalidate();
        }

        /// <summary>
        /// Main constructor. listSatInfo must contain a satellite with the given name, because the
        /// lookup result is read right away when choosing timeAOS.
        /// </summary>
        public RadarControl(GroundStation groundstation, string strNameViewingSatellite, string strNameTrackingSatellite, int showSpecific, PassAlarms alarmHandler, List<SatInfo> listSatInfo)
        {

            this.alarmHandler = alarmHandler;
            this.listSatInfo = listSatInfo;


            this.groundstation = groundstation;
            this.strNameViewingSatellite = strNameViewingSatellite;
            this.strNameTrackingSatellite = strNameTrackingSatellite;
            this.showSpecific = showSpecific;
            // Find returns null when no name matches, and the pass checks below read
            // sat.futurePasses without a null test.
            this.sat = listSatInfo.Find(x => x.GetName() == strNameViewingSatellite);


            this.InitializeComponent();
            this.DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            // timeAOS comes from the requested pass when showSpecific is a valid index, otherwise
            // from the first pass, otherwise from a fixed time so the alarm key still has a value.
            // Example: showSpecific 2 with 5 passes uses pass 2; showSpecific 7 with 5 passes
            // falls back to pass 0.
            if (this.sat.futurePasses != null && showSpecific != -1 && this.sat.futurePasses.Count > showSpecific)
            {
                this.timeAOS = this.sat.futurePasses[showSpecific].Start;
            }
            else if (this.sat.futurePasses != null && this.sat.futurePasses.Count > 0)
            {
                this.timeAOS = this.sat.futurePasses[0].Start;
            }
            else
            {
                this.timeAOS = new DateTime(2100, 1, 1, 0, 0, 0);
            }

            // add contextmenu entries for explicit alarm set/clear:
            ctxRadarControl.Items["SetAlarmForPass"].Click += new System.EventHandler(menuitemSetAlarmPass_Click);
            // Items are looked up by the Name strings assigned in InitializeComponent, so renaming
            // an item there breaks these lookups.
            ctxRadarControl.Items["ClearAllAlarms"].Click += new System.EventHandler(menuitemClearAllAlarms_Click);
            ctxRadarControl.Items["ClearThisPassAlarm"].Click += new System.EventHandler(menuitemClearThisAlarm_Click);
            // MouseUp refreshes the menu item states before the menu opens.
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.radar_MouseUp);
        }
        /// <summary>
        /// Enables either Set or Clear for this pass, depending on whether PassAlarms already holds
        /// the entry for timeAOS. It then opens the menu at the cursor on a right click. With sat
        /// null, the items keep their previous state.
        /// </summary>
        private void radar_MouseUp(object sender, MouseEventArgs e)
        {
            if (sat != null)
            {
                AlarmEntry alarm = new AlarmEntry(this.timeAOS, this.strNameViewingSatellite);
                ctxRadarControl.Items["SetAlarmForPass"].Enabled = !alarmHandler.IsAlarmSet(alarm);
                ctxRadarControl.Items["ClearThisPassAlarm"].Enabled = alarmHandler.IsAlarmSet(alarm);
            }

            if (e.Button == MouseButtons.Right)
                this.ctxRadarControl.Show(Control.MousePosition);
        }

        /// <summary>
        /// WinForms reads this when the window handle is created, so the style change below applies
        /// from the control's creation on.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style &= ~0x02000000;  // Turn off WS_CLIPCHILDREN
                return cp;
            }
        }

        /// <summary>
        /// Creates the timer, the context menu and its four items, and hooks Paint and the timer
        /// Tick; the timer starts enabled. Both constructors call this before touching
        /// ctxRadarControl.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.ctxRadarControl = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.SetAlarmForPass = new System.Windows.Forms.ToolStripMenuItem();
            this.ClearThisPassAlarm = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.ClearAllAlarms = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxRadarControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(timer1_Tick);
            // 
            // ctxRadarControl
            // 
            this.ctxRadarControl.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.SetAlarmForPass,
            this.ClearThisPassAlarm,
            this.toolStripSeparator1,
            this.ClearAllAlarms});
            this.ctxRadarControl.Name = "ctxRadarControl";
            this.ctxRadarControl.Size = new System.Drawing.Size(238, 76);
            // 
            // SetAlarmForPass
            // 
            this.SetAlarmForPass.Name = "SetAlarmForPass";
            this.SetAlarmForPass.Size = new System.Drawing.Size(237, 22);
            this.SetAlarmForPass.Text = "Set alarm for this pass";
            // 
            // ClearThisPassAlarm
            // 
            this.ClearThisPassAlarm.Name = "ClearThisPassAlarm";
            this.ClearThisPassAlarm.Size = new System.Drawing.Size(237, 22);
            this.ClearThisPassAlarm.Text = "Clear alarm for this pass";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(234, 6);
            // 
            // ClearAllAlarms
            // 
            this.ClearAllAlarms.Name = "ClearAllAlarms";
            this.ClearAllAlarms.Size = new System.Drawing.Size(237, 22);
            this.ClearAllAlarms.Text = "Clear all alarms for this satellite";
            // 
            // RadarControl
            // 
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.RadarControl_Paint);
            this.ctxRadarControl.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Runs every 1000 ms. It re-reads timeAOS from the pass list so timeAOS follows the list's
        /// current contents, then invalidates so the countdown text and the satellite position
        /// repaint.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (sat == null)
            {
                return;
            }
            // The outer test needs Count greater than showSpecific. With showSpecific -1 this
            // holds even for an empty list, which then reaches the fixed-time branch. When
            // showSpecific is at or beyond Count, timeAOS keeps its previous value.
            if (sat.futurePasses != null && this.sat.futurePasses.Count > this.showSpecific)
            {
                if (showSpecific != -1)
                {
                    this.timeAOS = this.sat.futurePasses[showSpecific].Start;
                }
                else if (this.sat.futurePasses.Count > 0)
                {
                    this.timeAOS = this.sat.futurePasses[0].Start;
                }
                else
                {
                    this.timeAOS = new DateTime(2100, 1, 1, 0, 0, 0);
                }
            }
            Invalidate();
        }

        /// <summary>
        /// Draws the static face: a translucent black disk, a green rim, gray crosshairs, the house
        /// icon at the center for the ground station, five elevation rings, rim ticks, elevation
        /// labels along the horizontal axis and compass letters.
        /// </summary>
        private void drawBackground(Graphics g)
        {
            // width and height leave a 4-pixel margin on each side for the rim; ring spacing and
            // label positions derive from width. Example: a 408-pixel control gives width 400 and
            // a ring step of 400/12 = 33, so the rings sit at 33, 66, 99, 132 and 165.
            int width = this.ClientRectangle.Width - 8;
            int height = this.ClientRectangle.Height - 8;
            Point center = new Point(this.ClientRectangle.Width / 2, this.ClientRectangle.Height / 2);
            // Alpha 140 of 255 lets whatever lies behind the control show through the disk.
            SolidBrush b2 = new SolidBrush(Color.FromArgb(140, 0, 0, 0));
            g.FillEllipse(b2, 0, 0, this.ClientRectangle.Width - 1, this.ClientRectangle.Height - 1);

            Pen p4 = new Pen(Color.DarkSeaGreen, 4.0f);
            g.DrawEllipse(p4, 2, 2, this.ClientRectangle.Width - 4 - 1, this.ClientRectangle.Height - 4 - 1);

            g.DrawLine(new Pen(Color.Gray, 0.1f), new Point(4, this.ClientRectangle.Height / 2), new Point(this.ClientRectangle.Width - 4 - 1, this.ClientRectangle.Height / 2));
            g.DrawLine(new Pen(Color.Gray, 0.1f), new Point(this.ClientRectangle.Width / 2, 4), new Point(this.ClientRectangle.Width / 2, this.ClientRectangle.Height - 4));
            g.DrawImage(Properties.Resources.small_house, this.ClientRectangle.Width / 2 - Properties.Resources.small_house.Size.Width / 2, this.ClientRectangle.Height / 2 - Properties.Resources.small_house.Size.Height / 2);

            Pen p5 = new Pen(Color.Gray, 1.0f);
            // Ring k has radius k*(width/12). Under the mapping r = radius*(1 - el/90) in
            // drawGroundtrack, that marks an elevation of 90 - 15k degrees, to within integer
            // rounding; for example, the first ring is 75°.
            Misc.DrawCircle(g, p5, center, width / 12);
            Misc.DrawCircle(g, p5, center, 2 * (width / 12));
            Misc.DrawCircle(g, p5, center, 3 * (width / 12));
            Misc.DrawCircle(g, p5, center, 4 * (width / 12));
            Misc.DrawCircle(g, p5, center, 5 * (width / 12));
            Misc.DrawTicks(g, center, 10, 0, width / 2, width / 2 - width / 36, new Pen(Color.Yellow, 2.0f));
            Misc.DrawTicks(g, center, 10, 5.5, width / 2, width / 2 - width / 72, new Pen(Color.White, 1.0f));

            Rectangle r = new Rectangle();
            Font f = new Font("Consolas", 10, FontStyle.Regular);
            // Left-half labels run from 0 at the rim to 90 at the center in steps of 15, one per
            // ring crossing, each centered on its crossing. The first label is not shifted, so the
            // 0 stays inside the rim. Example with width 400: label 30 sits at x = 4 + 66 minus
            // half its width.
            for (int i = 0; i < 7; i++)
            {
                string str = (i * 15).ToString();
                SizeF Extent = g.MeasureString(str, f);
                if (i == 0)
                    Extent.Width = 0;

                r.X = 4 + width / 12 * i - (int)Extent.Width / 2;

                r.Y = height / 2 + f.Height / 2;

                g.DrawString(str, f, Brushes.Orange, r);
            }

            // Right-half labels run from 75 next to the center down to 0 at the rim. Doubling the
            // last extent shifts that 0 left by its full width, so it stays inside the rim.
            for (int i = 1; i < 7; i++)
            {
                string str = ((6 - i) * 15).ToString();
                SizeF Extent = g.MeasureString(str, f);
                if (i == 6)
                    Extent.Width = Extent.Width * 2;

                r.X = center.X + width / 12 * i - (int)Extent.Width / 2;

                r.Y = height / 2 + f.Height / 2;

                g.DrawString(str, f, Brushes.Orange, r);
            }
            Font f2 = new Font("Consolas", 18, FontStyle.Regular);
            Brush b = Brushes.LightGray;
            // North is at the top and east on the right, matching the azimuth mapping in
            // drawGroundtrack.
            g.DrawString("N", f2, b, new Rectangle(center.X, center.Y - height / 2, 30, 30));
            g.DrawString("S", f2, b, new Rectangle(center.X, center.Y + height / 2 - 25, 30, 30));
            g.DrawString("E", f2, b, new Rectangle(center.X + width / 2 - 25, center.Y - 25, 30, 30));
            g.DrawString("W", f2, b, new Rectangle(center.X - width / 2 + 5, center.Y - 25, 30, 30));
            b2.Dispose(); p4.Dispose(); p5.Dispose(); f.Dispose(); f2.Dispose();
        }


        /// <summary>
        /// Projects each observation to a point. Azimuth sets the direction, with π/2 subtracted so
        /// 0° points up and 90° right; elevation sets the distance from the center as r = radius*(1
        /// - el/90). Example: with radius 200, elevation 45° gives r = 100; 0° lands on the rim,
        /// 90° at the center, and negative elevations fall beyond the rim. The caller's pen is
        /// changed here (cap, width, dash), and the caller sees those changes.
        /// </summary>
        private void drawGroundtrack(Graphics g, Point center, int radius, Pen pen, Pen satMarker, List<TopocentricObservation> list, SatInfo sat)
        {
            List<Point> points = new List<Point>();
            foreach (SGPdotNET.Observation.TopocentricObservation observation in list)
            {
                double angle = observation.Azimuth.Radians - Math.PI / 2;
                double elevation = observation.Elevation.Radians;
                double r = (radius * (1.0 - observation.Elevation.Degrees / 90.0));
                Point p = new Point((int)(r * Math.Cos(angle)) + center.X, (int)(r * Math.Sin(angle)) + center.Y);
                points.Add(p);
                // A single observation is added twice, so points reaches two and both the curve
                // and the arrow are drawn.
                if (list.Count == 1)
                    points.Add(p);
            }
            if (points.Count > 1)
            {

                g.DrawCurve(pen, points.ToArray());
                // A short, thick segment with an arrow cap at the middle of the track shows the
                // direction of motion. Example: 400 points give index 200 and, since there are
                // more than 300, index2 190; a one-point list gives index 1 and index2 0.
                pen.EndCap = LineCap.ArrowAnchor;
                pen.Width = 10.0f;
                int index = list.Count / 2;
                if (index == 0) index = 1;
                int index2 = index - 1;
                if (points.Count > 300)
                    index2 = index - 10;
                g.DrawLine(pen, points[index2], points[index]);
            }
            // The current position is drawn only for the live view or pass 0, and only while the
            // satellite is above the horizon: a dotted line runs from the center to the rim along
            // its azimuth, and the satellite icon sits at its elevation radius.
            if (showSpecific == -1 || showSpecific == 0)
            {
                if (sat.observation != null)
                {
                    if (sat.observation.Elevation.Degrees > 0.0)
                    {
                        double angle = sat.observation.Azimuth.Radians - Math.PI / 2;
                        Point p = new Point((int)(radius * Math.Cos(angle)) + center.X, (int)(radius * Math.Sin(angle)) + center.Y);
                        pen.EndCap = LineCap.Round;
                        pen.Width = 1.0f;
                        pen.DashStyle = DashStyle.Dot;
                        g.DrawLine(pen, center, p);

                        double r2 = (radius * (1.0 - (sat.observation.Elevation.Degrees / 90.0)));
                        Point pSat = new Point((int)(r2 * Math.Cos(angle)) + center.X, (int)(r2 * Math.Sin(angle)) + center.Y);
                        Bitmap img = Properties.Resources.satellite_green;
                        g.DrawImage(img, pSat.X - img.Width / 2, pSat.Y - img.Height / 2);
                    }
                }
            }
        }

        /// <summary>
        /// Live view: draws the track and a centered block of text for the satellite's first entry
        /// in listTracks and futurePasses. It draws nothing unless sat, its satellite and its
        /// observation are all set.
        /// </summary>
        private void drawDynamic(Graphics g, GroundStation groundstation, SatInfo sat, string strNameTrackingSatellite)
        {
            // Always 0 here, so the live view always shows the first stored track and pass.
            int specificIndex = 0;
            if (sat == null || sat.satellite == null || sat.observation == null)
            {
                return;
            }
            int width = this.Width;
            int height = this.Height - 8;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Point center = new Point(this.Width / 2, this.Height / 2);

            if (sat.listTracks.Count > 0 && sat.listTracks[specificIndex] != null)
            {
                Pen p;
                // Green marks the tracked satellite while it is above the horizon; every other
                // case draws yellow.
                if (sat.observation != null)
                {
                    if (sat.observation.Elevation.Degrees > 0.0 && strNameTrackingSatellite == sat.GetName())
                    {
                        p = new Pen(Color.SpringGreen, 1.0f);
                    }
                    else
                    {
                        p = new Pen(Color.Yellow, 1.0f);
                    }
                }
                else
                {
                    p = new Pen(Color.Yellow, 1.0f);
                }
                drawGroundtrack(g, center, (Width - 8) / 2, p, new Pen(Color.Red, 2), sat.listTracks[specificIndex], sat);
            }
            bool passIsActive = false;
            if (sat.futurePasses.Count > 0 && sat.futurePasses[specificIndex] != null)
            {
                string txtAos = "No AOS within period";
                try
                {
                    // sat.passIsActive selects a LOS countdown to the end of the current pass or
                    // an AOS countdown to its start; geosynchronous satellites show just Geosync.
                    // Any exception while building the text leaves the default message.
                    if (sat.passIsActive)
                    {
                        if (sat.isGeoSync)
                        {
                            txtAos = "Geosync";
                        }
                        else if (sat.futurePasses[specificIndex] != null)
                        {
                            // The TimeSpan hh specifier shows only the hours part, so spans of a
                            // day or more drop the days.
                            txtAos = "LOS " + (sat.futurePasses[specificIndex].End - DateTime.UtcNow).ToString("hh\\:mm\\:ss") +
                              " (Max El " + sat.futurePasses[specificIndex].MaxElevation.Degrees.ToString("F1") + ") ";
                        }
                        passIsActive = true;
                    }
                    else
                    {
                        if (sat.futurePasses[specificIndex] != null)
                        {
                            // Start is subtracted from DateTime.UtcNow, so it is treated as UTC,
                            // which the z suffix marks. The weekday uses the en-US culture, so its
                            // abbreviation does not follow the machine's language.
                            txtAos = "AOS " + Misc.prettyTimeSpan(sat.futurePasses[specificIndex].Start - DateTime.UtcNow) +
                                " (" + sat.futurePasses[specificIndex].Start.ToString("ddd", new System.Globalization.CultureInfo("en-US").DateTimeFormat) + " " +
                                sat.futurePasses[specificIndex].Start.ToString("HH\\:mm\\:ss") + "z)";
                        }
                        passIsActive = false;
                    }
                }
                catch (Exception)
                {
                }
                string txtAzEl = "No AOS within period";
                if (sat.observation != null)
                {
                    txtAzEl = $"AZ {sat.observation.Azimuth.Degrees:F1}° " +
                              $"EL {sat.observation.Elevation.Degrees:F1}°";
                }
                Rectangle info2 = new Rectangle(center.X - 155, center.Y - height / 2 + height / 10, 310, 150);
                double dresize = Width * 1.2 / 500;
                Font font = new Font("Consolas", (int)(22 * dresize), FontStyle.Bold | FontStyle.Italic);
                SizeF ext = g.MeasureString(sat.satellite.Name, font);
                Brush b;
                // Name color: light green for the tracked satellite, yellow during an active pass,
                // orange-red otherwise.
                if (sat.satellite.Name == strNameTrackingSatellite)
                {
                    b = Brushes.LightGreen;
                }
                else
                {
                    if (passIsActive)
                    {
                        b = Brushes.Yellow;
                    }
                    else
                    {
                        b = Brushes.OrangeRed;
                    }
                }
                g.DrawString(sat.satellite.Name, font, b,
                    new Rectangle(info2.X + info2.Width / 2 - (int)ext.Width / 2, info2.Y, info2.Width, info2.Height));

                Font font2 = new Font("Consolas", (int)(14 * dresize), FontStyle.Regular);
                SizeF ext2 = g.MeasureString(txtAzEl, font2);
                // Each line is centered by its measured width and placed below the lines above it
                // by adding their measured heights.
                g.DrawString(txtAzEl, font2, Brushes.White, new Rectangle(
                  info2.X + info2.Width / 2 - (int)ext2.Width / 2,
                  info2.Y + (int)(ext.Height * 1),
                  (int)ext2.Width * 2, (int)ext2.Height));

                Font font3 = new Font("Consolas", (int)(14 * dresize), FontStyle.Regular);
                SizeF ext3 = g.MeasureString(txtAos, font3);
                g.DrawString(txtAos, font3, Brushes.White, new Rectangle(
                  info2.X + info2.Width / 2 - (int)ext3.Width / 2,
                  info2.Y + (int)ext2.Height + (int)(ext.Height * 1),
                  (int)ext3.Width * 2, (int)ext3.Height));

                if (sat.futurePasses[specificIndex] != null && sat.observation != null)
                {
                    // The pass length and maximum elevation show only while the satellite is below
                    // the horizon.
                    if (sat.observation.Elevation.Degrees < 0.0)
                    {
                        string passlength = "Pass length " +
                          (sat.futurePasses[specificIndex].End - sat.futurePasses[specificIndex].Start).ToString("hh\\:mm\\:ss");
                        passlength += " (MaxEl " + (sat.futurePasses[specificIndex].MaxElevation.Degrees).ToString("F1") + "°)";

                        SizeF ext4 = g.MeasureString(passlength, font3);
                        g.DrawString(passlength, font3, Brushes.White, new Rectangle(
                            info2.X + info2.Width / 2 - (int)ext4.Width / 2,
                            info2.Y + (int)ext2.Height + (int)(ext.Height * 1) + (int)ext3.Height,
                            (int)ext4.Width * 2, (int)ext4.Height));
                    }
                }
                font.Dispose(); font2.Dispose(); font3.Dispose();
            }
        }

        /// <summary>
        /// Displays a radar for a specific pass
        /// </summary>
        private void drawDynamicFuturePass(Graphics g, GroundStation groundstation, SatInfo sat, string strNameTrackingSatellite)
        {
            // The future-pass view uses showSpecific instead of index 0 for the track and the
            // pass. It always shows the length line and colors the name only green or orange-red.
            if (sat == null || sat.satellite == null || sat.observation == null)
            {
                return;
            }

            // When no track exists at the requested index, a message goes to the console and the
            // control disposes itself instead of drawing.
            if (sat.listTracks.Count <= this.showSpecific)
            {
                System.Console.WriteLine("No pass on " + strNameViewingSatellite + " for index " + this.showSpecific);
                this.Dispose();
                return;
            }

            // The elapsed time is printed only when debugShowPerformance is true.
            Stopwatch stpW = new Stopwatch();
            stpW.Start();

            int width = this.Width;
            int height = this.Height - 8;
            g.SmoothingMode = SmoothingMode.AntiAlias;


            Point center = new Point(this.Width / 2, this.Height / 2);

            if (sat.listTracks.Count > showSpecific && sat.listTracks[showSpecific] != null)
            {
                Pen pen = new Pen(Color.Yellow, 1.0f);
                drawGroundtrack(g, center, (Width - 8) / 2, pen, new Pen(Color.Red, 2), sat.listTracks[showSpecific], sat);

            }
            if (sat.futurePasses.Count > 0 && sat.futurePasses[showSpecific] != null)
            {
                string txtAos = "No AOS within period";
                try
                {
                    // Whether the pass is active comes from sat.isSpecificPassActive for this
                    // index; no flag is kept, because the name color here does not depend on it.
                    if (sat.isSpecificPassActive(showSpecific))
                    {
                        if (sat.isGeoSync)
                        {
                            txtAos = "Geosync";
                        }
                        else if (sat.futurePasses[showSpecific] != null)
                        {
                            txtAos = "LOS " + (sat.futurePasses[showSpecific].End - DateTime.UtcNow).ToString("hh\\:mm\\:ss") +
                              " (Max El " + sat.futurePasses[showSpecific].MaxElevation.Degrees.ToString("F1") + ") ";
                        }
                    }
                    else
                    {
                        if (sat.futurePasses[showSpecific] != null)
                        {
                            txtAos = "AOS " + Misc.prettyTimeSpan(sat.futurePasses[showSpecific].Start - DateTime.UtcNow) +
                                " (" + sat.futurePasses[showSpecific].Start.ToString("ddd", new System.Globalization.CultureInfo("en-US").DateTimeFormat) + " " +
                                sat.futurePasses[showSpecific].Start.ToString("HH\\:mm\\:ss") + "z)";
                        }
                    }
                }
                catch (Exception)
                {
                }
                
                string txtAzEl = "Hoo";
                if (sat.observation != null)
                {
                    txtAzEl = $"AZ {sat.observation.Azimuth.Degrees:F1}° " +
                              $"EL {sat.observation.Elevation.Degrees:F1}°";
                }
                Rectangle info = new Rectangle(center.X - 155, center.Y - height / 2 + height / 10, 310, 150);
                double dresize = Width * 1.2 / 500;
                Font font = new Font("Consolas", (int)(22 * dresize), FontStyle.Bold | FontStyle.Italic);
                SizeF ext = g.MeasureString(sat.satellite.Name, font);
                Brush b;
                if (sat.satellite.Name == strNameTrackingSatellite)
                {
                    b = Brushes.LightGreen;
                }
                else
                {
                    b = Brushes.OrangeRed;
                }
                g.DrawString(sat.satellite.Name, font, b,
                    new Rectangle(info.X + info.Width / 2 - (int)ext.Width / 2, info.Y, info.Width, info.Height));

                Font font2 = new Font("Consolas", (int)(14 * dresize), FontStyle.Regular);
                SizeF ext2 = g.MeasureString(txtAzEl, font2);
                g.DrawString(txtAzEl, font2, Brushes.White, new Rectangle(
                  info.X + info.Width / 2 - (int)ext2.Width / 2,
                  info.Y + (int)(ext.Height * 1),
                  (int)ext2.Width * 2, (int)ext2.Height));

                Font font3 = new Font("Consolas", (int)(14 * dresize), FontStyle.Regular);
                SizeF ext3 = g.MeasureString(txtAos, font3);
                g.DrawString(txtAos, font3, Brushes.White, new Rectangle(
                  info.X + info.Width / 2 - (int)ext3.Width / 2,
                  info.Y + (int)ext2.Height + (int)(ext.Height * 1),
                  (int)ext3.Width * 2, (int)ext3.Height));


                if (sat.futurePasses[showSpecific] != null && sat.futurePasses[showSpecific] != null)
                {
                    string passlength = "Length " + (sat.futurePasses[showSpecific].End - sat.futurePasses[showSpecific].Start).ToString("hh\\:mm\\:ss");
                    passlength += " (MaxEl " + (sat.futurePasses[showSpecific].MaxElevation.Degrees).ToString("F1") + "°)";

                    SizeF ext4 = g.MeasureString(passlength, font3);
                    g.DrawString(passlength, font3, Brushes.White, new Rectangle(
                      info.X + info.Width / 2 - (int)ext4.Width / 2,
                      info.Y + (int)ext2.Height + (int)(ext.Height * 1) + (int)ext3.Height,
                      (int)ext4.Width * 2, (int)ext4.Height));
                }

                font.Dispose(); font2.Dispose(); font3.Dispose();
            }
            stpW.Stop();
            if(this.debugShowPerformance)
                Console.WriteLine("drawDynamic (RadarControl) " + stpW.ElapsedMilliseconds.ToString());
        }

        /// <summary>
        /// Paint order: the background first, then the live or future-pass layer chosen by
        /// showSpecific, then the alarm clock on top, so later layers cover earlier ones.
        /// </summary>
        private void RadarControl_Paint(object sender, PaintEventArgs e)
        {
            Stopwatch stpW = new Stopwatch();
            stpW.Start();

            SuspendLayout();

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            drawBackground(e.Graphics);

            if (this.showSpecific == -1)
            {
                drawDynamic(e.Graphics, groundstation, sat, strNameTrackingSatellite);
            }
            else
            {
                drawDynamicFuturePass(e.Graphics, groundstation, sat, strNameTrackingSatellite);
            }

            // Check alarmhandler for any alarms for this satellite
            if (alarmHandler.IsAnyAlarmSet(this.strNameViewingSatellite))
            {
                // Check for this passtime-specific alarm:
                AlarmEntry alarm = new AlarmEntry(this.timeAOS, this.strNameViewingSatellite);
                if (alarmHandler.IsAlarmSet(alarm))
                {
                    // Draw an alarm-clock image on this radar!
                    Bitmap img = Properties.Resources.alarmclock;
                    // The clock is centered horizontally, with its center at four fifths of the
                    // height; Height 500 puts it at y 400.
                    e.Graphics.DrawImage(img, Width / 2 - img.Width / 2, Height - Height / 5 - img.Height / 2);
                }
            }

            ResumeLayout();

            stpW.Stop();
            if (this.debugShowPerformance)
                Console.WriteLine("RadarControl_Paint() " + stpW.ElapsedMilliseconds.ToString());
        }
    }
}
