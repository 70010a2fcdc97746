/*
 * Derives the live, staged (.new) and old (.old) install folders from the InstallDirectory bundle
 * variable and wraps the file operations on them. Each helper turns its path into a long-path form
 * before it touches the disk.
 */
using System;
using System.IO;
using WixInstallBA;

namespace StudioBAExtension.calnenix
{
    /// <summary>The live and staged/old directory convention shared by the installer and other components.</summary>
    internal static class StudioInstallPaths
    {
        private const string StagedDirectorySuffix = ".new";
        private const string OldDirectorySuffix = ".old";

        /// <summary>The bundle variable naming the update signal directory.</summary>
        internal const string SignalDirVariable = "StudioUpdateSignalDir";

        /// <summary>
        /// For InstallDirectory C:\Studio\, trimming gives C:\Studio, so the staged folder is the
        /// sibling C:\Studio.new and not the child C:\Studio\.new. An empty variable throws.
        /// </summary>
        internal static string LiveDir => NormalizeInstallDirectory(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("InstallDirectory"));
        internal static string StagedDir => LiveDir + StagedDirectorySuffix;
        internal static string OldDir => LiveDir + OldDirectorySuffix;

        /// <summary>The staged sibling of the supplied install directory.</summary>
        internal static string StagedSiblingOf(string installDir) => installDir + StagedDirectorySuffix;

        /// <summary>The old sibling of the supplied install directory.</summary>
        internal static string OldSiblingOf(string installDir) => installDir + OldDirectorySuffix;

        internal static bool LiveExists() => DirectoryExists(LiveDir);

        internal static string NormalizeInstallDirectory(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
                throw new InvalidOperationException("InstallDirectory bundle variable was empty.");

            return TrimTrailingSeparators(installDirectory);
        }

        internal static bool DirectoryExists(string directory) => Directory.Exists(ToLongPath(directory));

        internal static void DeleteDirectoryIfExists(string directory)
        {
            if (DirectoryExists(directory))
                Directory.Delete(ToLongPath(directory), true);
        }

        internal static bool FileExists(string path) => File.Exists(ToLongPath(path));

        internal static void WriteEmptyFile(string path) => File.WriteAllText(ToLongPath(path), string.Empty);

        /// <summary>Deletes up to <paramref name="levels"/> empty parent directories of the path, innermost first.</summary>
        internal static void DeleteEmptyParentDirectories(string path, int levels)
        {
            string directory = Path.GetDirectoryName(path);
            // Starts at the folder that holds the path and walks up one level per pass. For
            // C:\a\b\c\f.txt with levels 2, it checks C:\a\b\c and then C:\a\b. The loop ends
            // early at the root, where GetDirectoryName returns null. A folder that still has
            // entries is kept.
            for (int i = 0; i < levels && !string.IsNullOrWhiteSpace(directory); directory = Path.GetDirectoryName(directory), i++)
            {
                if (DirectoryExists(directory) && Directory.GetFileSystemEntries(ToLongPath(directory)).Length == 0)
                    Directory.Delete(ToLongPath(directory));
            }
        }

        internal static string TrimTrailingSeparators(string path) =>
            path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>
        /// Resolves the full path, then adds a prefix. C:\a becomes \\?\C:\a, a UNC path
        /// \\srv\share\x becomes \\?\UNC\srv\share\x, and a path that already starts with \\?\ is
        /// returned unchanged.
        /// </summary>
        internal static string ToLongPath(string path)
        {
            string normalized = Path.GetFullPath(path);
            if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
                return normalized;
            if (normalized.StartsWith(@"\\", StringComparison.Ordinal))
                return @"\\?\UNC\" + normalized.Substring(2);
            return @"\\?\" + normalized;
        }
    }
}
