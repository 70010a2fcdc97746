using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Silently uninstalls the beta products registered under the legacy shared MSI upgrade code.
    /// </summary>
    internal static class StudioPreSplitMsiRemoval
    {
        /// <summary>Bundle variable holding the legacy shared MSI upgrade code.</summary>
        private const string LegacyMsiUpgradeCodeVariable = "LegacySharedMsiUpgradeCode";

        /// <summary>Well-known Windows Installer product-name property.</summary>
        private const string InstalledProductNameProperty = "InstalledProductName";

        /// <summary>
        /// Passed as the install level. With INSTALLSTATE_ABSENT it only accompanies a full product
        /// removal.
        /// </summary>
        private const int InstallLevelDefault = 0;

        /// <summary>INSTALLSTATE_ABSENT: uninstall.</summary>
        private const int InstallStateAbsent = 2;

        /// <summary>INSTALLUILEVEL_NONE: fully silent.</summary>
        private const uint InstallUiLevelNone = 2;

        private const uint ErrorSuccess = 0;
        private const uint ErrorMoreData = 234;
        private const uint ErrorNoMoreItems = 259;
        private const uint ErrorSuccessRebootRequired = 3010;

        /// <summary>GUID strings are 38 characters plus the terminating NUL.</summary>
        private const int ProductCodeBufferLength = 39;

        // --- Windows Installer API (msi.dll) ---
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint productIndex, StringBuilder productCodeBuffer);

        /// <summary>
        /// On input, valueBufferLength is the buffer size in characters. On return, it is the value
        /// length.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiGetProductInfo(
            string productCode, string property, StringBuilder valueBuffer, ref uint valueBufferLength);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiConfigureProductEx(string productCode, int installLevel, int installState, string commandLine);

        [DllImport("msi.dll")]
        private static extern uint MsiSetInternalUI(uint uiLevel, IntPtr hwnd);

        /// <summary>
        /// Removes the pre-split beta MSIs, returning true when nothing is left to remove or every removal
        /// succeeded, and false when a removal failed or the removal could not be prepared.
        /// </summary>
        internal static bool Remove()
        {
            try
            {
                string legacyUpgradeCode = ResolveLegacyMsiUpgradeCode();
                if (legacyUpgradeCode == null)
                {
                    InstallerDiagnostics.Log("Pre-split MSI removal: bundle variable " + LegacyMsiUpgradeCodeVariable + " is missing or invalid; nothing to remove.");
                    // A missing or unparsable upgrade code counts as nothing to remove, so setup
                    // is not blocked.
                    return true;
                }

                string ownProductCode = ResolveOwnMsiProductCode();
                if (ownProductCode == null)
                {
                    InstallerDiagnostics.Log("Pre-split MSI removal: the bundle's MSI package has no ProductCode in the BA manifest; cannot set UPGRADINGPRODUCTCODE.");
                    // Without the own ProductCode, UPGRADINGPRODUCTCODE cannot be set. The removal
                    // is refused instead of being run as a plain uninstall.
                    return false;
                }

                List<string> preSplitBetaProducts = FindPreSplitBetaProducts(legacyUpgradeCode);
                if (preSplitBetaProducts.Count == 0)
                {
                    InstallerDiagnostics.Log("Pre-split MSI removal: no beta product registered under " + legacyUpgradeCode + "; nothing to remove.");
                    // An empty enumeration is success. This also covers machines that never had a
                    // pre-split build.
                    return true;
                }

                // Mark the removal as an upgrade of the bundle's own MSI product.
                string removalCommandLine = "UPGRADINGPRODUCTCODE=" + ownProductCode + " REBOOT=ReallySuppress";
                InstallerDiagnostics.Log("Pre-split MSI removal command line: " + removalCommandLine);

                // This sets the Windows Installer UI level for the whole process, not just this
                // call. Every following MsiConfigureProductEx runs with no UI.
                MsiSetInternalUI(InstallUiLevelNone, IntPtr.Zero);
                bool allRemoved = true;
                foreach (string productCode in preSplitBetaProducts)
                {
                    uint result = MsiConfigureProductEx(productCode, InstallLevelDefault, InstallStateAbsent, removalCommandLine);
                    // 3010 means the removal finished but needs a restart. REBOOT=ReallySuppress
                    // keeps that restart from happening here, so it still counts as removed.
                    bool succeeded = result == ErrorSuccess || result == ErrorSuccessRebootRequired;
                    // A failure does not stop the loop. The remaining beta products are still
                    // attempted, and the overall result is false.
                    allRemoved &= succeeded;
                    InstallerDiagnostics.Log(succeeded
                        ? string.Format("Pre-split MSI removal: uninstalled {0} (result {1}).", productCode, result)
                        : string.Format("Pre-split MSI removal: uninstalling {0} failed with {1}.", productCode, result));
                }

                return allRemoved;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the upgrade-code or manifest lookups, turns
                // into a false result after being logged.
                InstallerDiagnostics.Log("Pre-split MSI removal failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Canonical braced upper-case upgrade code from the bundle variable, or null when absent/invalid.</summary>
        private static string ResolveLegacyMsiUpgradeCode()
        {
            string raw = WixInstallBA.WixInstallBA.SetupModel?.SafeStringVariable(LegacyMsiUpgradeCodeVariable);
            if (string.IsNullOrWhiteSpace(raw) || !Guid.TryParse(raw, out Guid guid))
            {
                return null;
            }
            // The "B" format gives the braced form, for example
            // {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}, which MsiEnumRelatedProducts takes as an
            // upgrade code. Any GUID spelling accepted by Guid.TryParse is normalized here.
            return guid.ToString("B").ToUpperInvariant();
        }

        /// <summary>True when the given package id is this bundle's own MSI package.</summary>
        internal static bool IsOwnMsiPackage(string packageId)
        {
            IPackageInfo ownMsiPackage = ResolveOwnMsiPackage();
            return ownMsiPackage != null && string.Equals(ownMsiPackage.Id, packageId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>ProductCode of this bundle's own MSI package from the BA manifest, or null.</summary>
        private static string ResolveOwnMsiProductCode()
        {
            IPackageInfo ownMsiPackage = ResolveOwnMsiPackage();
            return !string.IsNullOrWhiteSpace(ownMsiPackage?.ProductCode) ? ownMsiPackage.ProductCode : null;
        }

        /// <summary>This bundle's first MSI package as declared in the BA manifest, or null when there is none.</summary>
        private static IPackageInfo ResolveOwnMsiPackage()
        {
            // Only the first MSI package in manifest order is taken as the bundle's own. A bundle
            // with several MSI packages relies on that order.
            return new BootstrapperApplicationData().Bundle.Packages.Values
                .FirstOrDefault(p => p.Type == PackageType.Msi);
        }

        /// <summary>All products under the pre-split upgrade code whose installed product name marks them as beta.</summary>
        private static List<string> FindPreSplitBetaProducts(string upgradeCode)
        {
            List<string> results = new List<string>();
            StringBuilder buffer = new StringBuilder(ProductCodeBufferLength);

            // Enumerate one index at a time until Windows Installer reports ERROR_NO_MORE_ITEMS.
            // Any other non-success result aborts the whole scan.
            for (uint index = 0; ; index++)
            {
                // Clear the previous product code so each call writes into an empty buffer. The
                // capacity of 39 is kept.
                buffer.Length = 0;
                uint result = MsiEnumRelatedProducts(upgradeCode, 0, index, buffer);
                if (result == ErrorNoMoreItems)
                {
                    break;
                }
                if (result != ErrorSuccess)
                {
                    // This exception is caught in Remove, so an enumeration failure makes Remove
                    // return false. No product is uninstalled in that case.
                    throw new InvalidOperationException(string.Format("MsiEnumRelatedProducts({0}) failed with {1}.", upgradeCode, result));
                }

                string productCode = buffer.ToString();
                string productName = GetProductInfo(productCode, InstalledProductNameProperty);
                if (StudioFlavorGuard.HasBetaMarker(productName))
                {
                    InstallerDiagnostics.Log("Pre-split MSI removal: found pre-split beta product " + productCode + " (" + productName + ").");
                    results.Add(productCode);
                }
                else
                {
                    InstallerDiagnostics.Log("Pre-split MSI removal: leaving product " + productCode + " (" + productName + ") alone; not a beta.");
                }
            }
            return results;
        }

        private static string GetProductInfo(string productCode, string property)
        {
            uint length = 256;
            StringBuilder value = new StringBuilder((int)length);
            uint result = MsiGetProductInfo(productCode, property, value, ref length);
            if (result == ErrorMoreData)
            {
                // On ERROR_MORE_DATA, MsiGetProductInfo sets length to the needed character count
                // without the NUL. For example, a 300-character name returns 300, so the retry
                // asks for 301.
                length += 1; // room for the terminating NUL
                value.EnsureCapacity((int)length);
                result = MsiGetProductInfo(productCode, property, value, ref length);
            }

            if (result != ErrorSuccess)
            {
                InstallerDiagnostics.Log(string.Format("Pre-split MSI removal: MsiGetProductInfo({0}, {1}) failed with {2}.", productCode, property, result));
                // A failed lookup yields null rather than throwing. The product is then still
                // judged by StudioFlavorGuard.HasBetaMarker with that null name.
                return null;
            }
            return value.ToString();
        }
    }
}
