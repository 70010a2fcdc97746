/*
 * Starts the Studio executable at the end of an install when a relaunch is requested, and does so
 * at most once per process. The request comes from a relaunch signal file in the signal folder, or
 * from RELAUNCH_CLI when no signal folder is set. In both cases the arguments in RELAUNCH_CLI must
 * be non-blank. The executable path comes from the registry, and failures are logged rather than
 * thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Launches the Studio executable as the final step of an install.
    /// Runs when a relaunch signal file is present in the update signal directory or, without a signal directory,
    /// when the bundle variable RELAUNCH_CLI is non-empty.
    /// </summary>
    internal static class StudioPostInstallLauncher
    {
        private const string RelaunchCliVariable = "RELAUNCH_CLI";
        private const string RelaunchSignalFile = "relaunch.signal";

        /// <summary>
        /// Shared by all callers under RelaunchLock. It is set before the launch, so a launch that
        /// fails still blocks later attempts.
        /// </summary>
        private static bool _relaunchStarted;
        private static readonly object RelaunchLock = new object();

        /// <summary>
        /// Launches Studio as the last action of an install, at most once.
        /// </summary>
        internal static bool RelaunchStudioIfRequested()
        {
            try
            {
                // ShouldRelaunch deletes the signal file, so the request is used up even if a
                // later check returns false.
                if (!ShouldRelaunch())
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                        "StudioBAExtension skipping Studio launch - relaunch not requested.");
                    return false;
                }

                string cli = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(RelaunchCliVariable);
                if (string.IsNullOrWhiteSpace(cli))
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                        "StudioBAExtension skipping Studio launch - CLI arguments not passed.");
                    return false;
                }

                // The check and the set of the flag happen together under the lock, so concurrent
                // callers cannot both pass it.
                lock (RelaunchLock)
                {
                    if (_relaunchStarted)
                    {
                        WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                            "StudioBAExtension skipping Studio launch - Studio was already relaunched.");
                        return false;
                    }
                    _relaunchStarted = true;
                }

                // For example, --open%20x becomes --open x.
                string argument = Uri.UnescapeDataString(cli);   // The variable holds the arguments URL-escaped.
                string studioPath = StudioInstallRegistry.GetStudioFullPath();

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension is launching Studio after installation");
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension launching: \"" + studioPath + " " + argument + "\"");
                var startInfo = new ProcessStartInfo(studioPath, argument)
                {
                    WorkingDirectory = Path.GetDirectoryName(studioPath)
                };
                // Start can return null when no new process is created. Disposing only frees the
                // Process handle and does not stop Studio.
                Process.Start(startInfo)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension failed launch Studio after installation: " + ex.Message);
                return false;
            }
        }

        private static bool ShouldRelaunch()
        {
            string signalDir = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(StudioInstallPaths.SignalDirVariable);
            // With no signal folder, a non-blank RELAUNCH_CLI alone requests the relaunch.
            if (string.IsNullOrEmpty(signalDir))
                return !string.IsNullOrWhiteSpace(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(RelaunchCliVariable));

            string signalPath = Path.Combine(signalDir, RelaunchSignalFile);
            // With a signal folder set, the signal file is required, even when RELAUNCH_CLI has a
            // value.
            if (!File.Exists(signalPath))
                return false;

            // The file is deleted so that it triggers only one relaunch. A failed delete is only
            // logged and still counts as a request.
            try
            {
                File.Delete(signalPath);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension could not delete relaunch signal: " + ex.Message);
            }

            return true;
        }
    }
}
