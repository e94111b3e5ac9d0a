/*
 * Tests Engine rules against a throwaway temp folder laid out like a game install, with bin and
 * Data/Localization subfolders. The constructor points the static Engine.SettingsPath at a
 * settings file inside that folder and sets the working directory to the stubs folder. Dispose
 * restores the earlier path and removes the folder through Engine.DeleteWork. Each test drives one
 * Engine call or the main window with fixture files, then checks what it throws, returns or leaves
 * on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ZALVIZO.Tests {
    public class EngineRules : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "ZALVIZO-Test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can put back the static path that the constructor replaces for every
        /// test.
        /// </summary>
        readonly string settingsPath = Engine.SettingsPath;
        public EngineRules() {
            Directory.CreateDirectory(Path.Combine(root, "bin")); Directory.CreateDirectory(Path.Combine(root, "Data", "Localization"));
            // The working directory is process-wide, so it is set to the same folder the Modes
            // tests run the program from.
            Directory.SetCurrentDirectory(Modes.Stubs);
            Engine.SettingsPath = Path.Combine(root, "settings.json");
        }
        public void Dispose() { Engine.SettingsPath = settingsPath; Engine.DeleteWork(root); }

        [Fact] public void ResolveRootNeedsAGameExecutableAndTheExistingPack() {
            // A pack starting with LSPK but no game executable is refused. Adding bin/bg3_dx11.exe
            // makes the folder resolve to itself, and deleting the pack makes it fail again.
            File.WriteAllText(Engine.Target(root), "LSPKfixture");
            Assert.Throws<IOException>(() => Engine.ResolveRoot(root));
            File.WriteAllText(Path.Combine(root, "bin", "bg3_dx11.exe"), "fixture");
            Assert.Equal(root, Engine.ResolveRoot(root));
            File.Delete(Engine.Target(root));
            Assert.Throws<IOException>(() => Engine.ResolveRoot(root));
        }
        [Fact] public void DeleteWorkRefusesFoldersItDoesNotOwn() {
            Assert.Throws<IOException>(() => Engine.DeleteWork(Path.Combine(root, "bin")));
            // The name carries this class's prefix, but this run never created the folder, so the
            // prefix alone does not let DeleteWork remove it.
            Assert.Throws<IOException>(() => Engine.DeleteWork(Path.Combine(Path.GetTempPath(), "ZALVIZO-Test-" + Guid.NewGuid().ToString("N").ToUpperInvariant())));
            Assert.True(Directory.Exists(Path.Combine(root, "bin")));
        }
        [Fact] public async Task TranslationProgressReadsThePublishedPercentage() {
            Assert.Equal(68.5m, await Engine.TranslationProgress(CancellationToken.None));
        }
        [Fact] public async Task DownloadRefusesABodyOfAnotherSize() {
            Release release = await Engine.Latest(CancellationToken.None);
            // One byte short of the size the feed reports, so the download must throw and leave no
            // partial file behind.
            release.file_bytes -= 1;
            string file = Path.Combine(root, "archive");
            await Assert.ThrowsAsync<InvalidDataException>(() => Engine.Download(release, file, null, CancellationToken.None));
            Assert.False(File.Exists(file));
        }
        /// <summary>
        /// Builds a zip with a single entry holding the given ASCII text and returns its path.
        /// </summary>
        string Zip(string entry, string content) {
            string file = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create)) using (Stream s = zip.CreateEntry(entry).Open()) { byte[] data = Encoding.ASCII.GetBytes(content); s.Write(data, 0, data.Length); }
            return file;
        }
        [Fact] public void ExtractRefusesAnythingButARootPack() {
            // The first pack sits under Data/ instead of the archive root. The second sits at the
            // root but starts with PK instead of LSPK.
            Assert.Throws<InvalidDataException>(() => Engine.Extract(Zip("Data/English.pak", "LSPK nested pack fixture"), Path.Combine(root, "a.pak"), CancellationToken.None));
            Assert.Throws<InvalidDataException>(() => Engine.Extract(Zip("English.pak", "PK not a game pack fixture"), Path.Combine(root, "b.pak"), CancellationToken.None));
        }
        [Fact] public void ReloadedSettingsMatchFoldersInAnyCase() {
            // Two keys that differ only in case, as a case-sensitive map could have saved them.
            File.WriteAllText(Engine.SettingsPath, "{\"Folder\":\"G\",\"Installs\":{\"C:\\\\Games\\\\BG3\":{\"Version\":\"v1\"},\"c:\\\\games\\\\bg3\":{\"Version\":\"v2\"}}}");
            // The two keys collapse to one entry, the later value v2 wins, and lookups ignore
            // case.
            Settings settings = Engine.LoadSettings();
            Assert.Equal("G", settings.Folder);
            Assert.Equal("v2", Assert.Single(settings.Installs).Value.Version);
            Assert.Equal("v2", settings.Installs[@"C:\GAMES\BG3"].Version);
        }
        [Fact] public void AFailedInstallKeepsTheEarlierReceipt() {
            File.WriteAllText(Path.Combine(root, "bin", "bg3.exe"), "fixture"); File.WriteAllText(Engine.Target(root), "LSPKearlier fixture");
            // The receipt hashes the pack as it is now, so the earlier install matches the disk.
            Settings settings = new Settings { Folder = root }; settings.Installs[root] = new Receipt { Version = "v0.8.0", Hash = Engine.Hash(Engine.Target(root)) };
            Engine.SaveSettings(settings);
            string report = Path.Combine(root, "report.txt");
            // With TestReport set, the window writes its outcome to that file, and Application.Run
            // blocks until it closes.
            using (MainWindow window = new MainWindow(null) { TestReport = report }) {
                // The folder stops being a game folder once the window has taken it, so Install refuses it.
                File.Delete(Path.Combine(root, "bin", "bg3.exe"));
                Application.Run(window);
            }
            Assert.StartsWith("FAIL", File.ReadAllText(report));
            // After the failure, the saved receipt still shows the version from before the
            // attempt.
            Assert.Equal("v0.8.0", Engine.LoadSettings().Installs[root].Version);
        }
    }
}
