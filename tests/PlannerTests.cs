/*
 * Exercises the pass planner window, its RadarControl dials and the PassAlarms store. The planner
 * lays out one table row per satellite that has predicted passes, with one dial per pass. A dial's
 * context menu adds and removes AlarmEntry items in a shared PassAlarms. That store's timer raises
 * eventAOSAlarm for passes inside the warning time and keeps the list in
 * Settings.Default.aosAlarms. Some tests reach private members by reflection, to run the alarm
 * check or the menu's enabling step on demand. Settings are reset first because windows and alarms
 * read and write them.
 */
using Newtonsoft.Json;
using SatTrack.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SatTrack.Tests
{
    public class PlannerTests
    {
        /// <summary>
        /// Shared predicted satellites; tests index them by table row and pass number.
        /// </summary>
        private readonly List<SatInfo> satellites = TestSupport.Satellites();

        [Fact]
        public void PlannerHasARowPerNonGeostationarySatelliteAndADialPerPass()
        {
            TestSupport.Settings();
            using (var planner = new FormPassPlanner(TestSupport.Station, "DEMOSAT-1", "DEMOSAT-1", satellites, new PassAlarms()))
            {
                // Shown so the form's load handling runs before the table is inspected.
                planner.Show();
                var grid = (TableLayoutPanel)planner.Controls[0];
                var dials = grid.Controls.Cast<RadarControl>().ToList();
                // Only the first two satellites' passes are counted, so the list's other entries
                // must yield no dials.
                Assert.Equal(satellites[0].futurePasses.Count + satellites[1].futurePasses.Count, dials.Count);
                foreach (RadarControl dial in dials)
                {
                    // The row selects the satellite and the column the pass, so each dial's name
                    // and AOS time must match that pair.
                    int row = grid.GetRow(dial), column = grid.GetColumn(dial);
                    Assert.Equal(satellites[row].GetName(), dial.strNameViewingSatellite);
                    Assert.Equal(satellites[row].futurePasses[column].Start, dial.timeAOS);
                }
            }
        }

        [Fact]
        public void PlannerBoundsAreSavedOnMoveAndResizeAndAppliedAtTheNextLoad()
        {
            TestSupport.Settings();
            using (var planner = new FormPassPlanner(TestSupport.Station, "", "", satellites, new PassAlarms()))
            {
                planner.Show();
                // Setting Location and Size raises the move and resize handling, which writes the
                // bounds to settings at once.
                planner.Location = new Point(123, 45);
                planner.Size = new Size(700, 500);
                Assert.Equal(new Point(123, 45), Settings.Default.PassPlannerLocation);
                Assert.Equal(new Size(700, 500), Settings.Default.PassPlannerSize);
                Assert.False(Settings.Default.PassPlannerMaximized);
            }
            // Settings saved by the first window are read by the next start.
            Settings.Default.Reload();
            using (var planner = new FormPassPlanner(TestSupport.Station, "", "", satellites, new PassAlarms()))
            {
                planner.Show();
                // The second window applies the saved bounds when it is shown.
                Assert.Equal(new Point(123, 45), planner.Location);
                Assert.Equal(new Size(700, 500), planner.Size);
            }
        }

        [Fact]
        public void DialMenuSetsAndClearsAlarmsWithItemsEnabledAsTheStateAllows()
        {
            TestSupport.Settings();
            var alarms = new PassAlarms();
            // Dials for passes 1 and 2 of DEMOSAT-1 share one PassAlarms, so an alarm set through
            // one dial is visible to the other.
            var dials = new[] { 1, 2 }.Select(i => new RadarControl(TestSupport.Station, "DEMOSAT-1", "", i, alarms, satellites)).ToArray();
            // Fetches a named item from a dial's private context menu, read by reflection.
            Func<RadarControl, string, ToolStripItem> item = (dial, name) =>
            {
                // The menu's items are enabled on the mouse-up that opens it.
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(dial, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
                var menu = (ContextMenuStrip)typeof(RadarControl).GetField("ctxRadarControl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dial);
                return menu.Items[name];
            };
            // An alarm is identified by pass start and satellite name, so isSet(i) checks pass i
            // of the first satellite.
            Func<int, bool> isSet = i => alarms.IsAlarmSet(new AlarmEntry(satellites[0].futurePasses[i].Start, "DEMOSAT-1"));

            // With no alarm on the pass, clearing is disabled.
            Assert.False(item(dials[0], "ClearThisPassAlarm").Enabled);
            item(dials[0], "SetAlarmForPass").PerformClick();
            item(dials[1], "SetAlarmForPass").PerformClick();
            Assert.True(isSet(1) && isSet(2));
            // Once the pass has an alarm, setting it again is disabled.
            Assert.False(item(dials[0], "SetAlarmForPass").Enabled);

            // Clearing pass 1 leaves the alarm on pass 2.
            item(dials[0], "ClearThisPassAlarm").PerformClick();
            Assert.False(isSet(1));
            Assert.True(isSet(2));
            Assert.True(item(dials[0], "SetAlarmForPass").Enabled);

            // Clear all removes every alarm of the satellite.
            item(dials[0], "ClearAllAlarms").PerformClick();
            Assert.False(alarms.IsAnyAlarmSet("DEMOSAT-1"));
        }

        [Fact]
        public void AlarmWithinTheWarningTimeFiresOnceAndIsRemoved()
        {
            TestSupport.Settings();
            var alarms = new PassAlarms();
            var fired = new List<AlarmEventArgs>();
            alarms.eventAOSAlarm += (s, e) => fired.Add(e);
            // Three minutes ahead is inside the warning time; thirty minutes is outside it.
            var soon = new AlarmEntry(DateTime.UtcNow.AddMinutes(3), "DEMOSAT-1");
            var later = new AlarmEntry(DateTime.UtcNow.AddMinutes(30), "DEMOSAT-2");
            alarms.Add(soon);
            alarms.Add(later);
            // Long enough for the PassAlarms timer to run a check.
            Thread.Sleep(2500);

            // Exactly one event, because a fired alarm is removed and later checks don't repeat
            // it.
            Assert.Single(fired);
            Assert.Equal("DEMOSAT-1", fired[0]._name);
            Assert.False(alarms.IsAlarmSet(soon));
            Assert.True(alarms.IsAlarmSet(later));
            // The removal also reaches the saved alarm list.
            Assert.DoesNotContain("DEMOSAT-1", Settings.Default.aosAlarms);
        }

        [Fact]
        public void AlarmsDueTogetherAllFireInOneCheckAndAllAreDropped()
        {
            TestSupport.Settings();
            var alarms = new PassAlarms();
            // The timer is stopped so that one check, as the timer makes it, sees all three alarms.
            ((System.Threading.Timer)typeof(PassAlarms).GetField("timerCheckAlarms", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(alarms)).Change(Timeout.Infinite, Timeout.Infinite);
            // Gives any timer callback already running time to finish before events are counted.
            Thread.Sleep(200);
            var fired = new List<string>();
            alarms.eventAOSAlarm += (s, e) => fired.Add(e._name);
            var later = new AlarmEntry(DateTime.UtcNow.AddMinutes(30), "DEMOSAT-1");
            alarms.Add(new AlarmEntry(DateTime.UtcNow.AddMinutes(2), "DEMOSAT-1"));
            alarms.Add(new AlarmEntry(DateTime.UtcNow.AddMinutes(3), "DEMOSAT-2"));
            alarms.Add(later);
            // Runs the timer callback directly, with a null state, as a single check. Both near
            // alarms fire, in order.
            typeof(PassAlarms).GetMethod("tick_checkAlarms", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(alarms, new object[] { null });
            Assert.Equal(new[] { "DEMOSAT-1", "DEMOSAT-2" }, fired);
            Assert.True(alarms.IsAlarmSet(later));

            alarms.Add(new AlarmEntry(DateTime.UtcNow.AddMinutes(2), "DEMOSAT-2"));
            alarms.Add(new AlarmEntry(DateTime.UtcNow.AddMinutes(-1), "DEMOSAT-3"));
            // deleteOldAlarms drops both the past alarm and the one two minutes ahead, and keeps
            // the one thirty minutes out.
            alarms.deleteOldAlarms();
            Assert.False(alarms.IsAnyAlarmSet("DEMOSAT-2"));
            Assert.False(alarms.IsAnyAlarmSet("DEMOSAT-3"));
            Assert.True(alarms.IsAlarmSet(later));
        }

        [Fact]
        public void ExpiredAlarmsAreDroppedWhenPassAlarmsStartsAndTheOthersAreKeptOnDisk()
        {
            // A separate application domain has its own static Settings.Default, so the data
            // written and reloaded there stays apart from other tests. Results come back as plain
            // values through SetData/GetData.
            AppDomain program = TestSupport.ProgramDomain();
            try
            {
                program.DoCallBack(StartAlarmsAndReload);
                Assert.False((bool)program.GetData("OLD"));
                Assert.True((bool)program.GetData("NEW"));
                Assert.DoesNotContain("OLD", (string)program.GetData("saved"));
            }
            finally
            {
                // Unloading in finally frees the domain even when an assertion fails.
                AppDomain.Unload(program);
            }
        }

        /// <summary>Runs in the program's domain; what PassAlarms saved is read back from disk.</summary>
        private static void StartAlarmsAndReload()
        {
            // One alarm ten minutes past and one two hours ahead are stored as JSON before any
            // PassAlarms exists.
            TestSupport.Settings("aosAlarms", JsonConvert.SerializeObject(new[]
            {
                new AlarmEntry(DateTime.UtcNow.AddMinutes(-10), "OLD"),
                new AlarmEntry(DateTime.UtcNow.AddHours(2), "NEW"),
            }));
            // This instance loads the list, drops the expired entry and saves what remains.
            new PassAlarms();
            // Reload discards the values in memory, so the next instance sees only what was saved.
            Settings.Default.Reload();
            var alarms = new PassAlarms();
            AppDomain.CurrentDomain.SetData("OLD", alarms.IsAnyAlarmSet("OLD"));
            AppDomain.CurrentDomain.SetData("NEW", alarms.IsAnyAlarmSet("NEW"));
            AppDomain.CurrentDomain.SetData("saved", Settings.Default.aosAlarms);
        }

        private static Bitmap Draw(RadarControl radar)
        {
            // The control is sized to the bitmap so DrawToBitmap renders all of it.
            radar.Size = new Size(500, 500);
            var bitmap = new Bitmap(500, 500);
            radar.DrawToBitmap(bitmap, new Rectangle(0, 0, 500, 500));
            return bitmap;
        }

        /// <summary>
        /// Scans only the upper half of the image for a pixel of exactly that color. Blended edge
        /// pixels don't match.
        /// </summary>
        private static bool Shows(Bitmap bitmap, Color color)
        {
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height / 2; y++)
                    if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb())
                        return true;
            return false;
        }

        [Fact]
        public void LiveRadarNamesTheTrackedSatelliteInGreenAndOthersByPassState()
        {
            var alarms = new PassAlarms();
            // Index -1 gives the live radar. The viewed satellite equals the tracked one, so its
            // label is green.
            Bitmap tracked = Draw(new RadarControl(TestSupport.Station, "DEMOSAT-1", "DEMOSAT-1", -1, alarms, satellites));
            Assert.True(Shows(tracked, Color.LightGreen));

            Bitmap other = Draw(new RadarControl(TestSupport.Station, "DEMOSAT-1", "DEMOSAT-2", -1, alarms, satellites));
            Assert.False(Shows(other, Color.LightGreen));
            // An untracked satellite is drawn yellow while its pass is active and orange-red
            // otherwise.
            Assert.True(Shows(other, satellites[0].passIsActive ? Color.Yellow : Color.OrangeRed));
        }

        [Fact]
        public void LiveRadarAndPlannerOfASatelliteWithoutPredictionsAreBuilt()
        {
            TestSupport.Settings();
            // A SatInfo that has an orbit but no computed passes.
            var sat = new SatInfo(0) { satellite = satellites[0].satellite };
            using (var radar = new RadarControl(TestSupport.Station, "DEMOSAT-1", "DEMOSAT-1", -1, new PassAlarms(), new List<SatInfo> { sat }))
                Draw(radar);
            // The satellite without predictions gets no row; the next one's dials are still built.
            using (var planner = new FormPassPlanner(TestSupport.Station, "", "", new List<SatInfo> { sat, satellites[1] }, new PassAlarms()))
            {
                planner.Show();
                // The table holds only the second satellite's dials.
                Assert.Equal(satellites[1].futurePasses.Count, ((TableLayoutPanel)planner.Controls[0]).Controls.Count);
            }
        }

        [Fact]
        public void DialOfAPassThatIsGoneClosesItself()
        {
            // Index Count is one past the last pass, so no pass exists for this dial.
            var dial = new RadarControl(TestSupport.Station, "DEMOSAT-1", "", satellites[0].futurePasses.Count, new PassAlarms(), satellites);
            try
            {
                // Drawing may throw once the dial has disposed itself; the test only needs it
                // disposed.
                Draw(dial);
            }
            catch (ObjectDisposedException)
            {
            }
            Assert.True(dial.IsDisposed);
        }
    }
}
