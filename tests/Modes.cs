using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ZALVIZO.Tests {
    /// <summary>
    /// Runs the built program with a command-line mode, as a user does, and reads what it writes.
    /// </summary>
    public class Modes {
        static string Program { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALVIZO-Updater.exe"); } }
        static string Run(params string[] args) {
            string report = Path.Combine(Path.GetTempPath(), "zalvizo-report-" + Guid.NewGuid().ToString("N") + ".txt");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Program + "\" " + args[0] + " \"" + report + "\"" + (args.Length > 1 ? " \"" + args[1] + "\"" : "")) { UseShellExecute = false };
            using (Process p = Process.Start(start)) { Assert.True(p.WaitForExit(120000), "timed out"); Assert.Equal(0, p.ExitCode); }
            try { return File.ReadAllText(report); } finally { File.Delete(report); }
        }
        [Fact] public void SelfTestPasses() { Assert.StartsWith("PASS", Run("--self-test")); }
    }
}
