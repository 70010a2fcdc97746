/*
 * Tests what the extension does after apply and at shutdown, each inside a fresh BundleRun whose
 * temporary folder stands in for the user's profile.
 * AppInstallerStudioCopyCleanup.RemoveLeftoverCopies sweeps installer copy folders out of the
 * package cache. The Shutdown handler deletes the update signal folder.
 * StudioPostInstallLauncher.RelaunchStudioIfRequested starts the installed Studio when a signal
 * file asks for it. Copy builds the cache folders with backdated or current timestamps, taking
 * their name prefix from the cleanup class itself, so the tests follow its pattern.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace StudioBAExtension.calnenix.Tests
{
    public class ApplyCompletionTests
    {
        /// <summary>The start of the copy folders' names, as the cleanup's own pattern has it.</summary>
        private static string CopyPrefix()
        {
            // Reads the private static CopyFolderName by reflection; GetValue(null) works only
            // because the field is static, and if the field is renamed, GetField returns null and
            // the test ends in a NullReferenceException.
            var pattern = typeof(AppInstallerStudioCopyCleanup).GetField("CopyFolderName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString();
            // Drops the pattern's first character and keeps everything up to and including "_v":
            // for a pattern "^abc_v..." IndexOf gives 4, so Substring(1, 5) returns "abc_v".
            return pattern.Substring(1, pattern.IndexOf("_v", StringComparison.Ordinal) + 1);
        }

        private static string Copy(BundleRun run, string version, bool old, params string[] files)
        {
            // The folder name is the prefix followed directly by the version, e.g. prefix +
            // "1.2.3", inside Package Cache under the run's LocalAppData.
            var folder = Path.Combine(run.LocalAppData, "Package Cache", CopyPrefix() + version);
            Directory.CreateDirectory(folder);
            // Old copies are stamped two hours back. Files and folder get the same creation and
            // write times, so whichever timestamp the cleanup reads, the copy looks uniformly old
            // or recent.
            var time = old ? DateTime.UtcNow.AddHours(-2) : DateTime.UtcNow;
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(folder, file), "copy");
                File.SetCreationTimeUtc(Path.Combine(folder, file), time);
                File.SetLastWriteTimeUtc(Path.Combine(folder, file), time);
            }
            Directory.SetCreationTimeUtc(folder, time);
            Directory.SetLastWriteTimeUtc(folder, time);
            return folder;
        }

        /// <summary>
        /// Each kept candidate differs in one way from the removable one: it is recent, it is the
        /// folder this run starts from, it holds a second file besides setup.exe, or its version
        /// has only two parts. Only the old one is deleted.
        /// </summary>
        [Fact]
        public void OnlyOldSingleInstallerCopiesThatThisRunDoesNotUseAreRemoved()
        {
            using (var run = new BundleRun())
            {
                var old = Copy(run, "1.2.3", true, "setup.exe");
                var recent = Copy(run, "1.2.4", false, "setup.exe");
                var running = Copy(run, "1.2.5", true, "setup.exe");
                var mixed = Copy(run, "1.2.6", true, "setup.exe", "setup.log");
                var lookalike = Copy(run, "1.2", true, "setup.exe");
                // Marks the old, single-file 1.2.5 copy as the source of this run, so this
                // variable alone is what keeps it.
                run.Set("WixBundleSourceProcessPath=" + Path.Combine(running, "setup.exe"));

                AppInstallerStudioCopyCleanup.RemoveLeftoverCopies();

                Assert.False(Directory.Exists(old));
                Assert.True(new[] { recent, running, mixed, lookalike }.All(Directory.Exists));
            }
        }

        /// <summary>
        /// The folder under run.Root lies beneath Path.GetTempPath() and the one under the user
        /// profile does not; Shutdown is raised once for each, with the variable switched in
        /// between.
        /// </summary>
        [Fact]
        public void ShutdownRemovesTheSignalFolderOnlyUnderTemp()
        {
            var outside = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".studio-signal-" + Guid.NewGuid().ToString("N"));
            using (var run = new BundleRun())
            {
                var underTemp = Path.Combine(run.Root, "signal");
                Directory.CreateDirectory(underTemp);
                Directory.CreateDirectory(outside);

                run.Set("StudioUpdateSignalDir=" + underTemp);
                run.Burn.Raise(new ShutdownEventArgs());
                run.Set("StudioUpdateSignalDir=" + outside);
                run.Burn.Raise(new ShutdownEventArgs());

                Assert.False(Directory.Exists(underTemp));
                Assert.True(Directory.Exists(outside));
                // The outside folder is not under Root, so Dispose would leave it; the test
                // removes it itself.
                Directory.Delete(outside);
            }
        }

        /// <summary>
        /// Three requests are made in one run. A signal without RELAUNCH_CLI returns false. A
        /// signal with it set returns true and deletes the signal file. A third, with both present
        /// again, returns false, so Studio is launched once.
        /// </summary>
        [Fact]
        public void RelaunchConsumesTheSignalAndStartsStudioOnceWithTheUnescapedCommandLine()
        {
            using (var run = new BundleRun())
            {
                var signalDir = Path.Combine(run.Root, "signal");
                Directory.CreateDirectory(signalDir);
                run.InstallStudio(run.LiveDir);
                run.Set("StudioUpdateSignalDir=" + signalDir);
                File.WriteAllText(Path.Combine(signalDir, "relaunch.signal"), string.Empty);

                Assert.False(StudioPostInstallLauncher.RelaunchStudioIfRequested());
                // RELAUNCH_CLI is percent-escaped: %20 becomes a space and %22 a double quote,
                // giving --open "my project".
                run.Set("RELAUNCH_CLI=--open%20%22my%20project%22");
                File.WriteAllText(Path.Combine(signalDir, "relaunch.signal"), string.Empty);
                Assert.True(StudioPostInstallLauncher.RelaunchStudioIfRequested());
                Assert.False(File.Exists(Path.Combine(signalDir, "relaunch.signal")));
                File.WriteAllText(Path.Combine(signalDir, "relaunch.signal"), string.Empty);
                Assert.False(StudioPostInstallLauncher.RelaunchStudioIfRequested());

                for (var wait = 0; wait < 100 && run.StudioCalls(run.LiveDir).Length == 0; wait++)
                    Thread.Sleep(100);
                // The expected text is a single line without the quotes, matching one launch given
                // the unescaped command line.
                Assert.Equal("--open my project\n", run.StudioCalls(run.LiveDir));
            }
        }
    }
}
