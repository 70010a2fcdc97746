using System;
using System.Collections.Generic;
using System.IO;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Removes what the other flavour's uninstall leaves behind: running as an upgrade-related
    /// uninstall, it keeps its install folder, so the folder is recorded before its bundle is removed
    /// and deleted after this bundle's apply succeeded.
    /// </summary>
    internal static class StudioPreSplitCleanup
    {
        private static readonly List<string> CapturedInstallFolders = new List<string>();

        /// <summary>Records the install folder that the other flavour's registration names, if any.</summary>
        internal static void CaptureOtherFlavorRemoval(string bundleCode)
        {
            try
            {
                string location = StudioInstallRegistry.ReadUninstallValue(bundleCode, "InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(location))
                {
                    InstallerDiagnostics.Log($"Other flavor cleanup: bundle {bundleCode} registers no install location; nothing to capture.");
                    return;
                }

                location = StudioInstallPaths.TrimTrailingSeparators(location);
                lock (CapturedInstallFolders)
                {
                    if (!CapturedInstallFolders.Contains(location))
                    {
                        CapturedInstallFolders.Add(location);
                    }
                }

                InstallerDiagnostics.Log($"Other flavor cleanup: captured {location} of bundle {bundleCode} for removal after apply.");
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log($"Other flavor cleanup: could not capture the install location of bundle {bundleCode}: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes each recorded folder that still exists, with its staged and old siblings. This
        /// bundle's own live folder and reparse points are kept; each failure is logged and the rest
        /// still tried.
        /// </summary>
        internal static void RemoveCapturedLeftovers()
        {
            string[] folders;
            lock (CapturedInstallFolders)
            {
                folders = CapturedInstallFolders.ToArray();
                CapturedInstallFolders.Clear();
            }

            string ownLiveDir = null;
            try
            {
                ownLiveDir = Path.GetFullPath(StudioInstallPaths.LiveDir);
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("Other flavor cleanup: this bundle's install directory is unknown: " + ex.Message);
            }

            foreach (string folder in folders)
            {
                foreach (string directory in new[] { folder, StudioInstallPaths.StagedSiblingOf(folder), StudioInstallPaths.OldSiblingOf(folder) })
                {
                    TryRemove(directory, ownLiveDir);
                }
            }
        }

        private static void TryRemove(string directory, string ownLiveDir)
        {
            try
            {
                if (!StudioInstallPaths.DirectoryExists(directory))
                {
                    return;
                }

                if (ownLiveDir == null || string.Equals(Path.GetFullPath(directory), ownLiveDir, StringComparison.OrdinalIgnoreCase))
                {
                    InstallerDiagnostics.Log("Other flavor cleanup: keeping " + directory + "; it may be this bundle's own install.");
                    return;
                }

                // Directory.Delete unlinks nested reparse points without following them; a folder
                // that is itself one is left alone.
                if ((File.GetAttributes(StudioInstallPaths.ToLongPath(directory)) & FileAttributes.ReparsePoint) != 0)
                {
                    InstallerDiagnostics.Log("Other flavor cleanup: keeping " + directory + "; it is a reparse point.");
                    return;
                }

                StudioInstallPaths.DeleteDirectoryIfExists(directory);
                InstallerDiagnostics.Log("Other flavor cleanup: removed " + directory + ".");
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("Other flavor cleanup: could not remove " + directory + ": " + ex.Message);
            }
        }
    }
}
