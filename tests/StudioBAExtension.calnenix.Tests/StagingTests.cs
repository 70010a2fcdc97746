/*
 * Drives a simulated Burn run through BundleRun and checks what the staged Studio package leaves
 * on disk. The tests cover a fresh extract into the live folder and an update that swaps in a new
 * folder while parking the old one as ".old". They check that a failed apply restores the old
 * folder at shutdown and that a committed update removes ".old" at cleanup. They also cover
 * refusing an archive entry that climbs out of its folder, skipping staging for a user who
 * uninstalled Studio on a machine-wide run, and answering cancellation.
 */
using System.IO;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace StudioBAExtension.calnenix.Tests
{
    public class StagingTests
    {
        /// <summary>
        /// Raises the plan event for an install of the staged package before its execute-begin, in
        /// the same order the cancelled-run test uses; only the execute-begin goes through
        /// BundleRun.UntilWpf.
        /// </summary>
        private static void ExecuteStagedPackage(BundleRun run)
        {
            run.Burn.Raise(new PlanMsiPackageEventArgs { PackageId = BundleRun.StagedPackage, Action = ActionState.Install });
            BundleRun.UntilWpf(() => run.Burn.Raise(new ExecutePackageBeginEventArgs { PackageId = BundleRun.StagedPackage, Action = ActionState.Install, ShouldExecute = true }));
        }

        private static string Read(string directory, string file) => File.ReadAllText(Path.Combine(directory, file));

        [Fact]
        public void FreshInstallIsExtractedIntoTheLiveFolder()
        {
            using (var run = new BundleRun())
            {
                // Each payload entry is "relative path=content", and a path may include a
                // subfolder, as "sub/data.txt" shows.
                run.CachePayload("app.dll=new app", "sub/data.txt=new data");
                ExecuteStagedPackage(run);

                Assert.Equal("new app", Read(run.LiveDir, "app.dll"));
                Assert.Equal("new data", Read(run.LiveDir, Path.Combine("sub", "data.txt")));
                // The ".new" staging folder beside the live folder must not be left behind once
                // the extract is in place.
                Assert.False(Directory.Exists(run.LiveDir + ".new"));
            }
        }

        [Fact]
        public void UpdateIsSwappedInWithTheOldFolderParkedAndRolledBackWhenTheApplyFails()
        {
            using (var run = new BundleRun())
            {
                // InstallStudio fills each named file with "old " plus its name, which is the
                // content the later asserts read back.
                run.InstallStudio(run.LiveDir, "app.dll", "stale.dll");
                run.CachePayload("app.dll=new app");
                ExecuteStagedPackage(run);

                Assert.Equal("new app", Read(run.LiveDir, "app.dll"));
                // stale.dll existed only in the old install, so its absence shows the live folder
                // was replaced whole rather than overlaid.
                Assert.False(File.Exists(Path.Combine(run.LiveDir, "stale.dll")));
                Assert.Equal("old stale.dll", Read(run.LiveDir + ".old", "stale.dll"));

                // A status of -1 reports a failed apply, and the old files are expected back only
                // after the shutdown event that follows.
                run.Burn.Raise(new ApplyCompleteEventArgs { Status = -1 });
                run.Burn.Raise(new ShutdownEventArgs());
                Assert.Equal("old app.dll", Read(run.LiveDir, "app.dll"));
                Assert.False(Directory.Exists(run.LiveDir + ".new"));
            }
        }

        [Fact]
        public void CommittedUpdateRemovesTheOldFolderAtCleanup()
        {
            using (var run = new BundleRun())
            {
                run.InstallStudio(run.LiveDir, "app.dll");
                run.CachePayload("app.dll=new app", "Studio.exe=new exe");
                // Calls StudioUpdate directly rather than raising events, in the order extract
                // into StagedDir, MarkFilesPlaced, Run, CompleteAfterApply and Cleanup.
                var update = new StudioUpdate();
                StudioExtractor.Extract(StudioInstallPaths.StagedDir);
                update.MarkFilesPlaced();
                update.Run();

                // Passing true reports a successful apply, and the following Cleanup is what must
                // remove the parked ".old" folder.
                Assert.True(update.CompleteAfterApply(true));
                update.Cleanup();
                Assert.Equal("new app", Read(run.LiveDir, "app.dll"));
                Assert.False(Directory.Exists(run.LiveDir + ".old"));
                Assert.False(Directory.Exists(run.LiveDir + ".new"));
            }
        }

        [Fact]
        public void ArchiveEntryEscapingTheFolderIsRefusedAndTheLiveFolderKept()
        {
            using (var run = new BundleRun())
            {
                run.InstallStudio(run.LiveDir, "app.dll");
                // "../../escaped.txt" points two levels above the extraction folder, so the whole
                // package fails, the old live folder stays, nothing is written under Root, and the
                // log names the error.
                run.CachePayload("app.dll=new app", "../../escaped.txt=outside");
                ExecuteStagedPackage(run);

                Assert.Equal("old app.dll", Read(run.LiveDir, "app.dll"));
                Assert.False(Directory.Exists(run.LiveDir + ".new"));
                Assert.False(File.Exists(Path.Combine(run.Root, "escaped.txt")));
                Assert.Contains("failed package StudioMsi: Archive entry escapes destination directory", run.Log);
            }
        }

        [Fact]
        public void MachineWideRunSkipsStagingForAUserWhoUninstalledStudio()
        {
            using (var run = new BundleRun(variables: "RANBYMACHINEWIDEINSTALLER=1"))
            {
                // The machine-wide variable together with PreventInstall=1 in the user's registry
                // key makes the run skip staging, so LiveDir is never created.
                run.SetUserValue(@"Software\Test Maker\Test Studio", "PreventInstall", 1);
                run.CachePayload("app.dll=new app");
                ExecuteStagedPackage(run);

                Assert.False(Directory.Exists(run.LiveDir));
                Assert.Contains("skipping file staging", run.Log);
            }
        }

        [Fact]
        public void CancelledRunStartsNoPackageAndAsksToStopTheRunningOne()
        {
            using (var run = new BundleRun())
            {
                // With the cancel flag set before execute, execute-begin returns Cancel without
                // extracting, progress keeps asking to cancel, and a request to abandon the
                // running process is answered with Wait.
                run.Model.IsInstallationCancelled = true;
                run.CachePayload("app.dll=new app");
                run.Burn.Raise(new PlanMsiPackageEventArgs { PackageId = BundleRun.StagedPackage, Action = ActionState.Install });

                Assert.True(run.Burn.Raise(new ExecutePackageBeginEventArgs { PackageId = BundleRun.StagedPackage, Action = ActionState.Install, ShouldExecute = true }).Cancel);
                Assert.False(Directory.Exists(run.LiveDir));
                Assert.True(run.Burn.Raise(new ExecuteProgressEventArgs { PackageId = BundleRun.StagedPackage }).Cancel);
                var process = run.Burn.Raise(new ExecuteProcessCancelEventArgs { PackageId = BundleRun.StagedPackage, Action = BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION.Abandon });
                Assert.Equal(BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION.Wait, process.Action);
            }
        }
    }
}
