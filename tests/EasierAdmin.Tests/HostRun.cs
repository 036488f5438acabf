/*
 * Launches the stub programs under the repository's stubs folder as child dotnet processes, so
 * tests can drive the plugin end to end. Run writes a script into a fresh temporary root that
 * already has BepInEx/config, starts the Host stub with the root and the script path, and returns
 * everything it printed once it exits. RecordsServer starts the other stub on a port chosen by
 * FreePort and waits for its first output line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace EasierAdmin.Tests
{
    /// <summary>Runs the host program in stubs/ on a script, as a person would, and returns what it printed.</summary>
    public static class HostRun
    {
        /// <summary>
        /// The trailing separator is trimmed so that GetDirectoryName returns the parent folder
        /// rather than this folder itself.
        /// </summary>
        private static readonly string Bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// For an output folder such as .../bin/Debug/net10.0 this yields "Debug", so stubs are
        /// loaded from the same build configuration as the tests.
        /// </summary>
        private static readonly string Config = Path.GetFileName(Path.GetDirectoryName(Bin));
        /// <summary>
        /// Five steps up from .../tests/EasierAdmin.Tests/bin/Debug/net10.0 reach the repository
        /// root.
        /// </summary>
        private static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));

        public static string NewRoot()
        {
            // The GUID gives every run its own config folder, so no test sees another test's cfg
            // or saved counts.
            var root = Path.Combine(Path.GetTempPath(), "ea-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            return root;
        }

        /// <summary>Writes the plugin's cfg before the start, as a user editing it would.</summary>
        public static string RootWithConfig(string cfg)
        {
            var root = NewRoot();
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.prilaria.easieradmin.cfg"), cfg);
            return root;
        }

        public static string Run(string script, string root = null)
        {
            root = root ?? NewRoot();
            var file = Path.Combine(root, "script.txt");
            File.WriteAllText(file, script);
            // Both paths are quoted so that a temp path with spaces still arrives as two
            // arguments.
            using (var p = Start("Host", "\"" + root + "\" \"" + file + "\""))
            {
                // All output is read before WaitForExit, so the child cannot stall on a full
                // output pipe while the test waits.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static Process Start(string project, string args)
        {
            var dll = Path.Combine(Repo, "stubs", project, "bin", Config, "net10.0", project + ".dll");
            return Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + args) { RedirectStandardOutput = true, UseShellExecute = false });
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>One records server replacement for the tests that need it, on a free port of this machine.</summary>
    public sealed class RecordsServer : IDisposable
    {
        public readonly string Url;
        private readonly Process process;

        public RecordsServer()
        {
            var port = HostRun.FreePort();
            Url = "http://127.0.0.1:" + port;
            process = HostRun.Start("RecordsServer", port.ToString());
            // One line is read and discarded, so construction returns only after the stub has
            // written its first line.
            process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// This is the cfg text that RootWithConfig writes, pointing the plugin's records server at
        /// this instance.
        /// </summary>
        public string Config { get { return "[Records]\nServer = " + Url + "\n"; } }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
