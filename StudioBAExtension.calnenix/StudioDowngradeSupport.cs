using System;
using System.Collections.Generic;
using System.Linq;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>Detects a downgrade of the Studio bundle and allows it only when it is forced.</summary>
    internal static class StudioDowngradeSupport
    {
        /// <summary>
        /// HRESULT reported with the higher-version message when a downgrade is blocked at detect.
        /// </summary>
        private const int ErrorProductAlreadyInstalledHResult = unchecked((int)0x80070666);

        /// <summary>Property that allows the downgrade install when it is true.</summary>
        private const string AllowDowngradeProperty = "BeIF_AllowBundleDowngrade_Force";

        /// <summary>
        /// Runs for each related bundle found during detect. Any exception is logged and swallowed
        /// so that detection goes on; a failed check never blocks the install.
        /// </summary>
        internal static void EvaluateRelatedBundle(DetectRelatedBundleEventArgs e)
        {
            try
            {
                // False covers non-upgrade relations, layout and cache runs, related-bundle runs,
                // an already forced failure and unparsable versions. All of these leave detection
                // untouched.
                if (!TryEvaluateDowngrade(e, out System.Version relatedVersion))
                    return;

                // Bypasses when the package settings property is true.
                if (IsForcedBundleDowngradeAllowed())
                {
                    // A forced downgrade only logs here. The plan type is rewritten later in
                    // ApplyForcedDowngradeOverride.
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                        $"StudioBAExtension allowing forced downgrade. Current={WixInstallBA.WixInstallBA.SetupModel.Version}, " +
                        $"Related={relatedVersion}, ProductCode={e.ProductCode}, {AllowDowngradeProperty}={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(AllowDowngradeProperty)}");
                    return;
                }

                // The current version is lower than the related one and nothing forces the
                // downgrade.
                BlockDowngrade(e, relatedVersion);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Error, "StudioBAExtension failed to inspect related bundle: " + ex.Message);
            }
        }

        /// <summary>Tests whether a related bundle is a higher-version downgrade.</summary>
        private static bool TryEvaluateDowngrade(DetectRelatedBundleEventArgs e, out System.Version relatedVersion)
        {
            // Callers read relatedVersion only when this returns true.
            relatedVersion = null;

            // Only upgrade relations are inspected.
            if (e.RelationType != RelationType.Upgrade)
                return false;

            // Layout and cache runs are not checked.
            IBootstrapperCommand command = WixInstallBA.WixInstallBA.SetupModel?.Command;
            if (command == null)
                return false;
            if (command.Action == LaunchAction.Layout || command.Action == LaunchAction.Cache)
                return false;

            // Only a bundle run on its own, not on behalf of a related bundle, is checked.
            if (command.Relation != RelationType.None)
                return false;

            // Nothing to do when detection is already set to fail.
            if (WixInstallBA.WixInstallBA.SetupViewModel?.ForceFailureAtDetect ?? false)
                return false;

            // Without both versions there is nothing to compare.
            if (!Version.TryParse(e.Version, out relatedVersion) || WixInstallBA.WixInstallBA.SetupModel.Version == null)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                    $"StudioBAExtension skipping related bundle inspection due to missing version. Current={WixInstallBA.WixInstallBA.SetupModel?.Version}, Related={e.Version}, ProductCode={e.ProductCode}");
                return false;
            }

            return NormalizeVersion(WixInstallBA.WixInstallBA.SetupModel.Version).CompareTo(NormalizeVersion(relatedVersion)) < 0;
        }

        /// <summary>Fails detection before planning when a higher version is already installed.</summary>
        private static void BlockDowngrade(DetectRelatedBundleEventArgs e, Version relatedVersion)
        {
            // An embedded run leaves the decision to its parent.
            if (WixInstallBA.WixInstallBA.SetupModel?.Command?.Display == Display.Embedded)
                return;

            // Without a view model the block is only logged and detection is not failed.
            if (WixInstallBA.WixInstallBA.SetupViewModel != null)
            {
                WixInstallBA.WixInstallBA.SetupViewModel.IsBundleDowngrade = true;
                // TryEvaluateDowngrade checks this flag, so later related bundles in the same
                // detect are skipped.
                WixInstallBA.WixInstallBA.SetupViewModel.ForceFailureAtDetect = true;
                WixInstallBA.WixInstallBA.SetupViewModel.SetInstallFailedWithMessage(ErrorProductAlreadyInstalledHResult, WixInstallBA.Properties.Resources.Error_HigherVersionFound);
            }

            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                $"StudioBAExtension blocking downgrade before plan. Current={WixInstallBA.WixInstallBA.SetupModel.Version}, Related={relatedVersion}, ProductCode={e.ProductCode}");
        }

        /// <summary>Turns a downgrade plan for a related bundle into an upgrade plan when forced downgrades are allowed.</summary>
        internal static void ApplyForcedDowngradeOverride(PlanRelatedBundleTypeEventArgs e)
        {
            // Without the force property the engine's own downgrade plan stays in place.
            if (!IsForcedBundleDowngradeAllowed())
                return;

            // Only downgrade plans are rewritten.
            if (e.Type != RelatedBundlePlanType.Downgrade && e.RecommendedType != RelatedBundlePlanType.Downgrade)
                return;

            // Planning it as an upgrade lets this lower-version bundle replace the higher one.
            e.Type = RelatedBundlePlanType.Upgrade;
            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                $"StudioBAExtension rewriting related bundle plan type for forced downgrade. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}, NewType={e.Type}");
        }

        /// <summary>Saves the downgrade property to the layout settings.</summary>
        internal static void PersistLayoutIfNeeded()
        {
            // A no-op unless the planned action is Layout.
            PersistLayoutProperties();
        }

        /// <summary>True when the setup has the setting to allow downgrades.</summary>
        private static bool IsForcedBundleDowngradeAllowed()
        {
            // Any non-blank value other than "0", "false" or "no" in any case counts as true, so
            // "yes", "1" and "anything" all allow the downgrade.
            string allowDowngrade = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(AllowDowngradeProperty);

            if (string.IsNullOrWhiteSpace(allowDowngrade))
                return false;

            return !allowDowngrade.Equals("0", StringComparison.OrdinalIgnoreCase)
                   && !allowDowngrade.Equals("false", StringComparison.OrdinalIgnoreCase)
                   && !allowDowngrade.Equals("no", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Stores the property that allows downgrades in the layout settings when a layout is planned.</summary>
        private static void PersistLayoutProperties()
        {
            try
            {
                // Only a layout run writes properties. Install runs read them through
                // LoadPropertiesFromLayout.
                if (WixInstallBA.WixInstallBA.SetupModel.PlannedAction != LaunchAction.Layout)
                    return;

                // An undefined variable is not written, so the layout keeps no value and a run
                // from it falls back to the default.
                if (!WixInstallBA.WixInstallBA.SetupModel.IsWixVariableExists(AllowDowngradeProperty))
                    return;
                if (WixInstallBA.WixInstallBA.SetupModel.LayoutSettings.Properties == null)
                    WixInstallBA.WixInstallBA.SetupModel.LayoutSettings.Properties = new List<Property>();

                // The value is updated in place when present, so repeated layouts never add
                // duplicate entries.
                var existing = WixInstallBA.WixInstallBA.SetupModel.LayoutSettings.Properties.FirstOrDefault(property => property.Id == AllowDowngradeProperty);
                if (existing != null)
                {
                    existing.Value = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(AllowDowngradeProperty);
                }
                else
                {
                    WixInstallBA.WixInstallBA.SetupModel.LayoutSettings.Properties.Add(new Property
                    {
                        Id = AllowDowngradeProperty,
                        Value = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(AllowDowngradeProperty)
                    });
                }

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Added " + AllowDowngradeProperty + " to layout properties");
            }
            catch (Exception ex)
            {
                // A failure to save is logged only; the layout itself still goes ahead.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension failed to save property to layout: " + ex.Message);
            }
        }

        /// <summary>Restores the downgrade property from the layout settings when running from a layout.</summary>
        internal static void LoadPropertiesFromLayout()
        {
            // Runs before detection so that the restored value is in place when downgrades are
            // evaluated.
            if (WixInstallBA.WixInstallBA.SetupModel?.LayoutSettings == null)
                return;
            try
            {
                if (!WixInstallBA.WixInstallBA.SetupModel.LayoutSettings.CurrentImageIsLayout)
                    return;
                var prop = WixInstallBA.WixInstallBA.SetupModel.LayoutSettings.Properties?.FirstOrDefault(x => x.Id == AllowDowngradeProperty);
                if (prop == null)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension " + AllowDowngradeProperty + " not saved in layout.");
                    return;
                }

                // The stored value replaces any value given on this run's command line.
                WixInstallBA.WixInstallBA.SetupModel.SetStringVariable(AllowDowngradeProperty, prop.Value);
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension loaded " + AllowDowngradeProperty + " from layout properties");
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Error, "StudioBAExtension failed to load property from layout: " + ex.Message);
            }
        }

        /// <summary>Sets negative build and revision parts to 0 so versions can be compared.</summary>
        private static Version NormalizeVersion(Version version)
        {
            // Version leaves unset parts at -1. Without this, 1.2 compares lower than 1.2.0.0.
            return new Version(
                version.Major,
                version.Minor,
                version.Build < 0 ? 0 : version.Build,
                version.Revision < 0 ? 0 : version.Revision);
        }
    }
}
