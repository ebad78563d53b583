/*
 * Tracks one satellite from one ground station, and reCalculate is meant to be called repeatedly.
 * Each call steps a small state machine that raises AOS when the first predicted pass becomes
 * active and LOS once that pass's end time is past. When a refresh is due, it predicts the passes
 * over the look-ahead window and the observations sampled across each pass. It then updates the
 * current look angles, the sub-satellite point and the footprint. The pass list, the track list
 * and the announce flags carry over between calls, and isSpecificPassActive reads whatever pass
 * list was last stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using static SGPdotNET.Observation.Satellite;
using static SGPdotNET.Observation.TopocentricObservation;

namespace SatTrack
{
    public class SatInfo
    {
        public bool debug = false;
        protected virtual void OnAOS(SatEventArgs e) // ?. checks for null events
        {
            eventAOS?.Invoke(this, e);
        }

        protected virtual void OnLOS(SatEventArgs e)
        {
            eventLOS?.Invoke(this, e);
        }

        protected virtual void OnNextPass(SatEventArgs e)
        {
            eventNextPass?.Invoke(this, e);
        }

        public event EventHandler<SatEventArgs> eventAOS;
        public event EventHandler<SatEventArgs> eventLOS;
        public event EventHandler<SatEventArgs> eventNextPass;
        public SGPdotNET.Observation.Satellite satellite;
        public SGPdotNET.Observation.TopocentricObservation observation;

        public List<SGPdotNET.Observation.SatelliteVisibilityPeriod> futurePasses;
        /// <summary>
        /// Holds one entry per futurePasses entry, in the same order, and the entry is null for a
        /// pass whose end is not after its start. It is cleared and refilled in place, so event
        /// subscribers holding this reference see the new contents.
        /// </summary>
        public List<List<SGPdotNET.Observation.TopocentricObservation>> listTracks = new List<List<SGPdotNET.Observation.TopocentricObservation>>();
        public bool passIsActive;
        /// <summary>
        /// The pass is saved here because futurePasses can be replaced by a refresh while the pass
        /// is running, and LOS is judged against this saved pass.
        /// </summary>
        private SGPdotNET.Observation.SatelliteVisibilityPeriod currentActivePass;
        public bool isGeoSync;
        public string activeTransponderName = string.Empty;
        public List<SGPdotNET.CoordinateSystem.GeodeticCoordinate> footprint;
        public double diameterFootprint;
        public double altitude;
        public PointF center = new PointF(0, 0);
        public DateTime lastCalculated;
        /// <summary>
        /// Elevation in degrees, passed to Observe as the pass threshold.
        /// </summary>
        private double minimumElevation;
        private bool _forceRecalc;
        public bool forceRecalc { get => _forceRecalc; set => _forceRecalc = value; }
        /// <summary>
        /// These flags make each AOS and LOS fire once per pass. The AOS flag is reset when a pass
        /// ends, and the LOS flag is reset when a new pass begins.
        /// </summary>
        private bool aosHasBeenAnnounced;
        private bool losHasBeenAnnounced;
        /// <summary>
        /// forceRecalc starts true so that the first reCalculate call predicts passes. satellite
        /// must be assigned before GetName or reCalculate are used.
        /// </summary>
        public SatInfo(double minimum)
        {
            this.minimumElevation = minimum;
            forceRecalc = true;
        }
        public string GetName()
        {
            return satellite.Name;
        }

        public void loadTransponders(string filename)
        {
            // The Transponder instance is not kept by SatInfo.
            new Transponder().importTransponderJSon(filename, GetName());
        }

        public void reCalculate(SGPdotNET.Observation.GroundStation groundstation, int hoursToLookForward)
        {
            Stopwatch sw = new Stopwatch();
            
            sw.Start();
            
            try
            {
                // Mean motion rounded to three decimals marks a geostationary orbit; for example,
                // 1.00272 rev/day rounds to 1.003. Once set, isGeoSync is never cleared in this
                // class. It suppresses AOS/LOS events and is passed through to Observe.
                if (Math.Round(satellite.Tle.MeanMotionRevPerDay, 3) == 1.003)
                {
                    if (!isGeoSync)
                    {
                        Console.WriteLine($"{DateTime.Now.ToLongTimeString()}.{DateTime.Now.Millisecond.ToString("D3")}::It seems that {GetName()} is a geostationary satellite");
                    }

                    isGeoSync = true;
                }

                if(futurePasses != null)
                {
                    if (futurePasses.Count > 0)
                    {
                        // Only the first listed pass is tested, and only while no pass is active.
                        if (passIsActive == false)
                        {
                            if (futurePasses[0].isPassActive())
                            {
                                passIsActive = true;
                                currentActivePass = futurePasses[0];  // save it so we know when it stops for the below if statement
                                Console.WriteLine($"{DateTime.Now.ToLongTimeString()}.{DateTime.Now.Millisecond.ToString("D3")}::Pass for {GetName()} just became active/visible");

                                var ev = new SatEventArgs();
                                ev.aosTime = futurePasses[0].Start;
                                ev.losTime = futurePasses[0].End;
                                ev.listTracks = listTracks;
                                ev.name = GetName();
                                if (isGeoSync == false)
                                {
                                    if (!aosHasBeenAnnounced)
                                    {
                                        aosHasBeenAnnounced = true;
                                        OnAOS(ev);     // this is what is broadcast when the AOS event actually occurs (this is the event we west want!)

                                    }

                                }
                                // Clearing the flag here lets the end of this pass be announced.
                                losHasBeenAnnounced = false;
                            }
                        }
                    }
                    // This can run in the same call that activated the pass, so a pass already
                    // over ends at once.
                    if (passIsActive == true)
                    {
                        if (DateTime.UtcNow > currentActivePass.End)
                        {
                            Console.WriteLine($"{DateTime.Now.ToLongTimeString()}.{DateTime.Now.Millisecond.ToString("D3")}::Active/visible pass for {GetName()} has ended");


                            var ev = new SatEventArgs();
                            ev.aosTime = currentActivePass.Start;
                            ev.losTime = currentActivePass.End;
                            ev.listTracks = listTracks;
                            ev.name = GetName();

                            if (isGeoSync == false)
                            {
                                if (!losHasBeenAnnounced)
                                {
                                    losHasBeenAnnounced = true;
                                    OnLOS(ev);

                                }

                            }
                            currentActivePass = null;
                            aosHasBeenAnnounced = false;
                            // Forcing a refresh drops the ended pass from the list later in this
                            // same call.
                            forceRecalc = true;
                            passIsActive = false;
                        }
                    }

                }



                // && binds tighter than ||, so a refresh happens when it is forced, when no list
                // exists yet, or when the first pass has ended. An empty list is refreshed only
                // through the forceRecalc set at the end of the method.
                if (forceRecalc || futurePasses == null || futurePasses.Count > 0 && DateTime.UtcNow > futurePasses[0].End)
                {
                    // The window starts 5 s ahead. The time step is 600 s for the Moon or the Sun
                    // and 5 s otherwise.
                    futurePasses =
                    groundstation.Observe(satellite,
                        DateTime.UtcNow + TimeSpan.FromSeconds(5),
                        DateTime.UtcNow + TimeSpan.FromHours(hoursToLookForward),
                        satellite.Name == "Moon" || satellite.Name == "Sun" ? TimeSpan.FromSeconds(600) : TimeSpan.FromSeconds(5),
                        SGPdotNET.Util.Angle.FromDegrees(minimumElevation), isGeoSync, isGeoSync, 3);





                    List<SGPdotNET.Observation.TopocentricObservation> localTrack = null;
                    listTracks.Clear();
                    foreach (SGPdotNET.Observation.SatelliteVisibilityPeriod pass in futurePasses)
                    {
                        // A pass that does not end after its start gets no track.
                        localTrack = null;
                        if (pass.End > pass.Start)
                        {


                            // Uses the same step size as the pass search.
                            localTrack = groundstation.Observe(satellite, pass.Start.ToUniversalTime(), pass.End.ToUniversalTime(), satellite.Name == "Moon" || satellite.Name == "Sun" ? 600 : 5, false);
                        }
                        listTracks.Add(localTrack);

                    }





                }

                // Gives the look angles at this moment, independent of any pass.
                observation = groundstation.Observe(satellite, DateTime.UtcNow);



                var subPoint = satellite.Predict(DateTime.UtcNow).ToGeodetic();
                // X holds longitude and Y holds latitude, both in degrees.
                center = new PointF((float)(subPoint.Longitude.Degrees), (float)(subPoint.Latitude.Degrees));

                altitude = subPoint.Altitude;
                // 180 boundary points spread over the full 0–360 degree range.
                footprint = subPoint.GetFootprintBoundary(SGPdotNET.Util.Angle.FromDegrees(0), SGPdotNET.Util.Angle.FromDegrees(360), 180);
                {
                    double bearing = 0;
                    double distance_KM = 0;

                    if (footprint != null)
                    {
                        // The distance from a boundary point to the sub-point is the footprint
                        // radius, so it is doubled; a 1,500 km radius gives a 3,000 km diameter.
                        Misc.getBearingAndDistance(footprint[0].Latitude.Degrees, footprint[0].Longitude.Degrees, subPoint.Latitude.Degrees, subPoint.Longitude.Degrees, out bearing, out distance_KM);
                        diameterFootprint = distance_KM * 2.0;
                    }
                }
                lastCalculated = DateTime.UtcNow;
                
                sw.Stop();
                // forceRecalc is still set here when this call did a forced refresh, so such
                // refreshes are always logged.
                if (debug || forceRecalc)
                {

                    Console.WriteLine($"{DateTime.Now.ToLongTimeString()}.{DateTime.Now.Millisecond.ToString("D3")}::Pass for {GetName()} has been recalculated, ({sw.ElapsedMilliseconds.ToString()} mS, {futurePasses.Count.ToString()} passes within the next {hoursToLookForward.ToString()} hours");

                }
                forceRecalc = false;
                // While no passes are found, every call predicts afresh.
                if (futurePasses.Count == 0)
                {
                    forceRecalc = true;
                }
            }
            catch (System.Exception ex)
            {

            }

        }

        /// <summary>
        /// An index at or beyond the count returns false. Because the comparisons are strict, a
        /// time exactly at Start or End counts as inactive.
        /// </summary>
        public bool isSpecificPassActive(int index)
        {
            if (index >= futurePasses.Count)
            {
                return false;
            }
            return DateTime.UtcNow > futurePasses[index].Start && DateTime.UtcNow < futurePasses[index].End;

        }

    }

    /// <summary>
    /// Carries the data for the AOS and LOS events. listTracks is the same list object that SatInfo
    /// later clears and refills.
    /// </summary>
    public class SatEventArgs : EventArgs
    {
        public string name { get; set; }
        public DateTime aosTime { get; set; }
        public DateTime losTime { get; set; }

        public List<List<SGPdotNET.Observation.TopocentricObservation>> listTracks { get; set; }
    }
}
