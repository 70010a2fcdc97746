/*
 * Checks when an uninstall launch runs the Studio apps uninstall. In passive display it runs at
 * detect-complete against the Studio folder registered for the staged product code. In an
 * interactive run it waits until apply-begin. SKIPAPPS=1 or an upgrade relation leave the apps
 * alone, and a missing executable is only logged.
 */
using System.IO;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace StudioBAExtension.calnenix.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void SilentUninstallRunsTheAppsUninstallOfStudioWhereItIsRegisteredAtDetect()
        {
            using (var run = new BundleRun(LaunchAction.Uninstall, Display.Passive))
            {
                // Studio is installed in two places so the test can show the call goes to the
                // registered folder and not to LiveDir.
                var registered = Path.Combine(run.Root, "Registered", "Studio");
                run.InstallStudio(registered);
                run.InstallStudio(run.LiveDir);
                run.Register(BundleRun.StagedProductCode, "Test Studio", registered);

                run.Burn.Raise(new DetectCompleteEventArgs());

                // StudioCalls returns one newline-ended line of arguments per call, so this string
                // means exactly one call.
                Assert.Equal(StudioAppOperations.UninstallAppsArguments + "\n", run.StudioCalls(registered));
                Assert.Equal(string.Empty, run.StudioCalls(run.LiveDir));
                Assert.Contains("Studio apps uninstall exited with code 0", run.Log);
            }
        }

        [Theory]
        [InlineData(RelationType.None, "SKIPAPPS=1")]
        [InlineData(RelationType.Upgrade, "SKIPAPPS=0")]
        public void SkippedAppsOrAnUpgradeLeaveTheAppsAlone(RelationType relation, string skipApps)
        {
            using (var run = new BundleRun(LaunchAction.Uninstall, Display.Passive, relation, skipApps))
            {
                run.InstallStudio(run.LiveDir);
                run.Burn.Raise(new DetectCompleteEventArgs());
                run.Burn.Raise(new ApplyBeginEventArgs());
                Assert.Equal(string.Empty, run.StudioCalls(run.LiveDir));
            }
        }

        [Fact]
        public void InteractiveUninstallRunsTheAppsUninstallOnceAtApplyBegin()
        {
            using (var run = new BundleRun(LaunchAction.Uninstall))
            {
                run.InstallStudio(run.LiveDir);
                run.Burn.Raise(new DetectCompleteEventArgs());
                // Without Display.Passive nothing runs at detect-complete; the single call comes
                // after apply-begin.
                Assert.Equal(string.Empty, run.StudioCalls(run.LiveDir));
                run.Burn.Raise(new ApplyBeginEventArgs());
                Assert.Equal(StudioAppOperations.UninstallAppsArguments + "\n", run.StudioCalls(run.LiveDir));
            }
        }

        [Fact]
        public void MissingStudioExecutableIsSkipped()
        {
            using (var run = new BundleRun(LaunchAction.Uninstall, Display.Passive))
            {
                // No InstallStudio call precedes detect, so no Studio executable exists and the
                // run logs the skip instead.
                run.Burn.Raise(new DetectCompleteEventArgs());
                Assert.Contains("skipping the Studio apps uninstall", run.Log);
            }
        }
    }
}
