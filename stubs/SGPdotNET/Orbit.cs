// Stand-in for the SGP.NET orbit library (namespaces SGPdotNET.*), which NuGet here does not
// serve. It holds only the members SatTrack calls. Unlike SGP4/SDP4 it propagates a Keplerian
// orbit from the TLE's mean elements at its epoch, with the secular J2 drift of the node, of the
// argument of perigee and of the mean anomaly, and no drag or other perturbations. Earth rotation
// uses Greenwich mean sidereal time; positions are turned into WGS-84 geodetic coordinates and,
// for a ground station, into topocentric azimuth, elevation, range and range rate.
using System;
using System.Collections.Generic;
using System.Globalization;
using SGPdotNET.CoordinateSystem;
using SGPdotNET.TLE;
using SGPdotNET.Util;

namespace SGPdotNET.Util
{
    public class Angle
    {
        public double Radians { get; }
        public double Degrees => Radians * 180.0 / Math.PI;

        private Angle(double radians)
        {
            Radians = radians;
        }

        public static Angle FromDegrees(double degrees) => new Angle(degrees * Math.PI / 180.0);
        public static Angle FromRadians(double radians) => new Angle(radians);
    }

    internal static class Earth
    {
        public const double Mu = 398600.4418;              // km^3/s^2
        public const double Radius = 6378.137;             // WGS-84 equatorial radius, km
        public const double Flattening = 1.0 / 298.257223563;
        public const double E2 = Flattening * (2 - Flattening);
        public const double J2 = 1.08262668e-3;
        public const double RotationRate = 7.2921150e-5;   // rad/s

        /// <summary>Greenwich mean sidereal time in radians.</summary>
        public static double Gmst(DateTime utc)
        {
            double d = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            double t = d / 36525.0;
            double deg = 280.46061837 + 360.98564736629 * d + 0.000387933 * t * t;
            return ((deg % 360 + 360) % 360) * Math.PI / 180.0;
        }

        /// <summary>Earth-fixed position (km) of a geodetic point.</summary>
        public static double[] ToEcef(double lat, double lon, double alt)
        {
            double n = Radius / Math.Sqrt(1 - E2 * Math.Sin(lat) * Math.Sin(lat));
            return new[]
            {
                (n + alt) * Math.Cos(lat) * Math.Cos(lon),
                (n + alt) * Math.Cos(lat) * Math.Sin(lon),
                (n * (1 - E2) + alt) * Math.Sin(lat)
            };
        }

        public static GeodeticCoordinate ToGeodetic(double[] r)
        {
            double p = Math.Sqrt(r[0] * r[0] + r[1] * r[1]);
            double lat = Math.Atan2(r[2], p * (1 - E2));
            double alt = 0;
            for (int i = 0; i < 10; i++)
            {
                double n = Radius / Math.Sqrt(1 - E2 * Math.Sin(lat) * Math.Sin(lat));
                alt = p / Math.Cos(lat) - n;
                lat = Math.Atan2(r[2], p * (1 - E2 * n / (n + alt)));
            }
            return new GeodeticCoordinate(Angle.FromRadians(lat), Angle.FromRadians(Math.Atan2(r[1], r[0])), alt);
        }
    }
}

namespace SGPdotNET.TLE
{
    public class Tle
    {
        public string Name { get; }
        public DateTime Epoch { get; }
        public double Inclination { get; }          // radians
        public double RightAscension { get; }       // radians
        public double Eccentricity { get; }
        public double ArgumentPerigee { get; }      // radians
        public double MeanAnomaly { get; }          // radians
        public double MeanMotionRevPerDay { get; }

