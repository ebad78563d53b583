using SGPdotNET.Observation;
using System;
using System.Drawing;

namespace SatTrack
{
    /// <summary>
    /// Small helpers shared by SatInfo, ACLog and RadarControl.
    /// </summary>
    public static class Misc
    {
        private const double EarthRadiusKm = 6371.0;

        /// <summary>
        /// Great-circle initial bearing (degrees, 0 to 360) and distance (km) from point 1 to point 2.
        /// </summary>
        public static void getBearingAndDistance(double lat1, double lon1, double lat2, double lon2, out double bearing, out double distanceKm)
        {
            double phi1 = lat1 * Math.PI / 180, phi2 = lat2 * Math.PI / 180;
            double dPhi = phi2 - phi1, dLambda = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dPhi / 2) * Math.Sin(dPhi / 2) + Math.Cos(phi1) * Math.Cos(phi2) * Math.Sin(dLambda / 2) * Math.Sin(dLambda / 2);
            distanceKm = 2 * EarthRadiusKm * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            double y = Math.Sin(dLambda) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLambda);
            bearing = (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        /// <summary>
        /// A 4- or 6-character Maidenhead locator (e.g. JO65 or JO65hq) to the centre of its square.
        /// An invalid locator leaves lat and lon as they were.
        /// </summary>
        public static void gridSquareToLatLon(string grid, ref double lat, ref double lon)
        {
            if (grid == null || (grid.Length != 4 && grid.Length != 6))
                return;
            string g = grid.ToUpper();
            if (g[0] < 'A' || g[0] > 'R' || g[1] < 'A' || g[1] > 'R' || !char.IsDigit(g[2]) || !char.IsDigit(g[3]))
                return;
            if (g.Length == 6 && (g[4] < 'A' || g[4] > 'X' || g[5] < 'A' || g[5] > 'X'))
                return;

            double longitude = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2;
            double latitude = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
            if (g.Length == 6)
            {
                longitude += (g[4] - 'A') * 5.0 / 60 + 2.5 / 60;
                latitude += (g[5] - 'A') * 2.5 / 60 + 1.25 / 60;
            }
            else
            {
                longitude += 1;
                latitude += 0.5;
            }
            lat = latitude;
            lon = longitude;
        }

        /// <summary>
        /// A short countdown text: 2h 05m, 12m 30s or 45s.
        /// </summary>
        public static string prettyTimeSpan(TimeSpan span)
        {
            if (span.TotalHours >= 1)
                return $"{(int)span.TotalHours}h {span.Minutes:D2}m";
            if (span.TotalMinutes >= 1)
                return $"{span.Minutes}m {span.Seconds:D2}s";
            return $"{Math.Max(0, span.Seconds)}s";
        }

        public static void DrawCircle(Graphics g, Pen pen, Point center, int radius)
        {
            g.DrawEllipse(pen, center.X - radius, center.Y - radius, 2 * radius, 2 * radius);
        }

        /// <summary>
        /// A tick every stepDegrees, starting at offsetDegrees from north, between the two radii.
        /// </summary>
        public static void DrawTicks(Graphics g, Point center, int stepDegrees, double offsetDegrees, int outerRadius, int innerRadius, Pen pen)
        {
            for (double degrees = offsetDegrees; degrees < offsetDegrees + 360; degrees += stepDegrees)
            {
                double angle = degrees * Math.PI / 180 - Math.PI / 2;
                g.DrawLine(pen,
                    (float)(center.X + innerRadius * Math.Cos(angle)), (float)(center.Y + innerRadius * Math.Sin(angle)),
                    (float)(center.X + outerRadius * Math.Cos(angle)), (float)(center.Y + outerRadius * Math.Sin(angle)));
            }
        }

        /// <summary>
        /// True while UtcNow lies between the pass's Start and End.
        /// </summary>
        public static bool isPassActive(this SatelliteVisibilityPeriod pass)
        {
            return DateTime.UtcNow > pass.Start && DateTime.UtcNow < pass.End;
        }
    }
}
