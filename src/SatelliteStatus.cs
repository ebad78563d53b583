/*
 * Fetches status reports for one satellite from the web service at the AmsatStatusURL setting and
 * turns the returned JSON array into infoStatus objects, each field filled from the JSON key named
 * in its attribute.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Net;

namespace SatTrack
{
    public class infoStatus
    {
        [JsonProperty("name")]
        public string name;

        [JsonProperty("reported_time")]
        public DateTime time;

        [JsonProperty("callsign")]
        public string callsign;

        [JsonProperty("report")]
        public string report;

        [JsonProperty("grid_square")]
        public string grid;
    }
    public class SatelliteStatus
    {
        List<infoStatus> status;
        public List<infoStatus> getInfo(string name)
        {
            List<infoStatus> list = new List<infoStatus>();
            // The download blocks until the reply arrives; network and JSON errors are not caught
            // here and reach the caller.
            using (WebClient c = new WebClient())
            {
                list = JsonConvert.DeserializeObject<List<infoStatus>>(
                    c.DownloadString(Properties.Settings.Default.AmsatStatusURL + "?name=" + name + " &hours=24"),
                    new Newtonsoft.Json.JsonConverter[]{new IsoDateTimeConverter()
                  {
                      // Day comes before month, and the hour runs 0-23, in reported_time strings.
                      DateTimeFormat = "dd-MM-yyyy HH:mm:ss"
                  }});
            }

            return list;
        }
    }
}
