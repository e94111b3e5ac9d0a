using System;
using System.IO;
using Xunit;

namespace ZALVIZO.Tests {
    public class EngineRules : IDisposable {
        readonly string root = Path.Combine(Path.GetTempPath(), "ZALVIZO-Test-" + Guid.NewGuid().ToString("N"));
        public EngineRules() { Directory.CreateDirectory(Path.Combine(root, "bin")); Directory.CreateDirectory(Path.Combine(root, "Data", "Localization")); }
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
    }
}
