using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WixInstallBA;

namespace StudioBAExtension.calnenix
{
    internal static class AppInstallerStudioCopyCleanup
    {
        /// <summary>
        /// Matches the versioned cache folders of Studio copies.
        /// </summary>
        private static readonly Regex CopyFolderName = new Regex(@"^iTwinStudio_v\d+(\.\d+){2,3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Copies younger than this are kept.
        /// </summary>
        private static readonly TimeSpan RecentCopyAge = TimeSpan.FromHours(1);

        /// <summary>
        /// Removes App Installer's Studio copies that were superseded by this bundle's update.
        /// </summary>
        /// <remarks>
        /// The checks are only about not deleting other software: a name that only looks like one of ours, a folder or file that is a
        /// reparse point, or any content other than a single installer executable is left alone.
        /// </remarks>
        /// <returns>Nothing; failures are logged and ignored, so a leftover copy never fails an update.</returns>
        internal static void RemoveLeftoverCopies()
        {
            try
            {
                // Without a staged package no update superseded anything, so no copy is touched.
                if (string.IsNullOrEmpty(StudioBAExtension.StagedPackageId))
                {
                    return;
                }

                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData))
                {
                    return;
                }

                var packageCacheRoot = new DirectoryInfo(Path.Combine(localAppData, "Package Cache"));
                if (!packageCacheRoot.Exists)
                {
                    return;
                }

                // May be null; a null never equals a folder path, so no folder is then kept on
                // that ground.
                var runningFrom = RunningFolder();
                // The wildcard is only a coarse filter; TryRemove re-checks each name against the
                // stricter pattern.
                foreach (var folder in packageCacheRoot.EnumerateDirectories("iTwinStudio_v*"))
                {
                    TryRemove(folder, runningFrom);
                }
            }
            catch (Exception e)
            {
                InstallerDiagnostics.Log("App installer Studio copies: cleanup skipped: " + e.Message);
            }
        }

        /// <summary>
        /// The bundle's own folder, so the copy this installer runs from is kept.
        /// </summary>
        /// <returns>The folder without trailing separators, or null when the source process path isn't available.</returns>
        private static string RunningFolder()
        {
            var sourceProcessPath = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleSourceProcessPath");
            var sourceFolder = string.IsNullOrWhiteSpace(sourceProcessPath) ? null : Path.GetDirectoryName(sourceProcessPath);
            // Normalized the same way as the folder paths it is compared with, so equal folders
            // compare equal as text.
            return string.IsNullOrWhiteSpace(sourceFolder) ? null : StudioInstallPaths.TrimTrailingSeparators(Path.GetFullPath(sourceFolder));
        }

        /// <summary>
        /// Deletes one Studio copy folder when it matches, isn't this update's own source, holds nothing but a single installer
        /// executable, and is older than an hour.
        /// </summary>
        private static void TryRemove(DirectoryInfo folder, string runningFrom)
        {
            try
            {
                if (!CopyFolderName.IsMatch(folder.Name) || (folder.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return;
                }

                if (string.Equals(StudioInstallPaths.TrimTrailingSeparators(folder.FullName), runningFrom, StringComparison.OrdinalIgnoreCase))
                {
                    InstallerDiagnostics.Log("App installer Studio copies: keeping " + folder.FullName + "; this installer runs from it.");
                    return;
                }

                var entries = folder.GetFileSystemInfos();
                var installer = entries.Length == 1 ? entries[0] as FileInfo : null;
                // An empty folder is also removable. A folder holding, say, an .exe and a log is
                // kept.
                if (entries.Length != 0 && (installer == null || !string.Equals(installer.Extension, ".exe", StringComparison.OrdinalIgnoreCase) || (installer.Attributes & FileAttributes.ReparsePoint) != 0))
                {
                    InstallerDiagnostics.Log("App installer Studio copies: keeping " + folder.FullName + "; unexpected content: " + string.Join(", ", entries.Select(entry => entry.Name)) + ".");
                    return;
                }

                // Uses the newest of the three times; an empty folder counts only its own, e.g. a
                // copy cached 40 minutes ago is kept.
                var modified = new[] { folder.CreationTimeUtc, folder.LastWriteTimeUtc, installer?.CreationTimeUtc ?? DateTime.MinValue }.Max();
                if (DateTime.UtcNow - modified < RecentCopyAge)
                {
                    InstallerDiagnostics.Log("App installer Studio copies: keeping " + folder.FullName + "; cached less than an hour ago.");
                    return;
                }

                long size = installer?.Length ?? 0;
                if (installer != null)
                {
                    // Clears read-only, which would otherwise make the delete fail.
                    installer.Attributes = FileAttributes.Normal;
                    installer.Delete();
                }
                // Non-recursive, so anything added since the listing makes the delete fail instead
                // of being removed.
                folder.Delete(false);
                // Integer division by 1024 × 1024: 157,286,400 bytes logs as 150 MB, and anything
                // under 1 MB logs as 0.
                InstallerDiagnostics.Log($"App installer Studio copies: removed {folder.FullName} ({(size / 1048576)} MB).");
            }
            catch (Exception e)
            {
                // Caught per folder so one failure does not stop the remaining folders.
                InstallerDiagnostics.Log("App installer Studio copies: could not remove " + folder.FullName + ": " + e.Message);
            }
        }
    }
}