        public Tle(string name, string line1, string line2)
        {
            Name = name.Trim();
            int year = int.Parse(line1.Substring(18, 2), CultureInfo.InvariantCulture);
            double day = Field(line1, 20, 12);
            Epoch = new DateTime(year < 57 ? 2000 + year : 1900 + year, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(day - 1);
            Inclination = Field(line2, 8, 8) * Math.PI / 180;
            RightAscension = Field(line2, 17, 8) * Math.PI / 180;
            Eccentricity = double.Parse("0." + line2.Substring(26, 7).Trim(), CultureInfo.InvariantCulture);
            ArgumentPerigee = Field(line2, 34, 8) * Math.PI / 180;
            MeanAnomaly = Field(line2, 43, 8) * Math.PI / 180;
            MeanMotionRevPerDay = Field(line2, 52, 11);
        }

        private static double Field(string line, int start, int length) =>
            double.Parse(line.Substring(start, length).Trim(), CultureInfo.InvariantCulture);
    }
}

namespace SGPdotNET.CoordinateSystem
{
    public class GeodeticCoordinate
    {
        public Angle Latitude { get; }
        public Angle Longitude { get; }
        public double Altitude { get; }             // km

        public GeodeticCoordinate(Angle latitude, Angle longitude, double altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        /// <summary>
        /// The points at which a satellite above this point stands on the horizon, at the given
        /// number of bearings from fromBearing towards toBearing (spherical Earth).
        /// </summary>
        public List<GeodeticCoordinate> GetFootprintBoundary(Angle fromBearing, Angle toBearing, int points)
        {
            double centralAngle = Math.Acos(Earth.Radius / (Earth.Radius + Altitude));
            double lat1 = Latitude.Radians, lon1 = Longitude.Radians;
            var list = new List<GeodeticCoordinate>();
            for (int i = 0; i < points; i++)
            {
                double bearing = fromBearing.Radians + (toBearing.Radians - fromBearing.Radians) * i / points;
                double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(centralAngle) + Math.Cos(lat1) * Math.Sin(centralAngle) * Math.Cos(bearing));
                double lon2 = lon1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(centralAngle) * Math.Cos(lat1),
                                                Math.Cos(centralAngle) - Math.Sin(lat1) * Math.Sin(lat2));
                lon2 = (lon2 + 3 * Math.PI) % (2 * Math.PI) - Math.PI;
                list.Add(new GeodeticCoordinate(Angle.FromRadians(lat2), Angle.FromRadians(lon2), 0));
            }
            return list;
        }
    }

    /// <summary>An inertial position (km) and velocity (km/s) at a time.</summary>
    public class EciCoordinate
    {
        internal DateTime Time;
        internal double[] Position;
        internal double[] Velocity;

        /// <summary>Position and velocity in the Earth-fixed frame.</summary>
        internal void ToEcef(out double[] r, out double[] v)
        {
            double g = Earth.Gmst(Time), c = Math.Cos(g), s = Math.Sin(g);
            r = new[] { c * Position[0] + s * Position[1], -s * Position[0] + c * Position[1], Position[2] };
            v = new[]
            {
                c * Velocity[0] + s * Velocity[1] + Earth.RotationRate * r[1],
                -s * Velocity[0] + c * Velocity[1] - Earth.RotationRate * r[0],
                Velocity[2]
            };
        }

        public GeodeticCoordinate ToGeodetic()
        {
            ToEcef(out double[] r, out _);
            return Earth.ToGeodetic(r);
        }
    }
}

namespace SGPdotNET.Observation
{
    public class Satellite
    {
        public string Name => Tle.Name;
        public Tle Tle { get; }

        public Satellite(Tle tle)
        {
            Tle = tle;
        }

