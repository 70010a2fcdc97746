/*
 * Uninstalls the Studio apps and removes the per-user Studio install directories while the bundle
 * runs. The two app-uninstall entry points read the same bundle variables (SKIPAPPS, the handled
 * flag, the display mode and the upgrade relation) and use opposite silent tests, so with
 * unchanged values only one of them can run the uninstall. RemoveInstallDirectoryForUninstall acts
 * only on a per-user Uninstall that is not part of an upgrade. It waits, with a time limit, for
 * Studio processes under the install directory to exit. It then deletes the live, staged and old
 * directories through StudioUpdate's retry and locked-files prompt, and finally prunes empty
 * parent directories.
 */
using System;

namespace StudioBAExtension.calnenix
{
    internal static class StudioUninstallSupport
    {
        /// <summary>
        /// Bundle variable that is compared with "1". When it matches, the interactive pre-apply
        /// path only logs and skips the app uninstall.
        /// </summary>
        private const string AppsUninstallHandledVariable = "BeStudioAppsUninstallHandled";

        /// <summary>
        /// Interactive side of the app uninstall: it runs only when the UI is neither silent nor
        /// passive, SKIPAPPS is not "1", the run is not an upgrade and the handled flag is not "1".
        /// Example: a full-UI uninstall with SKIPAPPS unset and no handled flag calls
        /// UninstallStudioApps.
        /// </summary>
        internal static void UninstallAppsBeforeBundle()
        {
            try
            {
                // Only the exact string "1" counts, so any other value leaves the app uninstall
                // enabled.
                bool skipUninstallApps = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("SKIPAPPS") == "1";
                bool appsUninstallHandled = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(AppsUninstallHandledVariable) == "1";
                // A passive display counts as silent here, so passive runs are left to
                // UninstallAppsIfSilent.
                bool isSilentMode = WixInstallBA.WixInstallBA.RunningSilent || WixInstallBA.WixInstallBA.SetupModel.Display == WixToolset.BootstrapperApplicationApi.Display.Passive;
                bool isUpgrade = WixInstallBA.WixInstallBA.SetupModel.Command.Relation == WixToolset.BootstrapperApplicationApi.RelationType.Upgrade;

                if (!isSilentMode && !skipUninstallApps && !isUpgrade && !appsUninstallHandled)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "StudioBAExtension uninstalling Studio apps before bundle apply.");
                    StudioAppOperations.UninstallStudioApps();
                }
                else if (appsUninstallHandled)
                {
                    // Only the handled-flag case is logged. Silent, SKIPAPPS and upgrade runs fall
                    // through without a log entry.
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "StudioBAExtension skipping duplicate app uninstall because the custom uninstall page already handled it.");
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so a failed app uninstall never stops
                // the bundle apply.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Error, "StudioBAExtension failed to uninstall apps before bundle apply: " + ex.Message);
            }
        }

        internal static void UninstallAppsIfSilent()
        {
            try
            {
                bool skipUninstallApps = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("SKIPAPPS") == "1";
                bool isSilentMode = WixInstallBA.WixInstallBA.RunningSilent || WixInstallBA.WixInstallBA.SetupModel.Display == WixToolset.BootstrapperApplicationApi.Display.Passive;
                bool isUpgrade = WixInstallBA.WixInstallBA.SetupModel.Command.Relation == WixToolset.BootstrapperApplicationApi.RelationType.Upgrade;

                // This is the inverse of the interactive silent test. Example: a passive uninstall
                // with SKIPAPPS unset and no upgrade relation uninstalls here. The handled flag is
                // not consulted on this path.
                if (isSilentMode && !skipUninstallApps && !isUpgrade)
                {
                    StudioAppOperations.UninstallStudioApps();
                }
                else
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(
                        WixToolset.BootstrapperApplicationApi.LogLevel.Standard,
                        $"StudioBAExtension skipping silent app uninstall. isSilentMode={isSilentMode}, skipUninstallApps={skipUninstallApps}, isUpgrade={isUpgrade}");
                }
            }
            catch (Exception ex)
            {
                // As on the interactive path, failures are only logged and the caller continues.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Error, "StudioBAExtension failed to uninstall apps during silent detect: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in order: the planned action, then the upgrade relation, then the bundle
        /// scope. Only a per-user, non-upgrade Uninstall reaches the deletion.
        /// </summary>
        internal static void RemoveInstallDirectoryForUninstall()
        {
            if (WixInstallBA.WixInstallBA.SetupModel.PlannedAction != WixToolset.BootstrapperApplicationApi.LaunchAction.Uninstall)
            {
                return;
            }

            if (WixInstallBA.WixInstallBA.SetupModel.Command.Relation == WixToolset.BootstrapperApplicationApi.RelationType.Upgrade)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "StudioBAExtension skipping Studio install directory removal during upgrade-related uninstall.");
                return;
            }

            // A per-machine bundle means the MSI owns the installed files, so they are left to it.
            // Deleting the directory is only required on the per-user path.
            if (IsPerMachineBundle())
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "StudioBAExtension skipping install directory removal: per-machine bundle, the MSI owns its files.");
                return;
            }

            try
            {
                string installDirectory = StudioInstallPaths.LiveDir;
                string stagedDirectory = StudioInstallPaths.StagedDir;
                string oldDirectory = StudioInstallPaths.OldDir;
                // When none of the three directories exists, it returns before any process wait or
                // locked-files prompt.
                if (!StudioInstallPaths.DirectoryExists(installDirectory) &&
                    !StudioInstallPaths.DirectoryExists(stagedDirectory) &&
                    !StudioInstallPaths.DirectoryExists(oldDirectory))
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "StudioBAExtension install and stage directories already removed: " + installDirectory);
                    return;
                }

                // This wait is limited to DefaultExitWaitSeconds * 1000 = 120000 ms. If processes
                // remain after that, it throws TimeoutException, which the filter below catches
                // and logs, and nothing is deleted.
                StudioUpdateGate.WaitForStudioExit(installDirectory);

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "StudioBAExtension removing Studio install directory: " + installDirectory);
                // All three deletes share one action. A retry re-runs the whole lambda, including
                // directories already removed on an earlier attempt, and the lock scan covers all
                // three paths.
                StudioUpdate.RunWithRetryAndLockPrompt(
                    "removing Studio installation files",
                    () =>
                    {
                        StudioInstallPaths.DeleteDirectoryIfExists(installDirectory);
                        StudioInstallPaths.DeleteDirectoryIfExists(stagedDirectory);
                        StudioInstallPaths.DeleteDirectoryIfExists(oldDirectory);
                    },
                    $"Install={installDirectory}, Staged={stagedDirectory}, Old={oldDirectory}",
                    installDirectory,
                    stagedDirectory,
                    oldDirectory);

                // Reached only when every delete has succeeded, because an exception from the
                // block above skips it.
                StudioInstallPaths.DeleteEmptyParentDirectories(installDirectory, 2);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // The filter lets OperationCanceledException propagate to the caller. Every other
                // failure, including the exit-wait timeout, is only logged.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Error, "StudioBAExtension failed to remove Studio install directory during uninstall: " + ex.Message);
            }
        }

        // Reads the per-machine-ness of this bundle from the BA manifest, so we can tell the two
        // install scopes apart.
        private static bool IsPerMachineBundle()
        {
            try
            {
                // Any failure while building or reading the manifest data returns false, which
                // sends the caller down the per-user deletion path.
                var data = new WixToolset.BootstrapperApplicationApi.BootstrapperApplicationData();
                return data.Bundle.PerMachine;
            }
            catch (Exception ex)
            {
                // Fall back to the per-user behavior rather than failing the install.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "StudioBAExtension could not read the bundle scope from the BA manifest; assuming per-user. " + ex.Message);
                return false;
            }
        }
    }
}
