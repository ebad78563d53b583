using SatTrack.Properties;
using SGPdotNET.CoordinateSystem;
using SGPdotNET.Observation;
using SGPdotNET.Util;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

// The tests share Settings.Default and the forms' UI thread, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SatTrack.Tests
{
    internal static class TestSupport
    {
        public const string TleFile = "satellites.tle";
        public static readonly GroundStation Station =
            new GroundStation(new GeodeticCoordinate(Angle.FromDegrees(0), Angle.FromDegrees(0), 0));

        /// <summary>Settings back to their defaults, then the given ones.</summary>
        public static void Settings(params object[] nameValues)
        {
            Properties.Settings.Default.Reset();
            for (int i = 0; i < nameValues.Length; i += 2)
                Properties.Settings.Default[(string)nameValues[i]] = nameValues[i + 1];
        }

        /// <summary>
        /// A domain started as `mono SatTrack.exe` starts (here with no arguments, so it only prints
        /// its usage): SatTrack.exe is the entry assembly and SatTrack.exe.config its config, so
        /// user settings are saved to and read from the program's own user.config.
        /// </summary>
        public static AppDomain ProgramDomain()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain program = AppDomain.CreateDomain("SatTrack", null, new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = System.IO.Path.Combine(folder, "SatTrack.exe.config"),
            });
            program.ExecuteAssembly(System.IO.Path.Combine(folder, "SatTrack.exe"), new string[0]);
            return program;
        }

        public static List<SatInfo> Satellites() => Program.loadSatellites(TleFile, Station);

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(condition(), "condition not met within " + timeoutMs + " ms");
        }
    }

    /// <summary>A pseudo-terminal: the code under test opens SlavePath, the test talks on the master.</summary>
    internal sealed class Pty : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc")] private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
        [DllImport("libc")] private static extern IntPtr ttyname(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, uint count, int timeoutMs);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);

        private readonly int master, slave;
        public string SlavePath { get; }

        public Pty()
        {
            Assert.Equal(0, openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            SlavePath = Marshal.PtrToStringAnsi(ttyname(slave));
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            write(master, bytes, (IntPtr)bytes.Length);
        }

        /// <summary>What arrives until the text ends with the marker, or the time-out.</summary>
        public string ReadUntil(string marker, int timeoutMs = 3000)
        {
            var text = new StringBuilder();
            var buffer = new byte[4096];
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!text.ToString().EndsWith(marker) && DateTime.Now < end)
            {
                var fd = new PollFd { fd = master, events = 1 };
                int count = poll(ref fd, 1, 50) > 0 ? (int)read(master, buffer, (IntPtr)buffer.Length) : 0;
                if (count > 0)
                    text.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }
            return text.ToString();
        }

        public void Dispose()
        {
            close(slave);
            close(master);
        }
    }
}
