/*
 * Routes extension diagnostics into the bundle engine's log, each prefixed with
 * "StudioBAExtension: ", and builds log text for upgrade checks and comma-separated name lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    internal static class InstallerDiagnostics
    {
        internal static void Log(string message)
        {
            // When the setup model or its engine is null, the message is dropped instead of
            // throwing.
            WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Standard, "StudioBAExtension: " + message);
        }

        internal static void LogUpgradeValidationContext()
        {
            // Writes seven bundle variables as Name=value pairs on one log line, each read through
            // SafeStringVariable.
            Log($"UpgradeValidation. Studio_Debug_BundleUpgradeCode={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("Studio_Debug_BundleUpgradeCode")}, Studio_Debug_MsiUpgradeCode={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("Studio_Debug_MsiUpgradeCode")}, Studio_Debug_BundleVersion={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("Studio_Debug_BundleVersion")}, Studio_Debug_FullName={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("Studio_Debug_FullName")}, BeIF_AllowBundleDowngrade_Force={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeIF_AllowBundleDowngrade_Force")}, RANBYMACHINEWIDEINSTALLER={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("RANBYMACHINEWIDEINSTALLER")}, MACHINEWIDEINSTALLATION={WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("MACHINEWIDEINSTALLATION")}");
        }

        internal static string FormatApplicationList(IEnumerable<string> applications)
        {
            // Blank entries are dropped, the rest trimmed, and case-insensitive duplicates keep
            // their first spelling: [" A ", "a", "", "B"] gives "A, B"; empty input gives an empty
            // string.
            return string.Join(", ", applications.Where(application => !string.IsNullOrWhiteSpace(application)).Select(application => application.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
        }
    }
}
