/*
 * Checks the detect-time downgrade block. A related Upgrade bundle at 3.0.0, above this bundle's
 * 2.0.0, marks the view model as a downgrade and fails detect with InstallState Failed. Setting
 * BeIF_AllowBundleDowngrade_Force to 1 lifts the block and leaves the state Initializing.
 */
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace StudioBAExtension.calnenix.Tests
{
    public class DowngradeTests
    {
        [Theory]
        [InlineData(null, true)]
        [InlineData("1", false)]
        public void HigherRelatedBundleIsBlockedAtDetectUnlessForced(string force, bool blocked)
        {
            using (var run = force == null ? new BundleRun() : new BundleRun(variables: "BeIF_AllowBundleDowngrade_Force=" + force))
            {
                run.Burn.Raise(new DetectRelatedBundleEventArgs { ProductCode = "{B0000000-0000-0000-0000-000000000001}", RelationType = RelationType.Upgrade, Version = "3.0.0" });

                Assert.Equal(blocked, run.ViewModel.IsBundleDowngrade);
                Assert.Equal(blocked, run.ViewModel.ForceFailureAtDetect);
                Assert.Equal(blocked ? WixInstallBA.InstallState.Failed : WixInstallBA.InstallState.Initializing, run.ViewModel.InstallState);
            }
        }
    }
}
