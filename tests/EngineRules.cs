using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZALVIZO.Tests {
    public class EngineRules : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "ZALVIZO-Test-" + Guid.NewGuid().ToString("N"));
        public EngineRules() {
            Directory.CreateDirectory(Path.Combine(root, "bin")); Directory.CreateDirectory(Path.Combine(root, "Data", "Localization"));
            Directory.SetCurrentDirectory(Modes.Stubs);
        }
        public void Dispose() { Engine.DeleteWork(root); }

        [Fact] public void ResolveRootNeedsAGameExecutableAndTheExistingPack() {
            File.WriteAllText(Engine.Target(root), "LSPKfixture");
            Assert.Throws<IOException>(() => Engine.ResolveRoot(root));
            File.WriteAllText(Path.Combine(root, "bin", "bg3_dx11.exe"), "fixture");
            Assert.Equal(root, Engine.ResolveRoot(root));
            File.Delete(Engine.Target(root));
            Assert.Throws<IOException>(() => Engine.ResolveRoot(root));
        }
        [Fact] public void DeleteWorkRefusesFoldersItDoesNotOwn() {
            Assert.Throws<IOException>(() => Engine.DeleteWork(Path.Combine(root, "bin")));
            Assert.Throws<IOException>(() => Engine.DeleteWork(Path.Combine(Path.GetTempPath(), "ZALVIZO-Test-" + Guid.NewGuid().ToString("N").ToUpperInvariant())));
            Assert.True(Directory.Exists(Path.Combine(root, "bin")));
        }
        [Fact] public async Task TranslationProgressReadsThePublishedPercentage() {
            Assert.Equal(68.5m, await Engine.TranslationProgress(CancellationToken.None));
        }
        [Fact] public async Task DownloadRefusesABodyOfAnotherSize() {
            Release release = await Engine.Latest(CancellationToken.None);
            release.file_bytes -= 1;
            string file = Path.Combine(root, "archive");
            await Assert.ThrowsAsync<InvalidDataException>(() => Engine.Download(release, file, null, CancellationToken.None));
            Assert.False(File.Exists(file));
        }
        string Zip(string entry, string content) {
            string file = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create)) using (Stream s = zip.CreateEntry(entry).Open()) { byte[] data = Encoding.ASCII.GetBytes(content); s.Write(data, 0, data.Length); }
            return file;
        }
        [Fact] public void ExtractRefusesAnythingButARootPack() {
            Assert.Throws<InvalidDataException>(() => Engine.Extract(Zip("Data/English.pak", "LSPK nested pack fixture"), Path.Combine(root, "a.pak"), CancellationToken.None));
            Assert.Throws<InvalidDataException>(() => Engine.Extract(Zip("English.pak", "PK not a game pack fixture"), Path.Combine(root, "b.pak"), CancellationToken.None));
        }
    }
}
