/*
 * Keeps satellite transponder records (frequencies, modes, transponder type) and holds the list
 * for all satellites in memory, mirrored as indented JSON in an application setting. The
 * Transponder constructor loads that setting once. Insert, the Delete overloads, deleteAll and
 * both JSON imports change the in-memory list and then call saveTransponderList to write it back.
 * The JSON exports write either the whole list or one satellite's entries, and
 * importTransponderList parses a comma-separated file into records for one satellite and returns
 * them without storing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Collections;
using System.Globalization;


namespace SatTrack
{
    /// <summary>
    /// One transponder of one satellite; the fields are public so Newtonsoft.Json writes them when
    /// the list is serialized.
    /// </summary>
    public class TransponderData
    {
        public string transponderName;       // transponder name
        public string satName;               // sat name
        /// <summary>
        /// Frequencies are held in Hz; importTransponderList converts kHz values from its file by
        /// multiplying by 1000.
        /// </summary>
        public long frequencyDownlink;       // station downlink frequency
        public long frequencyUplink;         // station uplink - Frequency zero inhibit upling
        public long offsetUplink;
        public RadioInterface.radioInterface.radioMode modeDownlink;    // downlink mode (USB/LSB/FM/NONE)
        public RadioInterface.radioInterface.radioMode modeUplink;      // uplink mode (USB/LSB/FM/NONE)
        /// <summary>
        /// importTransponderList sets Unknown when the type column contains neither "NOR" nor
        /// "REV".
        /// </summary>
        public enum transponderMode
        {
            Normal, // U/D
            Inverting,  // U/D
            Unknown,    // both part can be U or D

        };
        public transponderMode transponder;         // sat transponder type
        public string currentStatusNickname;
        public string description;                 // description

        /// <summary>
        /// The name is derived only after every field is set, because ToString reads the
        /// frequencies, modes and description.
        /// </summary>
        public TransponderData(string satName,
            string transponderName,
            long freqDown,            // transponder freq Down in Hz
            long freqUp,              // 0: no uplink
            long offset,              //0: no uplink
            RadioInterface.radioInterface.radioMode modeDown,
            RadioInterface.radioInterface.radioMode modeUp,
            transponderMode mode,
            string Description,
            string currentStatusNickname
            )
        {
            this.transponderName = transponderName;
            this.satName = satName;
            frequencyDownlink = freqDown;
            frequencyUplink = freqUp;
            offsetUplink = offset;
            this.modeDownlink = modeDown;
            this.modeUplink = modeUp;
            this.transponder = mode;
            this.description = Description;
            this.currentStatusNickname = currentStatusNickname;
            // Only an empty name is replaced; a null name stays null.
            if (transponderName == string.Empty)
                this.transponderName = ToString();

        }
        public bool isSplit()
        {
            // True only for a nonzero uplink within 10 MHz of the downlink: 145,990,000 against
            // 145,800,000 differs by 190 kHz and gives true, while 145,900,000 against 435,000,000
            // differs by 289.1 MHz and gives false.
            return frequencyUplink > 0 && Math.Abs(frequencyUplink - frequencyDownlink) < (10 * 1000000);      // split > 10 MHz? it's a sat split not UHO
        }
        public override string ToString()
        {
            string ret;
            // Integer division truncates Hz to whole kHz, and "#,##0" adds the current culture's
            // group separators, so 145,800,500 Hz shows as 145,800 in an English culture.
            string f = (frequencyDownlink / 1000).ToString("#,##0");
            string r = (frequencyUplink / 1000).ToString("#,##0");
            ret = f + "/" + r + " - " + modeDownlink.ToString() + "/" + modeUplink.ToString();
            if (description.Length == 0)
                return ret;
            return ret + " - " + description;
        }
    };

    public class Transponder
    {
        /// <summary>
        /// The in-memory list for all satellites; saveTransponderList writes it back to the setting
        /// after every change.
        /// </summary>
        List<TransponderData> listTransponderAllSats;

        public Transponder()
        {
            try
            {
                listTransponderAllSats = JsonConvert.DeserializeObject<List<TransponderData>>(Properties.Settings.Default.AllTransponders);
                // A null result is replaced so that the other methods can use the list without a
                // null check.
                if (listTransponderAllSats == null)
                    listTransponderAllSats = new List<TransponderData>();
            }
            catch (Exception)
            {
                // A setting that is not valid JSON also leaves an empty list.
                listTransponderAllSats = new List<TransponderData>();
            }
        }
        public void exportTransponderJSon(string filename)
        {
            // An empty file name does nothing.
            if (filename.Length == 0)
                return;
            string ret = JsonConvert.SerializeObject(listTransponderAllSats, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(filename, ret);
        }
        public void exportTransponderJSon(string filename, string satname)
        {
            if (filename.Length == 0)
                return;
            // Only this satellite's entries are written, as a JSON array in the same shape as the
            // full export.
            var list = getTransponderList(satname);
            string ret = JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(filename, ret);
        }
        public void importTransponderJSon(string filename)
        {
            if (filename.Length == 0)
                return;
            // The file is read before the stored list is cleared, so a file that cannot be read
            // leaves the stored transponders as they were.
            string jtext = File.ReadAllText(filename);
            var list = JsonConvert.DeserializeObject<List<TransponderData>>(jtext);
            deleteAll();
            listTransponderAllSats = list;
            if (listTransponderAllSats == null)
                listTransponderAllSats = new List<TransponderData>();
            saveTransponderList();
        }
        public void importTransponderJSon(string filename, string satname)
        {
            if (filename.Length == 0)
                return;

            string jtext = File.ReadAllText(filename);
            var list = JsonConvert.DeserializeObject<List<TransponderData>>(jtext);
            if (list == null)
                list = new List<TransponderData>();


            // Entries for other satellites are dropped; the name must match exactly, case
            // included.
            list.RemoveAll(r => r.satName != satname);
            Delete(satname);    // delete previous transponders of this sat, once the file is read
            // Entries are appended without a duplicate check, so the Delete above is what keeps
            // one copy per transponder.
            listTransponderAllSats.AddRange(list);
            saveTransponderList();
        }

        /// <summary>
        /// Expects lines with no header: field 0 is the satellite name, 1 the downlink and 2 the
        /// uplink in kHz, 3 the uplink mode, 4 the downlink mode, 5 the type, and 8 an optional
        /// description; fields 6 and 7 are not read. The result is only returned and is never
        /// stored, and an empty file name returns null rather than an empty list.
        /// </summary>
        public List<TransponderData> importTransponderList(string filename, string satname)
        {
            // read all lines from file
            // no header
            // remove spaces
            // split comma
            // assign fields

            if (filename.Length == 0)
                return null;
            List<TransponderData> listImported = new List<TransponderData>();

            string[] lines = File.ReadAllLines(filename);
            for (int i = 0; i < lines.Length; i++)
            {
                // Only the ends of the whole line are trimmed, so inner fields keep their spaces
                // and the mode switches below match only exact tokens such as "USB".
                lines[i] = lines[i].Trim(' ');
                var splt = lines[i].Split(',');
                // Lines with any other field count are skipped, including a line whose description
                // itself contains a comma.
                if (splt.Length == 8 || splt.Length == 9)
                {
                    if (splt[0] == satname)
                    {
                        RadioInterface.radioInterface.radioMode modeUp = RadioInterface.radioInterface.radioMode.NotDefined;
                        RadioInterface.radioInterface.radioMode modeDown = RadioInterface.radioInterface.radioMode.NotDefined;
                        TransponderData.transponderMode transmode = TransponderData.transponderMode.Unknown;

                        // An uplink token that is not listed leaves the mode as NotDefined.
                        switch (splt[3])
                        {
                            case "LSB": modeUp = RadioInterface.radioInterface.radioMode.LSB; break;
                            case "USB": modeUp = RadioInterface.radioInterface.radioMode.USB; break;
                            case "FM": modeUp = RadioInterface.radioInterface.radioMode.FM; break;
                            case "CW": modeUp = RadioInterface.radioInterface.radioMode.CW; break;
                            case "LSB-D": modeUp = RadioInterface.radioInterface.radioMode.LSBD; break;
                            case "USB-D": modeUp = RadioInterface.radioInterface.radioMode.USBD; break;
                            case "FM-D": modeUp = RadioInterface.radioInterface.radioMode.FMD; break;
                            case "DV": modeUp = RadioInterface.radioInterface.radioMode.DV; break;
                        }

                        switch (splt[4])
                        {
                            case "LSB": modeDown = RadioInterface.radioInterface.radioMode.LSB; break;
                            case "USB": modeDown = RadioInterface.radioInterface.radioMode.USB; break;
                            case "FM": modeDown = RadioInterface.radioInterface.radioMode.FM; break;
                            case "CW": modeDown = RadioInterface.radioInterface.radioMode.CW; break;
                            case "LSB-D": modeDown = RadioInterface.radioInterface.radioMode.LSBD; break;
                            case "USB-D": modeDown = RadioInterface.radioInterface.radioMode.USBD; break;
                            case "FM-D": modeDown = RadioInterface.radioInterface.radioMode.FMD; break;
                            case "DV": modeDown = RadioInterface.radioInterface.radioMode.DV; break;
                        }

                        // The match is a case-insensitive substring test, with "NOR" checked
                        // first: "Normal" gives Normal, "Reverse" gives Inverting, and text
                        // containing both gives Normal.
                        if (splt[5].ToUpper().Contains("NOR"))
                            transmode = TransponderData.transponderMode.Normal;
                        else if (splt[5].ToUpper().Contains("REV"))
                            transmode = TransponderData.transponderMode.Inverting;



                        string desc;
                        if (splt.Length == 8)
                            desc = string.Empty;
                        else
                            desc = splt[8].Trim(' ');
                        // Empty frequency fields become 0, so an empty uplink column produces a
                        // record with no uplink.
                        if (splt[1] == string.Empty)
                            splt[1] = "0";
                        if (splt[2] == string.Empty)
                            splt[2] = "0";

                        TransponderData t = null;
                        // Values are parsed with a '.' decimal point and scaled from kHz to Hz,
                        // then truncated, so "145900.5" becomes 145,900,500. A field that is not a
                        // number throws and ends the whole import, and an empty description lets
                        // the constructor build the name.
                        t = new TransponderData(satName: splt[0],
                                                transponderName: desc,
                                                   freqDown: (long)(double.Parse(splt[1], CultureInfo.InvariantCulture) * 1000f),
                                                   freqUp: (long)(double.Parse(splt[2], CultureInfo.InvariantCulture) * 1000f),
                                                   offset: 0,
                                                   modeDown: modeDown,
                                                   modeUp: modeUp,
                                                   mode: transmode,
                                                   Description: desc,
                                                   currentStatusNickname: string.Empty
                                                   );
                        listImported.Add(t);
                    }
                }
            }
            return listImported;
        }
        public void deleteAll()
        {
            // The cleared list is persisted at once.
            listTransponderAllSats.Clear();
            saveTransponderList();
        }
        public void Insert(TransponderData trans)
        {
            listTransponderAllSats.Add(trans);
            saveTransponderList();
        }
        public TransponderData getTransponder(string satname, string transponderName)
        {
            // A null or empty transponder name returns null without searching.
            if (transponderName == null || transponderName.Length == 0)
                return null;

            IEnumerable<TransponderData> ret = null;
            try
            {
                ret = listTransponderAllSats.Where(r => r.satName == satname && r.transponderName == transponderName);
            }
            catch (Exception)
            {
            }
            if (ret.ToList().Count == 0)
                return null;
            // Returns the first entry that matches both names, or null when none matches.
            return ret.ToList()[0];
        }
        public TransponderData getTransponder(string satname)
        {
            try
            {
                // Indexing an empty result throws, and that exception is turned into the null
                // return for a satellite with no entries.
                return listTransponderAllSats.Where(s => s.satName == satname).ToList()[0];
            }
            catch (Exception)
            {
                return null;
            }
        }
        public void Delete(string satname, string transponderName)
        {
            // Every entry matching both names is removed, not just the first.
            listTransponderAllSats.RemoveAll(r => r.satName == satname && r.transponderName == transponderName);
            saveTransponderList();
        }
        public void Delete(string satname)
        {
            listTransponderAllSats.RemoveAll(r => r.satName==satname);
            saveTransponderList();
        }
        public void saveTransponderList()
        {
            // The whole list is serialized on every call, and Save persists the settings store.
            Properties.Settings.Default.AllTransponders = JsonConvert.SerializeObject(listTransponderAllSats,Newtonsoft.Json.Formatting.Indented);
            Properties.Settings.Default.Save();
        }
        public List<TransponderData> getTransponderList(string satname)
        {
            // Returns a new list that holds the same record objects, so edits to a returned record
            // change the stored one but reach the setting only on the next saveTransponderList.
            return listTransponderAllSats.Where(s => s.satName == satname).ToList();
        }
    }
}