        public EciCoordinate Predict(DateTime utc)
        {
            double n = Tle.MeanMotionRevPerDay * 2 * Math.PI / 86400.0;
            double e = Tle.Eccentricity, inc = Tle.Inclination;
            // The semi-major axis comes straight from Kepler's third law with the TLE mean motion.
            // SGP4 first recovers the original mean motion and semi-major axis from the TLE value,
            // removing the J2 part of the Kozai mean motion, so the size of the orbit here differs
            // slightly from SGP.NET's.
            double a = Math.Pow(Earth.Mu / (n * n), 1.0 / 3.0);
            double p = a * (1 - e * e);
            double j2 = 1.5 * Earth.J2 * Math.Pow(Earth.Radius / p, 2) * n;
            double sin2i = Math.Sin(inc) * Math.Sin(inc);
            double dt = (utc - Tle.Epoch).TotalSeconds;

            double raan = Tle.RightAscension - j2 * Math.Cos(inc) * dt;
            double argp = Tle.ArgumentPerigee + j2 * (2 - 2.5 * sin2i) * dt;
            double m = Tle.MeanAnomaly + (n + j2 * Math.Sqrt(1 - e * e) * (1 - 1.5 * sin2i)) * dt;

            double ecc = m;
            for (int i = 0; i < 20; i++)
                ecc -= (ecc - e * Math.Sin(ecc) - m) / (1 - e * Math.Cos(ecc));
            double nu = 2 * Math.Atan2(Math.Sqrt(1 + e) * Math.Sin(ecc / 2), Math.Sqrt(1 - e) * Math.Cos(ecc / 2));
            double r = a * (1 - e * Math.Cos(ecc));
            double vf = Math.Sqrt(Earth.Mu / p);
            double[] pf = { r * Math.Cos(nu), r * Math.Sin(nu) };
            double[] vpf = { -vf * Math.Sin(nu), vf * (e + Math.Cos(nu)) };

            // Perifocal to inertial: rotate by the argument of perigee, the inclination and the node.
            double co = Math.Cos(raan), so = Math.Sin(raan), cw = Math.Cos(argp), sw = Math.Sin(argp);
            double ci = Math.Cos(inc), si = Math.Sin(inc);
            double[] px = { co * cw - so * sw * ci, so * cw + co * sw * ci, sw * si };
            double[] qx = { -co * sw - so * cw * ci, -so * sw + co * cw * ci, cw * si };
            var eci = new EciCoordinate { Time = utc, Position = new double[3], Velocity = new double[3] };
            for (int k = 0; k < 3; k++)
            {
                eci.Position[k] = pf[0] * px[k] + pf[1] * qx[k];
                eci.Velocity[k] = vpf[0] * px[k] + vpf[1] * qx[k];
            }
            return eci;
        }
    }

    public class TopocentricObservation
    {
        public Angle Azimuth { get; internal set; }
        public Angle Elevation { get; internal set; }
        public double Range { get; internal set; }       // km
        public double RangeRate { get; internal set; }   // km/s, positive while the satellite recedes
    }

    public class SatelliteVisibilityPeriod
    {
        public Satellite Satellite { get; }
        public DateTime Start { get; }
        public DateTime End { get; }
        public Angle MaxElevation { get; }

        public SatelliteVisibilityPeriod(Satellite satellite, DateTime start, DateTime end, Angle maxElevation)
        {
            Satellite = satellite;
            Start = DateTime.SpecifyKind(start, DateTimeKind.Utc);
            End = DateTime.SpecifyKind(end, DateTimeKind.Utc);
            MaxElevation = maxElevation;
        }
    }

    public class GroundStation
    {
        public GeodeticCoordinate Location { get; }

        public GroundStation(GeodeticCoordinate location)
        {
            Location = location;
        }

        public TopocentricObservation Observe(Satellite satellite, DateTime time)
        {
            satellite.Predict(time).ToEcef(out double[] r, out double[] v);
            double lat = Location.Latitude.Radians, lon = Location.Longitude.Radians;
            double[] o = Earth.ToEcef(lat, lon, Location.Altitude);
            double[] d = { r[0] - o[0], r[1] - o[1], r[2] - o[2] };
            double range = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
            double south = Math.Sin(lat) * Math.Cos(lon) * d[0] + Math.Sin(lat) * Math.Sin(lon) * d[1] - Math.Cos(lat) * d[2];
            double east = -Math.Sin(lon) * d[0] + Math.Cos(lon) * d[1];
            double up = Math.Cos(lat) * Math.Cos(lon) * d[0] + Math.Cos(lat) * Math.Sin(lon) * d[1] + Math.Sin(lat) * d[2];
            double az = Math.Atan2(east, -south);
            return new TopocentricObservation
            {
                Azimuth = Angle.FromRadians(az < 0 ? az + 2 * Math.PI : az),
                Elevation = Angle.FromRadians(Math.Asin(up / range)),
                Range = range,
                RangeRate = (d[0] * v[0] + d[1] * v[1] + d[2] * v[2]) / range
            };
        }

