using System.Diagnostics;
using System.IO;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Runs Studio's own operations on its apps through the installed Studio executable, so it must
    /// run while Studio's files still exist.
    /// </summary>
    internal static class StudioAppOperations
    {
        /// <summary>The command line on which Studio uninstalls its apps.</summary>
        internal const string UninstallAppsArguments = "--uninstall-apps";

        /// <summary>How long the uninstall of the apps may take before the bundle goes on without it.</summary>
        private const int UninstallAppsTimeoutMs = 5 * 60 * 1000;

        /// <summary>
        /// Runs Studio with its apps-uninstall command line and waits for it within the bound. A
        /// missing executable is logged and skipped; other failures reach the caller.
        /// </summary>
        internal static void UninstallStudioApps()
        {
            string studioPath = StudioInstallRegistry.GetStudioFullPath();
            if (!StudioInstallPaths.FileExists(studioPath))
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension skipping the Studio apps uninstall: " + studioPath + " does not exist.");
                return;
            }

            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension uninstalling Studio apps: \"" + studioPath + "\" " + UninstallAppsArguments);
            var startInfo = new ProcessStartInfo(studioPath, UninstallAppsArguments)
            {
                WorkingDirectory = Path.GetDirectoryName(studioPath),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo))
            {
                if (process == null || !process.WaitForExit(UninstallAppsTimeoutMs))
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension Studio apps uninstall did not finish within " + UninstallAppsTimeoutMs / 1000 + " s; going on without it.");
                    return;
                }

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension Studio apps uninstall exited with code " + process.ExitCode + ".");
            }
        }
    }
}
