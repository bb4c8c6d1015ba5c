using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvidor.Daltavia.Stubble.Tests
{
    /// <summary>
    /// Starts the built player as a user does, under mono, and hands back its exit code and log.
    /// </summary>
    static class PlayerProcess
    {
        public static string ExePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Syvidor.Daltavia.Stubble.Player.exe");

        /// <summary>
        /// A new temporary folder holding the given files (name, text).
        /// </summary>
        public static string NewFolder(params string[] namesAndTexts)
        {
            var dir = Path.Combine(Path.GetTempPath(), "stubble-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            for (int i = 0; i < namesAndTexts.Length; i += 2)
                File.WriteAllText(Path.Combine(dir, namesAndTexts[i]), namesAndTexts[i + 1]);
            return dir;
        }

        /// <summary>
        /// Runs the exe in dir; the log is demo.log (written with -dbg) followed by the console output.
        /// </summary>
        public static (int ExitCode, string Log) Run(string dir, params string[] args) => RunExe(ExePath, dir, args);

        public static (int ExitCode, string Log) RunExe(string exe, string dir, params string[] args)
        {
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException(output);
                }
                var logPath = Path.Combine(dir, "demo.log");
                var log = File.Exists(logPath) ? File.ReadAllText(logPath) : "";
                return (process.ExitCode, log + output + stderr.Result);
            }
        }
    }
}
