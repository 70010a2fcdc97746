using System;
using System.IO;
using Microsoft.Win32;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Reads where Studio and related bundles are registered: their uninstall registrations, current
    /// user first, then local machine.
    /// </summary>
    internal static class StudioInstallRegistry
    {
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string InstallLocationValue = "InstallLocation";
        private const string PreventInstallValue = "PreventInstall";

        /// <summary>
        /// Where Studio was actually installed: the InstallLocation of the staged MSI package's
        /// registration, or null when there is none.
        /// </summary>
        internal static string TryGetStudioInstallLocation()
        {
            try
            {
                string productCode = ResolveStagedProductCode();
                string location = productCode == null ? null : ReadUninstallValue(productCode, InstallLocationValue) as string;
                return string.IsNullOrWhiteSpace(location) ? null : location;
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("Could not read the Studio install location: " + ex.Message);
                return null;
            }
        }

        /// <summary>The Studio executable in the registered install location, else in the live folder.</summary>
        internal static string GetStudioFullPath()
        {
            string location = TryGetStudioInstallLocation() ?? StudioInstallPaths.LiveDir;
            return Path.Combine(location, WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("EXENAME") + ".exe");
        }

        /// <summary>
        /// True when the user who uninstalled Studio left the per-user PreventInstall flag set to 1
        /// under the bundle's key, Software\Manufacturer\BundleName.
        /// </summary>
        internal static bool IsMachineWideReinstallPrevented()
        {
            try
            {
                string bundleKey = @"Software\" + WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleManufacturer") + @"\" + WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleName");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(bundleKey, false))
                {
                    return Convert.ToString(key?.GetValue(PreventInstallValue)) == "1";
                }
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("Could not read the PreventInstall flag; assuming it is not set. " + ex.Message);
                return false;
            }
        }

        /// <summary>A value of a product's or bundle's uninstall registration, or null when there is none.</summary>
        internal static object ReadUninstallValue(string code, string valueName)
        {
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey key = hive.OpenSubKey(UninstallKeyPath + code, false))
                {
                    object value = key?.GetValue(valueName);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>The ProductCode of the staged MSI package in the bundle manifest, as StudioExtractor resolves it.</summary>
        private static string ResolveStagedProductCode()
        {
            string packageId = StudioBAExtension.StagedPackageId;
            if (string.IsNullOrEmpty(packageId))
            {
                return null;
            }

            return new BootstrapperApplicationData().Bundle.Packages.TryGetValue(packageId, out IPackageInfo package) && !string.IsNullOrWhiteSpace(package.ProductCode)
                ? package.ProductCode
                : null;
        }
    }
}
