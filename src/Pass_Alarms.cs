/*
 * Keeps a list of named satellite pass alarms, saves it as indented JSON in the aosAlarms setting
 * after every change, and reloads it on construction. A one-second thread-pool timer checks each
 * alarm against UtcNow, and raises eventAOSAlarm once the configured lead time before AOS has been
 * reached. After raising the event, it deletes that alarm. The list itself is the lock object,
 * shared by the timer thread and callers that add, delete or query.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading;
using SatTrack.Properties;
using System.Windows.Forms;

namespace SatTrack
{
    public class PassAlarms
    {

        /// <summary>
        /// Handlers run on the timer's thread-pool thread, not on the UI thread.
        /// </summary>
        public event EventHandler<AlarmEventArgs> eventAOSAlarm;
        protected virtual void OnAlarm(AlarmEventArgs e)
        {
            eventAOSAlarm?.Invoke(this, e);
        }
        /// <summary>
        /// Alarm times are compared with DateTime.UtcNow, so they are expected to be UTC.
        /// </summary>
        private List<AlarmEntry> allAlarms;
        /// <summary>
        /// Keeping the timer in a field keeps it referenced, so it keeps ticking for the life of
        /// this object.
        /// </summary>
        System.Threading.Timer timerCheckAlarms;


        /// <summary>
        /// Example: with TimeBeforeAOSAlarm = 5 and an alarm at 12:00 UTC, the alarm fires on the
        /// first tick after 11:55 UTC. It fires only once, because it is deleted straight away.
        /// </summary>
        private void tick_checkAlarms(object sender)
        {
            lock (allAlarms)
            for (int i = 0; i < allAlarms.Count; i++)
            {
                // is the alarmtime - time for alarm in past ?
                if ((allAlarms[i]._alarmtime - TimeSpan.FromMinutes(Settings.Default.TimeBeforeAOSAlarm)) < DateTime.UtcNow)
                {
                    Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::**** Alarm event for " + allAlarms[i]._name + " AOS at " + allAlarms[i]._alarmtime.ToLongTimeString());
                    AlarmEventArgs ae = new AlarmEventArgs(allAlarms[i]._alarmtime, allAlarms[i]._name);
                    // Delete takes the same lock again, which Monitor allows on the owning thread.
                    // Decrementing i keeps the loop from skipping the alarm that moves into this
                    // slot.
                    OnAlarm(ae);
                    // then remove them; the next alarm moves down to index i
                    Delete(allAlarms[i--]);
                }
            }
        }

        /// <summary>
        /// Applies the same due test as the timer, but removes due alarms without raising the
        /// event.
        /// </summary>
        public void deleteOldAlarms()
        {
            lock (allAlarms)
            for (int i = 0; i < allAlarms.Count; i++)
            {
                // is the alarmtime - time for alarm in past ?
                if ((allAlarms[i]._alarmtime - TimeSpan.FromMinutes(Settings.Default.TimeBeforeAOSAlarm)) < DateTime.UtcNow)
                {
                    AlarmEventArgs ae = new AlarmEventArgs(allAlarms[i]._alarmtime, allAlarms[i]._name);

                    // then remove them; the next alarm moves down to index i
                    Delete(allAlarms[i--]);
                }
            }
        }

        public PassAlarms()
        {


            try
            {
                // A null result, such as from an empty setting, falls to the else branch. A parse
                // exception falls to the catch. Either way the list ends up empty rather than
                // null.
                allAlarms = JsonConvert.DeserializeObject<List<AlarmEntry>>(Settings.Default.aosAlarms);

                if (allAlarms != null)
                {
                    // delete all expired alarms from the serrialized
                    allAlarms.RemoveAll(r => r._alarmtime < (DateTime.UtcNow - TimeSpan.FromMinutes(Settings.Default.TimeBeforeAOSAlarm)));
                    // Pruning keeps alarms up to the lead time past AOS. Example: with a lead of 5
                    // and now 12:00, an alarm at 11:57 is kept. The first tick then fires it at
                    // once.
                    Settings.Default.aosAlarms = JsonConvert.SerializeObject(allAlarms, Newtonsoft.Json.Formatting.Indented);
                    Settings.Default.Save();
                }
                else
                {
                    allAlarms = new List<AlarmEntry>();
                }
            }
            catch (Exception e)
            {
                // convert failed, use empty list instead
                if (allAlarms == null)
                {
                    allAlarms = new List<AlarmEntry>();
                }
            }

            // Due time 0 runs the first check immediately, then every 1000 ms.
            timerCheckAlarms = new System.Threading.Timer(tick_checkAlarms, null, 0, 1000);

        }
        public void Add(AlarmEntry alarm)
        {
            // Removing a near-matching entry first makes re-adding replace an alarm rather than
            // duplicate it.
            // The list is locked because the timer thread walks it while the UI adds and deletes.
            lock (allAlarms)
            {
                this.Delete(alarm);
                this.allAlarms.Add(alarm);
                Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::**** Alarm Added for " + alarm._name + " AOS at " + alarm._alarmtime.ToLongTimeString());

                // Saving inside the lock keeps the stored JSON matching the list that was just
                // changed.
                Settings.Default.aosAlarms = JsonConvert.SerializeObject(allAlarms, Newtonsoft.Json.Formatting.Indented);
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Matches when the date and hour are equal and the minutes differ by under 10. Example:
        /// 10:05 and 10:14 match. 10:55 and 11:02 do not, because the hour differs.
        /// </summary>
        private bool timeDateEqual(DateTime a, DateTime b) =>
            (a.Year == b.Year) && (a.Month == b.Month) && (a.Day == b.Day) && (a.Hour == b.Hour) && (Math.Abs(a.Minute - b.Minute) < 10);
        public void Delete(AlarmEntry alarm)
        {
            lock (allAlarms)
            try
            {
                //Alarm to delete
                foreach (AlarmEntry ae in (from r in allAlarms where r._name == alarm._name && this.timeDateEqual(r._alarmtime, alarm._alarmtime) select r).ToList<AlarmEntry>())
                {
                    // Iterating over a ToList snapshot lets entries be removed from allAlarms
                    // inside the loop.
                    allAlarms.Remove(ae);
                    Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::**** Alarm deleted for " + ae._name + " AOS at " + ae._alarmtime.ToLongTimeString());
                }


                // The list is saved even when nothing matched. Any exception here is swallowed.
                Settings.Default.aosAlarms = JsonConvert.SerializeObject(allAlarms, Newtonsoft.Json.Formatting.Indented);
                Settings.Default.Save();
            }
            catch (Exception e)
            {

            }

        }
        public void Delete(string name)
        {
            lock (allAlarms)
            try
            {
                // Removes every alarm with this name, regardless of time.
                allAlarms.RemoveAll(r => r._name == name);
                Console.WriteLine(DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("D3") + "::**** All alarms for " + name + " is deleted");
                Settings.Default.aosAlarms = JsonConvert.SerializeObject(allAlarms, Newtonsoft.Json.Formatting.Indented);
                Settings.Default.Save();
            }
            catch (Exception ex)
            {

            }

        }
        public bool IsAlarmSet(AlarmEntry alarm)
        {
            lock (allAlarms)
            try
            {
                // Single throws unless exactly one entry matches; that exception makes the method
                // return false.
                return allAlarms.Single(r => r._name == alarm._name && timeDateEqual(r._alarmtime, alarm._alarmtime)) != null;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        public bool IsAnyAlarmSet(string name)
        {
            lock (allAlarms)
            try
            {
                // True when at least one stored alarm has this name.
                IEnumerable<AlarmEntry> alarms = allAlarms.Where(r => r._name == name);
                if (alarms == null)
                {
                    return false;
                }
                return alarms.ToList<AlarmEntry>().Count > 0;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }


    public class AlarmEntry
    {
        /// <summary>
        /// These public fields are what Json.NET writes to and reads from the aosAlarms setting.
        /// </summary>
        public DateTime _alarmtime;
        public string _name;
        public AlarmEntry(DateTime alarmTime, string name)
        {
            _alarmtime = alarmTime;
            _name = name;
        }
    }


    public class AlarmEventArgs : EventArgs
    {
        public DateTime _alarmtime;
        public string _name;
        public AlarmEventArgs(DateTime alarmTime, string name)
        {
            _alarmtime = alarmTime;
            _name = name;
        }
    }
}
