/*
 * Exercises the Transponder store and TransponderData: JSON export and import for all satellites
 * or one, survival of bad settings and files, CSV import, the split check and
 * SatInfo.loadTransponders. A new Transponder reads the list saved by the last change, so separate
 * instances act as views of the same stored data. Tests call deleteAll first where leftover
 * entries would interfere.
 */
using SatTrack.RadioInterface;
using System.IO;
using Xunit;

namespace SatTrack.Tests
{
    public class TransponderTests
    {
        /// <summary>
        /// Every test entry uses 0 as the fifth argument, a USB downlink, an LSB uplink and an
        /// inverting transponder, so only the satellite, name and two frequencies vary.
        /// </summary>
        private static TransponderData Entry(string sat, string name, long down, long up) =>
            new TransponderData(sat, name, down, up, 0, radioInterface.radioMode.USB, radioInterface.radioMode.LSB,
                TransponderData.transponderMode.Inverting, "", "");

        [Fact]
        public void JsonExportAndImportOfAllOrOneSatelliteGoThroughTheStoredList()
        {
            var transponders = new Transponder();
            transponders.deleteAll();
            transponders.Insert(Entry("DEMOSAT-1", "V/U", 435800000, 145900000));
            transponders.Insert(Entry("DEMOSAT-1", "FM", 435300000, 145850000));
            transponders.Insert(Entry("DEMOSAT-2", "U/V", 145900000, 435600000));
            string all = Path.GetTempFileName(), one = Path.GetTempFileName();
            transponders.exportTransponderJSon(all);
            // The second file holds only the DEMOSAT-2 entry.
            transponders.exportTransponderJSon(one, "DEMOSAT-2");

            transponders.Delete("DEMOSAT-1", "FM");
            Assert.Null(transponders.getTransponder("DEMOSAT-1", "FM"));
            // With the FM entry gone, getTransponder without a name returns the remaining V/U
            // entry, whose uplink is 145.9 MHz.
            Assert.Equal(145900000, transponders.getTransponder("DEMOSAT-1").frequencyUplink);

            // A fresh Transponder reads the list that the last change saved.
            transponders = new Transponder();
            // Importing the full file for DEMOSAT-1 brings back both of its entries in file order,
            // and DEMOSAT-2's single entry is still there.
            transponders.importTransponderJSon(all, "DEMOSAT-1");
            Assert.Equal(new[] { "V/U", "FM" }, transponders.getTransponderList("DEMOSAT-1").ConvertAll(t => t.transponderName));
            Assert.Single(transponders.getTransponderList("DEMOSAT-2"));

            // Importing the one-satellite file without a name replaces the stored list. Afterwards
            // DEMOSAT-1 has no entries, and DEMOSAT-2's entry returns with its uplink frequency,
            // uplink mode and transponder mode intact.
            transponders.importTransponderJSon(one);
            Assert.Empty(new Transponder().getTransponderList("DEMOSAT-1"));
            TransponderData imported = new Transponder().getTransponder("DEMOSAT-2", "U/V");
            Assert.Equal(435600000, imported.frequencyUplink);
            Assert.Equal(radioInterface.radioMode.LSB, imported.modeUplink);
            Assert.Equal(TransponderData.transponderMode.Inverting, imported.transponder);
        }

        [Fact]
        public void ABadSettingOrImportFileLosesNoTransponders()
        {
            // A stored setting that is not valid JSON must not stop a Transponder from being built
            // and used.
            TestSupport.Settings("AllTransponders", "{not json");
            var transponders = new Transponder();
            transponders.Insert(Entry("DEMOSAT-1", "V/U", 435800000, 145900000));

            string bad = Path.GetTempFileName();
            File.WriteAllText(bad, "{not json");
            // Malformed content throws with or without a satellite name, and a missing file throws
            // FileNotFoundException. None of these failures removes the entry inserted earlier.
            Assert.ThrowsAny<System.Exception>(() => transponders.importTransponderJSon(bad));
            Assert.ThrowsAny<System.Exception>(() => transponders.importTransponderJSon(bad, "DEMOSAT-1"));
            Assert.Throws<FileNotFoundException>(() => transponders.importTransponderJSon(bad + ".missing"));
            Assert.Single(new Transponder().getTransponderList("DEMOSAT-1"));
        }

