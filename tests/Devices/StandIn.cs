using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Valvalix.Tests.Devices
{
    /// <summary>
    /// Starts a stand-in of stubs/out (a device on a pseudo terminal, or the name service) in a
    /// folder of its own, and stops it on Dispose. A device's folder is the working folder while
    /// it runs, so its port opens by its plain name, as COM7 does on Windows.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public static readonly string root = FindRoot();

        readonly Process m_Process;

        public string folder { get; }

        /// <summary>
        /// The second word of the stand-in's "ready" line: the port's link, or the service's address.
        /// </summary>
        public string address { get; }

        StandIn(string fileName, string arguments)
        {
            folder = Directory.CreateTempSubdirectory("valvalix-").FullName;
            m_Process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            var ready = m_Process.StandardOutput.ReadLine() ?? throw new Exception("the stand-in did not start");
            address = ready.Split(' ')[1];
        }

        public static StandIn Device(string kind, int id, string port = "COM7")
        {
            var standIn = new StandIn(Path.Combine(root, "stubs", "out", "valvalix-device"), $"{kind} {port} --id {id}");
            Environment.CurrentDirectory = standIn.folder;
            return standIn;
        }

        public static StandIn NameService(string names) =>
            new StandIn("python3", $"{Path.Combine(root, "stubs", "names", "name-service.py")} {names}");

        public void Dispose()
        {
            m_Process.Kill();
            m_Process.WaitForExit();
            if (Environment.CurrentDirectory == folder)
            {
                Environment.CurrentDirectory = root;
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Polls until the condition holds or the time runs out; returns the condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Valvalix.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
