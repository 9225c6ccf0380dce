/*
 * Installer tests: folder checks in the constructor; a full prepare through Bootstrap's --prepare
 * entry, then a second run with the mirror stopped; the error file written when a download fails;
 * resuming a half-written download; refusing a changed resources package; and two private helpers
 * reached by reflection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Melretro.Release;
using Xunit;

namespace Melretro.Tests {
    public class InstallTests {
        private static object Call(string method, params object[] arguments) {
            // Invokes a private static method of Install and rethrows the inner exception, so
            // Assert.Throws sees the method's own exception type instead of
            // TargetInvocationException.
            try { return typeof(Install).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, arguments); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        [Fact]
        public void RefusesARelativeFolderAndAWholeDrive() {
            // A relative path and a filesystem root are both refused by the constructor, each with
            // its own message, before anything is written.
            Assert.Equal("اختار مجلد على قرص محلي.", Assert.Throws<IOException>(() => new Install("relative/folder")).Message);
            Assert.Equal("اختار مجلد فرعي بدل القرص كله.", Assert.Throws<IOException>(() => new Install("/")).Message);
        }

        [Fact]
        public void PrepareInstallsFromTheMirrorAndASecondRunFindsItReady() {
            Setup.Up();
            string root = Setup.Folder();
            // The packaged library has fewer than 77 editions, so the check that ends --prepare says 1.
            Assert.Equal(1, Bootstrap.Main(new[] { "--prepare", root }));
            Assert.False(File.Exists(Path.Combine(root, "setup-error.txt")));
            Assert.True(new Install(root).Ready());
            // The recorded model source must point at the repository's main tree.
            Assert.Contains("/tree/main", File.ReadAllText(Path.Combine(root, "models", "turbo", "model-source.json")));
            // With the mirror stopped, the second prepare must still write no error file, so a
            // ready folder needs no download.
            Setup.Down();
            Assert.Equal(1, Bootstrap.Main(new[] { "--prepare", root }));
            Assert.False(File.Exists(Path.Combine(root, "setup-error.txt")));
        }

        [Fact]
        public void AFailedDownloadIsReportedInTheFolder() {
            Setup.Down();
            string root = Setup.Folder();
            // With no server on the pinned address, the ffmpeg download fails; --prepare returns 1
            // and writes the message to setup-error.txt in the folder.
            Assert.Equal(1, Bootstrap.Main(new[] { "--prepare", root }));
            Assert.Contains("تعذّر تنزيل محرّك الفيديو", File.ReadAllText(Path.Combine(root, "setup-error.txt")));
        }

        [Fact]
        public void APartialDownloadIsCompletedByTheNextPrepare() {
            Setup.Up();
            string root = Setup.Folder(), downloads = Path.Combine(root, "downloads-" + Install.Version);
            byte[] archive = File.ReadAllBytes(Path.Combine(Setup.Repository, "obj", "package", "mirror", "ffmpeg", Setup.Pins.ffmpeg.name));
            Directory.CreateDirectory(downloads);
            // Half of the pinned ffmpeg archive goes into the version-named downloads folder;
            // after Prepare the file must equal the whole archive byte for byte.
            File.WriteAllBytes(Path.Combine(downloads, Setup.Pins.ffmpeg.name), archive.Take(archive.Length / 2).ToArray());
            new Install(root).Prepare(delegate { }, CancellationToken.None);
            Assert.Equal(archive, File.ReadAllBytes(Path.Combine(downloads, Setup.Pins.ffmpeg.name)));
        }

        [Fact]
        public void APackageThatDoesNotMatchItsPinIsRefused() {
            // The resources.zip beside the tests is changed in place by adding an entry, then
            // restored from the copy in finally so later tests get the original.
            string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources.zip"), kept = package + ".kept";
            File.Copy(package, kept, true);
            try {
                using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Update)) archive.CreateEntry("data/extra.txt");
                string root = Setup.Folder();
                IOException error = Assert.Throws<IOException>(() => new Install(root).Prepare(delegate { }, CancellationToken.None));
                Assert.StartsWith("ملف resources.zip ناقص أو تالف.", error.Message);
                // Only install.lock is left in the folder, so the package is refused before
                // anything is unpacked.
                Assert.Equal(new[] { "install.lock" }, Array.ConvertAll(Directory.GetFileSystemEntries(root), Path.GetFileName));
            } finally { File.Copy(kept, package, true); File.Delete(kept); }
        }

        [Fact]
        public void UnpackRefusesAnEntryThatClimbsOutOfItsFolder() {
            string folder = Setup.Folder(), zip = Path.Combine(folder, "evil.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("../outside.txt");
            Func<string, string> same = name => name;
            // The entry ../outside.txt would land beside the target folder; Unpack must throw
            // InvalidDataException and write nothing there. The identity function serves as the
            // name mapping.
            Assert.Throws<InvalidDataException>(() => Call("Unpack", zip, Path.Combine(folder, "target"), same, CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(folder, "outside.txt")));
        }

        [Fact]
        public void WheelPathKeepsLibrariesAndDropsScripts() {
            // Paths under a .data/purelib or .data/platlib folder lose that prefix, paths under
            // .data/scripts map to null, and other paths pass through unchanged.
            Assert.Equal("pkg/a.py", Call("WheelPath", "pkg-1.0.data/purelib/pkg/a.py"));
            Assert.Equal("pkg/b.so", Call("WheelPath", "pkg-1.0.data/platlib/pkg/b.so"));
            Assert.Null(Call("WheelPath", "pkg-1.0.data/scripts/x"));
            Assert.Equal("pkg/__init__.py", Call("WheelPath", "pkg/__init__.py"));
        }
    }
}
