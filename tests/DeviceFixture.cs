/*
 * One instance is shared by every test class in the "device" collection. The constructor starts
 * one device process per mode and waits until each is reachable, and Dispose stops whichever are
 * still running and deletes the temp folder. Tests can start more processes through Start, which
 * puts them under the same cleanup, and end them early with Stop. The assembly attribute runs
 * tests one at a time, so no two tests talk to the shared devices at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AltaDex.Tests
{
    /// <summary>
    /// Starts the device stand-in (stubs/device.py) on a serial RTU pty, a serial ASCII pty and
    /// Modbus TCP, and stops them after the tests. Mono opens a pty only with
    /// stubs/modemlines.so preloaded into the test host, which stubs/run.sh does.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        /// <summary>
        /// The process id in the folder name keeps the pty paths of two test runs apart.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "altadex-tests-" + Process.GetCurrentProcess().Id);
        public readonly string RtuPort = Path.Combine(Folder, "rtu");
        public readonly string AsciiPort = Path.Combine(Folder, "ascii");
        public readonly int TcpPort = FreePort();
        private readonly List<Process> _devices = new List<Process>();

        public DeviceFixture()
        {
            Directory.CreateDirectory(Folder);
            Start("rtu", RtuPort);
            Start("ascii", AsciiPort);
            Start("tcp", TcpPort.ToString());
        }

        public Process Start(string mode, string where)
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // This walks up from the test binaries' folder until a parent holds stubs/device.py.
            while (!File.Exists(Path.Combine(stubs, "stubs", "device.py")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            Process device = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "\"" + Path.Combine(stubs, "stubs", "device.py") + "\" " + mode + " \"" + where + "\"") { UseShellExecute = false });
            _devices.Add(device);
            // A TCP device counts as ready once it accepts a connection, and a serial one once its
            // pty path exists.
            Assert.True(Until(() => mode == "tcp" ? Listening(int.Parse(where)) : File.Exists(where)), "the stand-in did not start");
            return device;
        }

        /// <summary>SIGTERM, so that the stand-in stops its socat too.</summary>
        public void Stop(Process device)
        {
            // This waits for kill itself first, then for the device to exit.
            Process.Start("kill", device.Id.ToString()).WaitForExit();
            device.WaitForExit();
        }

        public void Dispose()
        {
            foreach (Process device in _devices)
            {
                if (!device.HasExited)
                    Stop(device);
            }
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port. The listener is stopped before returning, so
        /// the port is free at that moment but not held.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// This checks every 20 ms until the condition holds or the time runs out; with the default
        /// 10 seconds that is about 500 checks.
        /// </summary>
        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private static bool Listening(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }
}
