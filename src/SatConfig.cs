/*
 * Holds a satellite and transponder name; both fields start null until assigned.
 */
using System;

namespace SatTrack
{
    public class SatConfig
    {
        public String satName;
        public String transponderName;

        public SatConfig()
        {
            // Konstruktor din standard
        }
    }
}
