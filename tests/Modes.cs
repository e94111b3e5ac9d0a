using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

// Windows from both test classes share one screen, and the corner test reads that screen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVIZO.Tests {
    /// <summary>
    /// Runs the built program with a command-line mode, as a user does through start.sh, and
    /// checks what it writes.
    /// </summary>
    public class Modes : IDisposable {
        /// <summary>
        /// The program runs from stubs/, where Engine finds the tar.exe stand-in under Mono.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        readonly string folder = Path.Combine(Path.GetTempPath(), "zalvizo-modes-" + Guid.NewGuid().ToString("N"));
        public Modes() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        string Run(params string[] args) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZALVIZO-Updater.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", String.Join(" ", new[] { exe }.Concat(args.Select(a => a.StartsWith("--") ? a : Path.Combine(folder, a))).Select(a => "\"" + a + "\""))) {
                UseShellExecute = false, WorkingDirectory = Stubs
            };
            using (Process p = Process.Start(start)) { Assert.True(p.WaitForExit(120000), "timed out"); Assert.Equal(0, p.ExitCode); }
            return Path.Combine(folder, args[1]);
        }

        [Fact] public void SelfTestPasses() { Assert.StartsWith("PASS", File.ReadAllText(Run("--self-test", "report.txt"))); }
        [Fact] public void RenderingPassesAtEveryScale() { Assert.StartsWith("PASS", File.ReadAllText(Run("--test-rendering", "report.txt"))); }
        [Fact] public void CornersShowTheDesktopBehindTheWindow() {
            Assert.StartsWith("PASS", File.ReadAllText(Run("--test-corners", "report.txt", "shot.png")));
            // The shot must show the window itself, not only the backdrop behind it.
            using (Bitmap shot = new Bitmap(Path.Combine(folder, "shot.png"))) Assert.Equal(Theme.Background.ToArgb(), shot.GetPixel(shot.Width / 2, shot.Height - 30).ToArgb());
        }
        [Fact] public void UiUpdatesAGameFolderFromTheFeed() { Assert.StartsWith("PASS", File.ReadAllText(Run("--test-ui", "report.txt"))); }
        [Fact] public void VerifyFeedWritesThePickedRelease() {
            Release picked = Engine.Json.Deserialize<Release>(File.ReadAllText(Run("--verify-feed", "feed.json")));
            Assert.Equal("v0.8.1", picked.version);
            Assert.Equal(241, picked.file_bytes);
        }
        [Fact] public void CaptureWritesTheRoundedWindow() {
            using (Bitmap shot = new Bitmap(Run("--capture", "shot.png"))) {
                Assert.Equal(new Size(MainWindow.DesignWidth, MainWindow.DesignHeight), shot.Size);
                Assert.Equal(0, shot.GetPixel(1, 1).A);
                Assert.Equal(255, shot.GetPixel(340, 30).A);
            }
        }
    }
}
