/*
 * Tests the extension's detect and plan handlers by raising Burn events on a BundleRun and reading
 * the host's SetupModel and SetupViewModel. They cover the single-session guard at DetectBegin,
 * and saving and restoring the downgrade setting through layout settings. They also cover
 * switching an update driven by Studio to Repair once package detection ends, and mending the
 * staged package. In these tests a run counts as driven by Studio when StudioUpdateSignalDir is
 * set.
 */
using System;
using System.Linq;
using System.Threading;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace StudioBAExtension.calnenix.Tests
{
    public class DetectTests
    {
        [Fact]
        public void AnotherSessionCancelsDetectButARelatedChildRunPasses()
        {
            // A GUID in the bundle name gives this test a mutex name of its own, held by no other
            // run.
            var bundleName = "WixBundleName=Guarded " + Guid.NewGuid().ToString("N");
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The mutex is held on another thread because a Mutex is owned per thread and
                // re-entrant: if it were taken on the test thread, the run's check from that same
                // thread would acquire it again instead of finding it busy. The owning thread must
                // also release it, hence the two events.
                var holder = new Thread(() =>
                {
                    // The name is Local\WixInstallBA_ followed by the bundle name without its
                    // WixBundleName= prefix; the mutex is created already owned.
                    using (var mutex = new Mutex(true, @"Local\WixInstallBA_" + bundleName.Substring("WixBundleName=".Length)))
                    {
                        held.Set();
                        release.Wait();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                held.Wait();
                try
                {
                    using (var run = new BundleRun(variables: bundleName))
                    {
                        // With the mutex held elsewhere, DetectBegin is cancelled and the view
                        // model records the failure and the another-session message.
                        Assert.True(run.Burn.Raise(new DetectBeginEventArgs { PackageCount = 1 }).Cancel);
                        Assert.True(run.ViewModel.ForceFailureAtDetect);
                        Assert.Equal(WixInstallBA.Properties.Resources.Error_AnotherSessionIsRunning, run.ViewModel.DisplayMessage);
                    }

                    // Same bundle name, but launched with an Upgrade relation; the guard lets it
                    // through while the mutex is still held.
                    using (var child = new BundleRun(relation: RelationType.Upgrade, variables: bundleName))
                    {
                        Assert.False(child.Burn.Raise(new DetectBeginEventArgs { PackageCount = 1 }).Cancel);
                        Assert.False(child.ViewModel.ForceFailureAtDetect);
                    }
                }
                finally
                {
                    // Released in finally so the holder thread ends and Join returns even when an
                    // assertion above fails.
                    release.Set();
                    holder.Join();
                }
            }
        }

        [Fact]
        public void LayoutSavesTheDowngradeSettingAndARunFromTheLayoutRestoresIt()
        {
            LayoutSettings layout;
            // Layout run with the force variable set. DetectComplete is raised twice, and Single
            // below asserts the setting was still saved only once.
            using (var run = new BundleRun(LaunchAction.Layout, variables: "BeIF_AllowBundleDowngrade_Force=1"))
            {
                run.Burn.Raise(new DetectCompleteEventArgs());
                run.Burn.Raise(new DetectCompleteEventArgs());
                layout = run.Model.LayoutSettings;
            }

            Assert.Equal("1", layout.Properties.Single(p => p.Id == "BeIF_AllowBundleDowngrade_Force").Value);

            using (var run = new BundleRun(variables: "BeIF_AllowBundleDowngrade_Force=0"))
            {
                // Marks the saved settings as belonging to the image being run, as a run started
                // from the layout would find them.
                layout.CurrentImageIsLayout = true;
                run.Model.LayoutSettings = layout;
                run.Burn.Raise(new DetectBeginEventArgs());
                // The saved "1" wins over the "0" set on this run.
                Assert.Equal("1", run.Model.SafeStringVariable("BeIF_AllowBundleDowngrade_Force"));
            }
        }

        [Fact]
        public void InstallRunSavesNoLayoutSetting()
        {
            using (var run = new BundleRun(variables: "BeIF_AllowBundleDowngrade_Force=1"))
            {
                run.Burn.Raise(new DetectCompleteEventArgs());
                // An install run leaves LayoutSettings.Properties null, not an empty list.
                Assert.Null(run.Model.LayoutSettings.Properties);
            }
        }

        /// <summary>
        /// With the bundle Present and two packages announced, PlannedAction stays Install after
        /// the first package and turns to Repair once the second, here the staged one, completes.
        /// </summary>
        [Fact]
        public void StudioDrivenUpdateOfAPresentBundleIsPlannedAsRepairAfterTheLastPackage()
        {
            using (var run = new BundleRun(variables: "StudioUpdateSignalDir=/tmp/signal"))
            {
                run.ViewModel.InstallState = InstallState.Present;
                run.Burn.Raise(new DetectBeginEventArgs { PackageCount = 2 });
                run.Burn.Raise(new DetectPackageCompleteEventArgs { PackageId = "Extras" });
                Assert.Equal(LaunchAction.Install, run.Model.PlannedAction);
                run.Burn.Raise(new DetectPackageCompleteEventArgs { PackageId = BundleRun.StagedPackage });
                Assert.Equal(LaunchAction.Repair, run.Model.PlannedAction);
            }
        }

        [Fact]
        public void FailedPackageDetectOrAnUpdateNotDrivenByStudioKeepsTheInstall()
        {
            using (var run = new BundleRun(variables: "StudioUpdateSignalDir=/tmp/signal"))
            {
                run.ViewModel.InstallState = InstallState.Present;
                run.Burn.Raise(new DetectBeginEventArgs { PackageCount = 1 });
                // Status -1 is a failing detect result; the staged package then does not turn the
                // action into Repair.
                run.Burn.Raise(new DetectPackageCompleteEventArgs { PackageId = BundleRun.StagedPackage, Status = -1 });
                Assert.Equal(LaunchAction.Install, run.Model.PlannedAction);
            }

            // Without StudioUpdateSignalDir, the same detect keeps Install, and planning leaves
            // the staged package's Present request untouched.
            using (var run = new BundleRun())
            {
                run.ViewModel.InstallState = InstallState.Present;
                run.Burn.Raise(new DetectBeginEventArgs { PackageCount = 1 });
                run.Burn.Raise(new DetectPackageCompleteEventArgs { PackageId = BundleRun.StagedPackage });
                Assert.Equal(LaunchAction.Install, run.Model.PlannedAction);
                var plan = run.Burn.Raise(new PlanPackageBeginEventArgs { PackageId = BundleRun.StagedPackage, CurrentState = PackageState.Present, State = RequestState.Present });
                Assert.Equal(RequestState.Present, plan.State);
            }
        }

        [Fact]
        public void PresentStagedPackageIsMendedDuringAStudioDrivenUpdate()
        {
            // No detect events are raised before planning. Of two Present packages asked to be
            // Present, only the staged one is changed to Mend.
            using (var run = new BundleRun(variables: "StudioUpdateSignalDir=/tmp/signal"))
            {
                var other = run.Burn.Raise(new PlanPackageBeginEventArgs { PackageId = "Extras", CurrentState = PackageState.Present, State = RequestState.Present });
                var staged = run.Burn.Raise(new PlanPackageBeginEventArgs { PackageId = BundleRun.StagedPackage, CurrentState = PackageState.Present, State = RequestState.Present });
                Assert.Equal(RequestState.Present, other.State);
                Assert.Equal(RequestState.Mend, staged.State);
            }
        }
    }
}