        /// <summary>
        /// One observation every stepSeconds from start to end, both included; with
        /// aboveHorizonOnly set, only those with the satellite above the horizon.
        /// </summary>
        public List<TopocentricObservation> Observe(Satellite satellite, DateTime start, DateTime end, int stepSeconds, bool aboveHorizonOnly)
        {
            var list = new List<TopocentricObservation>();
            for (DateTime t = start; ; t = t.AddSeconds(stepSeconds))
            {
                if (t > end) t = end;
                var observation = Observe(satellite, t);
                if (!aboveHorizonOnly || observation.Elevation.Radians > 0)
                    list.Add(observation);
                if (t == end) break;
            }
            return list;
        }

        /// <summary>
        /// The passes between start and end whose elevation reaches minElevation, found by
        /// stepping with step; AOS and LOS are refined to step / 10^resolution. A pass under way at
        /// start (end) begins (ends) there when clipToStartTime (clipToEndTime) is set, else at its
        /// real AOS (LOS).
        /// </summary>
        public List<SatelliteVisibilityPeriod> Observe(Satellite satellite, DateTime start, DateTime end, TimeSpan step,
            Angle minElevation, bool clipToStartTime, bool clipToEndTime, int resolution)
        {
            double min = minElevation.Radians;
            TimeSpan precision = TimeSpan.FromTicks((long)(step.Ticks / Math.Pow(10, resolution)));
            Func<DateTime, double> elevation = t => Observe(satellite, t).Elevation.Radians;
            var passes = new List<SatelliteVisibilityPeriod>();

            DateTime? aos = null;
            double maxElevation = double.MinValue;
            if (elevation(start) >= min)
            {
                aos = clipToStartTime ? start : Edge(elevation, min, start, -step, start - TimeSpan.FromDays(1), precision);
                maxElevation = elevation(start);
            }
            for (DateTime t = start + step; t - step < end; t += step)
            {
                if (t > end) t = end;
                double el = elevation(t);
                if (aos == null && el >= min)
                {
                    aos = Refine(elevation, min, t - step, t, precision);
                    maxElevation = el;
                }
                else if (aos != null && el < min)
                {
                    passes.Add(new SatelliteVisibilityPeriod(satellite, aos.Value, Refine(elevation, min, t, t - step, precision), Angle.FromRadians(maxElevation)));
                    aos = null;
                }
                else if (aos != null)
                {
                    maxElevation = Math.Max(maxElevation, el);
                }
            }
            if (aos != null)
            {
                DateTime los = clipToEndTime ? end : Edge(elevation, min, end, step, end + TimeSpan.FromDays(1), precision);
                passes.Add(new SatelliteVisibilityPeriod(satellite, aos.Value, los, Angle.FromRadians(maxElevation)));
            }
            return passes;
        }

        /// <summary>Steps from a time in view until the satellite is out of view, then refines.</summary>
        private static DateTime Edge(Func<DateTime, double> elevation, double min, DateTime from, TimeSpan step, DateTime limit, TimeSpan precision)
        {
            for (DateTime t = from + step; step.Ticks > 0 ? t <= limit : t >= limit; t += step)
            {
                if (elevation(t) < min)
                    return Refine(elevation, min, t, t - step, precision);
            }
            return limit;
        }

        /// <summary>Bisects between a time out of view and a time in view to the moment it rises or sets.</summary>
        private static DateTime Refine(Func<DateTime, double> elevation, double min, DateTime below, DateTime above, TimeSpan precision)
        {
            while ((above - below).Duration() > precision)
            {
                DateTime mid = below + TimeSpan.FromTicks((above - below).Ticks / 2);
                if (elevation(mid) >= min) above = mid; else below = mid;
            }
            return above;
        }
    }
}