        [Fact]
        public void CsvImportReadsOneSatellitesLinesInHertz()
        {
            // CSV frequencies are in kilohertz and may have decimals, so 435600.5 becomes
            // 435600500 Hz.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[]
            {
                "DEMOSAT-1,145900,435600.5,LSB,USB,REV,x,y, Linear ",
                "DEMOSAT-1,435300,145850,FM-D,USB-D,nor,x,y",
                "DEMOSAT-1,435300,,CW,DV,beacon,x,y",
                "DEMOSAT-2,145900,435600,LSB,USB,REV,x,y,Other",
                "DEMOSAT-1,145900,435600,LSB,USB,REV,x",
            });
            // Of the five lines, the DEMOSAT-2 line and the seven-field line are left out, leaving
            // three entries.
            var list = new Transponder().importTransponderList(file, "DEMOSAT-1");

            Assert.Equal(3, list.Count);
            // The name is the ninth field, trimmed of its spaces.
            Assert.Equal("Linear", list[0].transponderName);
            Assert.Equal(145900000, list[0].frequencyDownlink);
            Assert.Equal(435600500, list[0].frequencyUplink);
            Assert.Equal(radioInterface.radioMode.LSB, list[0].modeUplink);
            Assert.Equal(radioInterface.radioMode.USB, list[0].modeDownlink);
            Assert.Equal(TransponderData.transponderMode.Inverting, list[0].transponder);
            // FM-D maps to FMD and USB-D to USBD, while nor gives a Normal transponder.
            Assert.Equal(radioInterface.radioMode.FMD, list[1].modeUplink);
            Assert.Equal(radioInterface.radioMode.USBD, list[1].modeDownlink);
            Assert.Equal(TransponderData.transponderMode.Normal, list[1].transponder);
            // A line with no ninth field takes its name from the entry's ToString().
            Assert.Equal(list[1].ToString(), list[1].transponderName);
            // An empty uplink field becomes 0, and a type the importer does not recognise, such as
            // beacon, becomes Unknown.
            Assert.Equal(0, list[2].frequencyUplink);
            Assert.Equal(radioInterface.radioMode.DV, list[2].modeDownlink);
            Assert.Equal(TransponderData.transponderMode.Unknown, list[2].transponder);
        }

        [Fact]
        public void SplitNeedsAnUplinkWithinTenMegahertz()
        {
            // 145.8 and 145.99 MHz are 190 kHz apart, well within 10 MHz, so the entry is split. A
            // 435 MHz uplink or an uplink of 0 is not split.
            Assert.True(Entry("A", "x", 145800000, 145990000).isSplit());
            Assert.False(Entry("A", "x", 145900000, 435000000).isSplit());
            Assert.False(Entry("A", "x", 145900000, 0).isSplit());
        }

        [Fact]
        public void SatInfoLoadTranspondersReachesTheStore()
        {
            new Transponder().deleteAll();
            string file = Path.GetTempFileName();
            var other = new Transponder();
            other.Insert(Entry("DEMOSAT-1", "V/U", 435800000, 145900000));
            other.Insert(Entry("DEMOSAT-2", "U/V", 145900000, 435600000));
            other.exportTransponderJSon(file);
            other.deleteAll();

            // loadTransponders on DEMOSAT-1's SatInfo imports only that satellite's entries from
            // the exported file into the shared store.
            TestSupport.Satellites()[0].loadTransponders(file);
            Assert.Equal("V/U", new Transponder().getTransponder("DEMOSAT-1").transponderName);
            Assert.Null(new Transponder().getTransponder("DEMOSAT-2"));
        }
    }
}
