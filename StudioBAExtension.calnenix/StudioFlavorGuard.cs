using System;
using System.Text.RegularExpressions;
using WixInstallBA;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Tells the two Studio flavours apart: the beta build, whose name carries the word "Beta", and
    /// the other one.
    /// </summary>
    internal static class StudioFlavorGuard
    {
        private static readonly Regex BetaMarker = new Regex(@"\bBeta\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>True when the name carries the whole word "Beta", in any case; a blank name carries none.</summary>
        internal static bool HasBetaMarker(string productName)
        {
            return !string.IsNullOrWhiteSpace(productName) && BetaMarker.IsMatch(productName);
        }

        /// <summary>
        /// True when the related bundle's registered name and this bundle's name differ in the beta
        /// marker. An unknown or unregistered bundle is not the other flavour.
        /// </summary>
        internal static bool IsOtherFlavor(string bundleCode)
        {
            if (string.IsNullOrWhiteSpace(bundleCode))
            {
                return false;
            }

            try
            {
                string relatedName = StudioInstallRegistry.ReadUninstallValue(bundleCode, "DisplayName") as string;
                if (string.IsNullOrWhiteSpace(relatedName))
                {
                    return false;
                }

                return HasBetaMarker(relatedName) != HasBetaMarker(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleName"));
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log($"Could not read the registration of related bundle {bundleCode}; treating it as this flavor. {ex.Message}");
                return false;
            }
        }
    }
}
