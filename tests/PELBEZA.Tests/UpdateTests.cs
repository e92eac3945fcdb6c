/*
 * Tests UpdateManager's background update check against a local UpdateServer that serves files
 * from a folder. A manifest names a version, a package file, its SHA-256 and its size. Only a
 * newer version whose package bytes match the checksum is downloaded, staged and cached.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Alignment;
using App.Resources;
using PELBEZA.Servers;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Builds the manifest JSON by hand from StringTable keys, and the size is written as a
        /// quoted string.
        /// </summary>
        private static string Manifest(string version, string fileName, string sha256, long size) =>
            "{\"" + StringTable.StringAt457() + "\":\"" + StringTable.CachedString2021() + "\",\"" + StringTable.StringAt459() + "\":\"" + version + "\",\"" + StringTable.aHv() + "\":\"" + fileName +
            "\",\"" + StringTable.aHW() + "\":\"" + sha256 + "\",\"" + StringTable.aHy() + "\":\"" + size + "\"}";

        /// <summary>Runs one due check and waits for its callback, or for the requests a check that finds nothing makes.</summary>
        private static UpdateInfo RunCheck(UpdateServer server, int requests)
        {
            UserSettings.SetValue(StringTable.aHS(), "");
            int before = server.Requests;
            UpdateInfo found = null;
            using (var done = new ManualResetEventSlim())
            {
                // A check that finds nothing may never call back, so the wait also ends once the
                // server has seen the expected number of new requests, or after 10 seconds.
                UpdateManager.StartBackgroundCheck(info => { found = info; done.Set(); });
                SpinWait.SpinUntil(() => done.IsSet || server.Requests - before >= requests, TimeSpan.FromSeconds(10));
                // A short extra wait lets a callback that follows the last request arrive before
                // the result is read.
                done.Wait(TimeSpan.FromMilliseconds(300));
            }
            return found;
        }

        [Fact]
        public void BackgroundCheckStagesANewerVerifiedPackageOnlyFromTheLocalServer()
        {
            string folder = TestEnvironment.NewFolder();
            byte[] package = Encoding.UTF8.GetBytes("installer bytes");
            // The expected checksum is the lower-case hex SHA-256 of the package bytes.
            string sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
            File.WriteAllBytes(Path.Combine(folder, "pkg.zip"), package);
            using (var server = new UpdateServer(folder))
            {
                UserSettings.SetValue(StringTable.aHp(), server.BaseUrl + "manifest.json");

                // The same version as the running add-in is not offered.
                File.WriteAllText(Path.Combine(folder, "manifest.json"), Manifest(UpdateManager.GetCurrentVersion, "pkg.zip", sha, package.Length));
                // A manifest at the running version takes only the one manifest request before the
                // check gives up.
                Assert.Null(RunCheck(server, 1));

                // A package whose checksum does not match the manifest is refused.
                File.WriteAllText(Path.Combine(folder, "manifest.json"), Manifest("9.1.0", "pkg.zip", new string('0', 64), package.Length));
                // A checksum of 64 zeros fails after two requests, the manifest and the package,
                // so nothing is staged.
                Assert.Null(RunCheck(server, 2));

                File.WriteAllText(Path.Combine(folder, "manifest.json"), Manifest("9.2.0", "pkg.zip", sha, package.Length));
                // Passing int.MaxValue means only the callback or the time limit ends the wait.
                UpdateInfo staged = RunCheck(server, int.MaxValue);
                Assert.NotNull(staged);
                Assert.Equal("9.2.0", staged.Version);
                Assert.Equal(package, File.ReadAllBytes(staged.LocalPath));
                Assert.Same(staged, UpdateManager.CachedUpdate);
                // Skipping the staged version drops the cached update.
                UpdateManager.SkipVersion("9.2.0");
                Assert.Null(UpdateManager.CachedUpdate);
                // The manifest address is cleared so that no later check points at the disposed
                // server.
                UserSettings.SetValue(StringTable.aHp(), "");
            }
        }
    }
}
