using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LantaNixInstaller.Tests
{
    /// <summary>
    /// A temp folder that holds a run's event log, registry and stand-in log, with the environment
    /// that points the programs and the stand-ins in stubs/ at it.
    /// </summary>
    class Sandbox
    {
        public static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string StubsDir = Path.GetFullPath(Path.Combine(BuildDir, "..", "..", "..", "..", "stubs"));

        public string Dir { get; }

        public Sandbox()
        {
            Dir = Path.Combine(Path.GetTempPath(), "lantanix-" + Guid.NewGuid());
            Directory.CreateDirectory(Dir);
        }

        public Dictionary<string, string> Environment => new Dictionary<string, string>
        {
            ["MONO_IOMAP"] = "all",
            ["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "log"),
            ["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry"),
            ["STUBS_LOG"] = Path.Combine(Dir, "stubs.log"),
            ["PATH"] = StubsDir + ":" + System.Environment.GetEnvironmentVariable("PATH"),
            ["LD_LIBRARY_PATH"] = Path.Combine(StubsDir, "LantaNixCore"),
            ["LANTANIX_WEBCRD_DIR"] = Dir,
        };

        /// <summary>Starts the program as its user would, mono Program.exe, and returns its standard output.</summary>
        public string Run(string exe, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(BuildDir, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            foreach (KeyValuePair<string, string> variable in Environment)
                start.EnvironmentVariables[variable.Key] = variable.Value;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>The event log's messages, oldest first: each entry's file ends with its message and a 0.</summary>
        public string[] EventLogMessages()
        {
            return Directory.GetFiles(Path.Combine(Dir, "log", "Application"), "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => File.ReadLines(f).Last().TrimEnd('\0'))
                .ToArray();
        }

        /// <summary>The commands the stand-ins received: each its name, then its arguments.</summary>
        public string[][] StubCalls()
        {
            string log = Environment["STUBS_LOG"];
            if (!File.Exists(log))
                return new string[0][];
            return File.ReadAllLines(log).Select(l => l.Split('\t')).ToArray();
        }
    }
}
