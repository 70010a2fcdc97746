using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Finds files under given directories that are currently held open by another process, without modifying anything.
    /// </summary>
    /// <remarks>
    /// The scan is bounded in time and in the number of files it reports, and returns whatever was found so far.
    /// </remarks>
    internal static class LockedFileProber
    {
        /// <summary>
        /// The most locked files the scan reports before it stops.
        /// </summary>
        private const int MaxLockedFiles = 32;

        /// <summary>
        /// The standard Win32 ERROR_SHARING_VIOLATION value.
        /// </summary>
        private const int ErrorSharingViolation = 32;

        /// <summary>
        /// The DELETE access right.
        /// </summary>
        private const uint DeleteAccess = 0x00010000;

        /// <summary>
        /// Opens a link itself rather than following it to its target.
        /// </summary>
        private const uint OpenReparsePoint = 0x00200000;

        /// <summary>
        /// The upper bound, in wall-clock time, on the synchronous scan; beyond it the scan reports what it found so far.
        /// </summary>
        private static readonly TimeSpan ProbeBudget = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Returns the files under the given directories that are currently held open by something else. Best effort
        /// throughout: directories that can't be read are logged and skipped.
        /// </summary>
        /// <param name="directories">The directories to scan recursively; nested reparse points are not followed.</param>
        /// <returns>Full paths of the locked files found before the scan finished or hit its budget.</returns>
        internal static IReadOnlyCollection<string> FindLockedFiles(IEnumerable<string> directories)
        {
            var lockedFiles = new List<string>();
            if (directories == null)
            {
                return lockedFiles;
            }

            var stopwatch = Stopwatch.StartNew();
            // Breadth-first, so a hit budget has covered the shallower levels of every root first.
            var pending = new Queue<string>();
            // Keys carry the long-path prefix, as do paths enumerated beneath them, so a root
            // given twice is scanned once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var directory in directories)
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    continue;
                }

                try
                {
                    // Long path prefix, so deeply nested files stay reachable.
                    var longDirectory = StudioInstallPaths.ToLongPath(directory);
                    if (Directory.Exists(longDirectory) && visited.Add(longDirectory))
                    {
                        pending.Enqueue(longDirectory);
                    }
                }
                catch (Exception e)
                {
                    InstallerDiagnostics.Log($"Locked-file probe skipped directory '{directory}'. {e.Message}");
                }
            }

            while (pending.Count > 0)
            {
                // The budget is checked before each directory, file and subdirectory, so a scan
                // stops within about one probe of its limit.
                if (IsBudgetExhausted(stopwatch, lockedFiles.Count))
                {
                    break;
                }

                var currentDirectory = pending.Dequeue();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(currentDirectory))
                    {
                        if (IsBudgetExhausted(stopwatch, lockedFiles.Count))
                        {
                            break;
                        }

                        if (IsFileLocked(file))
                        {
                            // Reported without the prefix, in the form users see.
                            lockedFiles.Add(StripLongPathPrefix(file));
                        }
                    }

                    if (IsBudgetExhausted(stopwatch, lockedFiles.Count))
                    {
                        break;
                    }

                    foreach (var subDirectory in Directory.EnumerateDirectories(currentDirectory))
                    {
                        if (IsBudgetExhausted(stopwatch, lockedFiles.Count))
                        {
                            break;
                        }

                        // Never follow reparse points while sweeping: custom folders may mount arbitrary paths.
                        if ((File.GetAttributes(subDirectory) & FileAttributes.ReparsePoint) == 0 && visited.Add(subDirectory))
                        {
                            pending.Enqueue(subDirectory);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure mid-directory loses that directory's remaining entries, but the
                    // rest of the queue continues.
                    InstallerDiagnostics.Log($"Locked-file probe could not enumerate '{StripLongPathPrefix(currentDirectory)}'. {e.Message}");
                }
            }

            if (lockedFiles.Count > 0)
            {
                InstallerDiagnostics.Log($"Locked-file probe found {lockedFiles.Count} locked file(s) in {stopwatch.ElapsedMilliseconds} ms: [{InstallerDiagnostics.FormatApplicationList(lockedFiles)}]");
            }

            return lockedFiles;
        }

        private static bool IsBudgetExhausted(Stopwatch stopwatch, int lockedFileCount)
        {
            // Either limit ends the scan: 32 locked files or three seconds.
            return lockedFileCount >= MaxLockedFiles || stopwatch.Elapsed >= ProbeBudget;
        }

        /// <summary>
        /// Opens the file for delete access while sharing everything; a sharing violation means another process holds it
        /// open without allowing its deletion.
        /// </summary>
        /// <returns>True when the open failed with a sharing violation.</returns>
        private static bool IsFileLocked(string filePath)
        {
            // Asking for delete access while sharing everything fails only against a handle opened
            // without delete sharing. The handle is closed at once and nothing is modified.
            using (var handle = CreateFile(filePath, DeleteAccess, FileShare.Read | FileShare.Write | FileShare.Delete, IntPtr.Zero, FileMode.Open, OpenReparsePoint, IntPtr.Zero))
            {
                // Any other error, such as access denied or a vanished file, counts as not locked.
                // Valid because SetLastError is set on the import.
                return handle.IsInvalid && Marshal.GetLastWin32Error() == ErrorSharingViolation;
            }
        }

        /// <summary>
        /// Removes the extended-length path prefix; the files are opened with the prefix but reported as user paths.
        /// </summary>
        private static string StripLongPathPrefix(string path)
        {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            {
                // The 8-character prefix becomes a UNC start: \\?\UNC\server\share becomes
                // \\server\share.
                return @"\\" + path.Substring(8);
            }

            if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                // \\?\C:\x becomes C:\x.
                return path.Substring(4);
            }

            return path;
        }

        /// <summary>
        /// Unicode binds the wide CreateFile, which accepts the \\?\ long-path prefix.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes, FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    }
}
