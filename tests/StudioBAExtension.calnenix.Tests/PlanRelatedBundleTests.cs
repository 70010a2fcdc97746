/*
 * Tests how the extension rewrites Burn's related-bundle plan and the folder sweep that follows.
 * Related bundles are told apart by uninstall registrations written through BundleRun.Register. A
 * display name made of this bundle's name plus Beta marks the other flavor.
 * StudioPreSplitCleanup.RemoveCapturedLeftovers then removes folders of the bundle planned for
 * replacement, as the last two tests set up.
 */
using System;
using System.IO;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace StudioBAExtension.calnenix.Tests
{
    public class PlanRelatedBundleTests
    {
        /// <summary>
        /// Braced, uppercase GUID text, the same form as BundleRun.StagedProductCode.
        /// </summary>
        private static string NewCode() => Guid.NewGuid().ToString("B").ToUpperInvariant();

        /// <summary>
        /// Type starts out equal to the recommendation, so the returned Type differs from it only
        /// where a handler changed it.
        /// </summary>
        private static RelatedBundlePlanType Plan(BundleRun run, string code, RelatedBundlePlanType recommended) =>
            run.Burn.Raise(new PlanRelatedBundleTypeEventArgs { BundleCode = code, RecommendedType = recommended, Type = recommended }).Type;

        [Fact]
        public void SecondPlanOfTheSameBundleIsSuppressed()
        {
            using (var run = new BundleRun())
            {
                var code = NewCode();
                // The second plan uses the lowercase code and is still recognized as the same
                // bundle and set to None, so codes are compared without regard to case.
                Assert.Equal(RelatedBundlePlanType.Upgrade, Plan(run, code, RelatedBundlePlanType.Upgrade));
                Assert.Equal(RelatedBundlePlanType.None, Plan(run, code.ToLowerInvariant(), RelatedBundlePlanType.Upgrade));
            }
        }

        [Fact]
        public void PreSplitBundleIsReplacedAndItsMsiRemovalPlannedWhileTheOtherFlavorIsLeftAlone()
        {
            using (var run = new BundleRun())
            {
                // preSplit has no uninstall registration, while otherFlavor is registered under
                // this bundle's name plus Beta; both are detected with the Detect relation at
                // 1.0.0.
                string preSplit = NewCode(), otherFlavor = NewCode();
                run.Register(otherFlavor, "Test Studio Beta");
                run.Burn.Raise(new DetectRelatedBundleEventArgs { ProductCode = preSplit, RelationType = RelationType.Detect, Version = "1.0.0" });
                run.Burn.Raise(new DetectRelatedBundleEventArgs { ProductCode = otherFlavor, RelationType = RelationType.Detect, Version = "1.0.0" });

                // Burn recommends None for both; only the unregistered bundle is turned into an
                // Upgrade, with a log line saying its MSI is removed first.
                Assert.Equal(RelatedBundlePlanType.Upgrade, Plan(run, preSplit, RelatedBundlePlanType.None));
                Assert.Contains("its MSI will be uninstalled before ours executes. BundleCode=" + preSplit, run.Log);
                Assert.Equal(RelatedBundlePlanType.None, Plan(run, otherFlavor, RelatedBundlePlanType.None));
            }
        }

        [Theory]
        [InlineData(null, RelatedBundlePlanType.Downgrade)]
        [InlineData("0", RelatedBundlePlanType.Downgrade)]
        [InlineData("yes", RelatedBundlePlanType.Upgrade)]
        public void DowngradeOfThisFlavorBecomesAnUpgradeOnlyWhenForced(string force, RelatedBundlePlanType planned)
        {
            // An unset variable and "0" keep Downgrade while "yes" makes it Upgrade, so "1" is not
            // the only value treated as forced.
            using (var run = new BundleRun(variables: force == null ? new string[0] : new[] { "BeIF_AllowBundleDowngrade_Force=" + force }))
            {
                // A registration under a different code, so the bundle being planned has none of
                // its own.
                run.Register(NewCode(), "Unrelated");
                Assert.Equal(planned, Plan(run, NewCode(), RelatedBundlePlanType.Downgrade));
            }
        }

        [Fact]
        public void HigherOtherFlavorIsNotBlockedAtDetectAndIsReplacedWithItsFolderSweptAfterApply()
        {
            using (var run = new BundleRun())
            {
                var code = NewCode();
                // The other flavor's folder gets a bin file, .new and .old siblings, and a
                // symbolic link to a folder outside it.
                var otherDir = Path.Combine(run.Root, "Programs", "Studio Beta");
                var outside = Path.Combine(run.Root, "Outside");
                Directory.CreateDirectory(Path.Combine(otherDir, "bin"));
                Directory.CreateDirectory(otherDir + ".new");
                Directory.CreateDirectory(otherDir + ".old");
                Directory.CreateDirectory(outside);
                File.WriteAllText(Path.Combine(outside, "keep.txt"), "not ours");
                File.WriteAllText(Path.Combine(otherDir, "bin", "app.dll"), "beta");
                // The link points at Outside; keep.txt surviving the sweep shows the link is
                // removed without deleting through it.
                BundleRun.Run("ln", $"-s \"{outside}\" \"{Path.Combine(otherDir, "link")}\"");
                // InstallLocation ends with a separator, yet the sibling folders, named from the
                // bare path, are still swept.
                run.Register(code, "Test Studio Beta", otherDir + Path.DirectorySeparatorChar);

                // An Upgrade relation at 9.0.0, above 2.0.0, blocks a bundle of this flavor at
                // detect (see DowngradeTests), but the Beta registration keeps IsBundleDowngrade
                // false.
                run.Burn.Raise(new DetectRelatedBundleEventArgs { ProductCode = code, RelationType = RelationType.Upgrade, Version = "9.0.0" });
                Assert.False(run.ViewModel.IsBundleDowngrade);
                // Burn's Downgrade recommendation for the other flavor is turned into Upgrade.
                Assert.Equal(RelatedBundlePlanType.Upgrade, Plan(run, code, RelatedBundlePlanType.Downgrade));

                StudioPreSplitCleanup.RemoveCapturedLeftovers();
                Assert.False(Directory.Exists(otherDir));
                Assert.False(Directory.Exists(otherDir + ".new"));
                Assert.False(Directory.Exists(otherDir + ".old"));
                Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
            }
        }

        [Fact]
        public void SweepKeepsThisBundlesOwnLiveFolder()
        {
            using (var run = new BundleRun())
            {
                var code = NewCode();
                Directory.CreateDirectory(run.LiveDir);
                // The registered location is this run's InstallDirectory, the live folder; after
                // the bundle is planned and the sweep runs, the folder is still there.
                run.Register(code, "Test Studio Beta", run.LiveDir);
                Plan(run, code, RelatedBundlePlanType.Upgrade);

                StudioPreSplitCleanup.RemoveCapturedLeftovers();
                Assert.True(Directory.Exists(run.LiveDir));
            }
        }

        /// <summary>
        /// Beta matches as a whole word in any case, also between parentheses; Betamax, whitespace
        /// and null do not match.
        /// </summary>
        [Fact]
        public void BetaMarkerIsTheWholeWordBetaInAnyCase()
        {
            Assert.True(StudioFlavorGuard.HasBetaMarker("Studio BETA"));
            Assert.True(StudioFlavorGuard.HasBetaMarker("Studio (beta) 2"));
            Assert.False(StudioFlavorGuard.HasBetaMarker("Studio Betamax"));
            Assert.False(StudioFlavorGuard.HasBetaMarker(" "));
            Assert.False(StudioFlavorGuard.HasBetaMarker(null));
        }
    }
}
