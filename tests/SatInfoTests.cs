/*
 * Checks SatInfo's pass prediction against the satellites that TestSupport provides. Load builds a
 * SatInfo with a minimum elevation, hands it a satellite and runs reCalculate over 24 hours. Each
 * test then reads futurePasses, listTracks, the geostationary flag, the AOS and LOS events or the
 * forceRecalc flag. Passes are predicted from the current UTC time, so results shift from run to
 * run, and two tests wait in real time for the clock to move on.
 */
using SGPdotNET.CoordinateSystem;
using SGPdotNET.Observation;
using SGPdotNET.Util;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace SatTrack.Tests
{
    public class SatInfoTests
    {
        /// <summary>
        /// Only the satellite field of the chosen TestSupport entry is copied, so the returned
        /// SatInfo has its own minimum elevation but shares the Satellite object with that entry.
        /// </summary>
        private static SatInfo Load(int index, double minimumElevation, GroundStation station)
        {
            var sat = new SatInfo(minimumElevation);
            sat.satellite = TestSupport.Satellites()[index].satellite;
            sat.reCalculate(station, 24);
            return sat;
        }

        [Fact]
        public void LowOrbitPassesHaveATrackEachAndReachTheMinimumElevation()
        {
            SatInfo sat = Load(0, 10, TestSupport.Station);

            Assert.False(sat.isGeoSync);
            Assert.NotEmpty(sat.futurePasses);
            // Each pass has exactly one track at the same index, so futurePasses and listTracks
            // must stay in step.
            Assert.Equal(sat.futurePasses.Count, sat.listTracks.Count);
            for (int i = 0; i < sat.futurePasses.Count; i++)
            {
                SatelliteVisibilityPeriod pass = sat.futurePasses[i];
                Assert.True(pass.Start < pass.End);
                // A pass under way at either end of the 24 hours keeps its real AOS or LOS.
                Assert.True(pass.End > DateTime.UtcNow && pass.Start < DateTime.UtcNow.AddHours(24));
                Assert.True(pass.MaxElevation.Degrees >= 10);
                // A track starts at the 10-degree minimum, give or take a tenth of a degree, and
                // its highest point matches the pass maximum within half a degree.
                Assert.InRange(sat.listTracks[i].First().Elevation.Degrees, 9.9, 10.1);
                Assert.Equal(sat.listTracks[i].Max(o => o.Elevation.Degrees), pass.MaxElevation.Degrees, 0.5);
            }
            // An index equal to the count is one past the last pass, and it must report no active
            // pass rather than throw.
            Assert.False(sat.isSpecificPassActive(sat.futurePasses.Count));
            Assert.NotNull(sat.observation);
            // About 350 km up, the horizon lies some 2,000 km from the sub-satellite point.
            Assert.InRange(sat.diameterFootprint, 3600, 4600);
            // The altitude range is in kilometres, consistent with the footprint check above.
            Assert.InRange(sat.altitude, 300, 450);
        }

        [Fact]
        public void GeostationarySatelliteIsFlaggedAndInViewAllDayWithoutEvents()
        {
            SatInfo sat = Load(2, 0, TestSupport.Station);
            int events = 0;
            // Every AOS is counted, and the test expects none, because a satellite in view all day
            // never rises during the window.
            sat.eventAOS += (s, e) => events++;
            // Passes are looked for from five seconds on.
            Thread.Sleep(5200);
            // Running again after more than five seconds puts the current moment inside the
            // all-day pass, so passIsActive can be checked.
            sat.reCalculate(TestSupport.Station, 24);

            Assert.True(sat.isGeoSync);
            Assert.Single(sat.futurePasses);
            // 23.9 hours leaves a few minutes of slack on the 24-hour window.
            Assert.True(sat.futurePasses[0].End - sat.futurePasses[0].Start > TimeSpan.FromHours(23.9));
            Assert.True(sat.passIsActive);
            Assert.Equal(0, events);
        }

        [Fact]
        public void AosAndLosFireOncePerPass()
        {
            // A station right under the satellite eight seconds from now, with a minimum of 85
            // degrees, sees a pass of a few seconds.
            Satellite satellite = TestSupport.Satellites()[0].satellite;
            // The sub-satellite point eight seconds ahead, at height 0, becomes the station, so
            // the satellite passes almost straight overhead.
            GeodeticCoordinate under = satellite.Predict(DateTime.UtcNow.AddSeconds(8)).ToGeodetic();
            var station = new GroundStation(new GeodeticCoordinate(under.Latitude, under.Longitude, 0));
            var sat = new SatInfo(85) { satellite = satellite };
            int aos = 0, los = 0;
            sat.eventAOS += (s, e) => aos++;
            // The LOS event arguments carry the satellite's name.
            sat.eventLOS += (s, e) => { los++; Assert.Equal("DEMOSAT-1", e.name); };

            var clock = Stopwatch.StartNew();
            // Polling every 100 ms for 20 seconds with a one-hour window spans the whole short
            // pass. However often reCalculate is called, AOS and LOS must each be raised only
            // once.
            while (clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                sat.reCalculate(station, 1);
                Thread.Sleep(100);
            }
            Assert.Equal(1, aos);
            Assert.Equal(1, los);
        }

        [Fact]
        public void PassesAreRecomputedWhenForced()
        {
            SatInfo sat = Load(1, 0, TestSupport.Station);
            var passes = sat.futurePasses;
            sat.reCalculate(TestSupport.Station, 24);
            // Without forceRecalc, a second reCalculate keeps the same list instance instead of
            // rebuilding it.
            Assert.Same(passes, sat.futurePasses);
            sat.forceRecalc = true;
            sat.reCalculate(TestSupport.Station, 24);
            Assert.NotSame(passes, sat.futurePasses);
            // The forced run clears the flag, so each setting of it leads to only one
            // recomputation.
            Assert.False(sat.forceRecalc);
        }
    }
}
