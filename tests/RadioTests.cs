/*
 * Runs the FT-991A Doppler loop against a simulated rig on a pseudo-terminal. The Rig thread
 * parses semicolon-terminated CAT commands from the pty, answers frequency and mode queries and
 * applies sets. Meanwhile RadioFT991A opens the pty's slave path as its serial port. The test and
 * the Rig thread share the VFO fields under lock(rig), so the test can turn the dial between the
 * radio's polls and watch the loop react.
 */
using SatTrack.RadioInterface;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace SatTrack.Tests
{
    public class RadioTests
    {
        /// <summary>The rig's side of CAT on the pty: both VFOs, the selected one and the modes.</summary>
        private class Rig
        {
            /// <summary>
            /// VFO frequencies in Hz; both start equal.
            /// </summary>
            public long A = 14250000, B = 14250000;
            public string Selected = "A";
            /// <summary>
            /// volatile because the test thread sets it while Serve polls it.
            /// </summary>
            public volatile bool Stopped;
            public readonly Dictionary<string, char> Mode = new Dictionary<string, char> { { "A", '2' }, { "B", '2' } };

            public void Serve(Pty pty)
            {
                string buffer = "";
                while (!Stopped)
                {
                    // The 200 ms timeout lets the loop check Stopped even when nothing arrives.
                    buffer += pty.ReadUntil(";", 200);
                    int end;
                    // Handles every complete command in the buffer; a partial one waits for the
                    // next read.
                    while ((end = buffer.IndexOf(';')) >= 0)
                    {
                        string command = buffer.Substring(0, end);
                        buffer = buffer.Substring(end + 1);
                        // Locking on the rig makes each command and the test's locked edits apply
                        // one at a time.
                        lock (this)
                        {
                            // A bare FA or FB is a query, answered with nine digits: 145899000
                            // gives "FA145899000;".
                            if (command == "FA" || command == "FB")
                                pty.Write(command + (command == "FA" ? A : B).ToString("D9") + ";");
                            else if (command == "MD0")
                                pty.Write("MD0" + Mode[Selected] + ";");
                            else if (command.StartsWith("FA"))
                                A = long.Parse(command.Substring(2));
                            else if (command.StartsWith("FB"))
                                B = long.Parse(command.Substring(2));
                            else if (command.StartsWith("VS"))
                                Selected = command == "VS0" ? "A" : "B";
                            else if (command == "SV")
                            {
                                // SV swaps the two VFOs, modes included.
                                long a = A; A = B; B = a;
                                char mode = Mode["A"]; Mode["A"] = Mode["B"]; Mode["B"] = mode;
                            }
                            else if (command.StartsWith("MD0"))
                                Mode[Selected] = command[3];
                        }
                    }
                }
            }
        }

        [Fact]
        public void DopplerLoopTunesBothVfosAndFollowsTheOperatorsDial()
        {
            TestSupport.Settings();
            using (var pty = new Pty())
            {
                var rig = new Rig();
                var serve = new Thread(() => rig.Serve(pty));
                serve.Start();
                try
                {
                    var radio = new RadioFT991A();
                    Assert.True(radio.initCommunication(pty.SlavePath, 38400));
                    // VFO A follows 145900000 less the first value (145899000), and VFO B follows
                    // 435600000 less the second (435603000).
                    radio.setDoppler(1000, -3000);
                    radio.setTransponderForSatellite(145900000, 435600000, 0, true, false);
                    radio.setUplinkRadioMode(radioInterface.radioMode.LSB, false);
                    radio.setDownlinkRadioMode(radioInterface.radioMode.USB, false);
                    // Starts the loop that keeps writing to the rig.
                    radio.sendUpdates(true);
                    // Modes are set per VFO, so A and B end with different codes.
                    TestSupport.WaitUntil(() => rig.Mode["A"] == '2' && rig.Mode["B"] == '1');

                    TestSupport.WaitUntil(() => rig.A == 145899000 && rig.B == 435603000);
                    radio.setDoppler(2000, -6000);
                    // New Doppler values move both VFOs: 145900000 − 2000 and 435600000 + 6000.
                    TestSupport.WaitUntil(() => rig.A == 145898000 && rig.B == 435606000);
                    Assert.Equal(radioInterface.radioMode.USB, radio.mainVFOMode);

                    // The operator turns the dial 5 kHz up: the satellite downlink follows it, and the
                    // inverting transponder's uplink moves 5 kHz down.
                    lock (rig) rig.A += 5000;
                    // With 2 kHz of Doppler, A at 145903000 means a satellite downlink of
                    // 145905000.
                    TestSupport.WaitUntil(() => radio.satDownlinkFrequency == 145905000);
                    // The transponder inverts, so the uplink moves 5 kHz down: 435606000 − 5000.
                    TestSupport.WaitUntil(() => rig.B == 435601000);
                    Thread.Sleep(1500);
                    // After the wait, A has not been pulled back, so the dial change is kept.
                    Assert.Equal(145903000, rig.A);

                    // On a normal transponder the uplink moves with the downlink.
                    radio.setTransponderForSatellite(145900000, 435600000, 0, false, false);
                    TestSupport.WaitUntil(() => rig.A == 145898000 && rig.B == 435606000);
                    Thread.Sleep(1500);
                    lock (rig) rig.A += 5000;
                    // Non-inverting, so the uplink moves up: 435606000 + 5000.
                    TestSupport.WaitUntil(() => rig.B == 435611000);
                    radio.Close();
                }
                finally
                {
                    // The pty's descriptors must not be used once they are closed and reused.
                    rig.Stopped = true;
                    // Joined before the using block disposes the pty.
                    serve.Join();
                }
            }
        }
    }
}
