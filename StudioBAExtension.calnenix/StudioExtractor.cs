/*
 * Unpacks the Studio payload archive that Burn cached for the staged MSI into a destination
 * folder. Extract first locates the archive from bundle manifest metadata, then deletes and
 * recreates the destination and unpacks every entry into it. Any failure during the reset or
 * unpack removes the partial destination and rethrows to the caller. Every path is turned into a
 * long-path form before the file system sees it.
 */
using System;
using System.IO;
using System.IO.Compression;
using StudioBAExtension.calnenix.Properties;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Extracts the zipped Studio files that Burn caches with the staged Studio MSI package.
    /// </summary>
    internal static class StudioExtractor
    {
        /// <summary>Name of the Studio payload archive.</summary>
        internal const string PayloadArchiveName = "studio-files.zip";

        /// <summary>Extracts the Studio payload into <paramref name="destinationDir"/>, replacing any existing folder.</summary>
        internal static void Extract(string destinationDir)
        {
            // Rejected before any lookup or disk change, so a bad argument leaves the file system
            // untouched.
            if (string.IsNullOrWhiteSpace(destinationDir))
                throw new ArgumentException("Destination directory was empty.", nameof(destinationDir));

            // Resolved outside the try block, so a missing cache folder or archive throws without
            // deleting an existing destination.
            string payloadArchive = ResolvePayloadArchive();
            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard,
                "StudioBAExtension extracting Studio payload. Archive=" + payloadArchive + ", Destination=" + destinationDir);

            try
            {
                // Wiping the destination first means files that are no longer in the archive do
                // not survive from an earlier extraction.
                ResetDirectory(destinationDir);
                UnpackArchive(payloadArchive, destinationDir);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error,
                    "StudioBAExtension extraction failed (" + ex.Message + "); removing partial destination " + destinationDir + ".");
                // Cleanup has its own try, so a failed delete is only logged and the original
                // exception is still the one that reaches the caller.
                try
                {
                    StudioInstallPaths.DeleteDirectoryIfExists(destinationDir);
                }
                catch (Exception cleanupEx)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error,
                        "StudioBAExtension failed to remove partial destination " + destinationDir + ": " + cleanupEx.Message);
                }

                // A bare throw keeps the original exception and its stack trace.
                throw;
            }

            WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension extracted Studio payload to " + destinationDir);
        }

        /// <summary>Finds the Studio payload archive in the package cache directory of the staged MSI.</summary>
        private static string ResolvePayloadArchive()
        {
            string payloadDir = ResolveLocalMsiPackageCacheDirectory();
            if (!StudioInstallPaths.DirectoryExists(payloadDir))
                throw new DirectoryNotFoundException("Studio package cache directory was not created by Burn: " + payloadDir);

            string candidate = Path.Combine(payloadDir, PayloadArchiveName);
            if (!StudioInstallPaths.FileExists(candidate))
                throw new FileNotFoundException("Studio payload archive was not cached by Burn in " + payloadDir + ".");

            return candidate;
        }

        private static string ResolveLocalMsiPackageCacheDirectory()
        {
            string cacheId = ResolveLocalMsiDefaultCacheId();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData))
                throw new InvalidOperationException("Could not resolve the per-user Package Cache root.");

            return Path.Combine(localAppData, "Package Cache", cacheId);
        }

        /// <summary>Builds the Burn default Package Cache id {ProductCode}v{PackageVersion} for the staged Studio msi.</summary>
        private static string ResolveLocalMsiDefaultCacheId()
        {
            // The package id comes from a bundle variable; with no id there is no package to look
            // up, so extraction stops here.
            string packageId = StudioBAExtension.StagedPackageId;
            if (string.IsNullOrEmpty(packageId))
                throw new InvalidOperationException("The bundle does not declare the StagedPackageId variable, so there is no staged package to extract.");

            var bootstrapperData = new BootstrapperApplicationData();     // Reads the package metadata from the bundle manifest.
            // The id must match a package key in the manifest, and that package must be an MSI
            // with both a ProductCode and a Version.
            if (!bootstrapperData.Bundle.Packages.TryGetValue(packageId, out IPackageInfo package))
                throw new InvalidOperationException("Could not find local Studio MSI package metadata for " + packageId + ".");

            if (package.Type != PackageType.Msi)
                throw new InvalidOperationException("Local Studio package " + packageId + " was not an MSI package.");
            if (string.IsNullOrWhiteSpace(package.ProductCode))
                throw new InvalidOperationException("Local Studio MSI package " + packageId + " did not include ProductCode metadata.");
            if (string.IsNullOrWhiteSpace(package.Version))
                throw new InvalidOperationException("Local Studio MSI package " + packageId + " did not include Version metadata.");

            // A ProductCode {P} and a Version 1.2.3 give the folder name {P}v1.2.3.
            return package.ProductCode + "v" + package.Version;
        }

        private static void ResetDirectory(string directory)
        {
            StudioInstallPaths.DeleteDirectoryIfExists(directory);
            Directory.CreateDirectory(StudioInstallPaths.ToLongPath(directory));
        }

        private static void UnpackArchive(string archivePath, string destinationDirectory)
        {
            // Trailing separators are removed so that the prefix test below can add exactly one
            // separator.
            string destinationRoot = StudioInstallPaths.TrimTrailingSeparators(Path.GetFullPath(destinationDirectory));

            using (FileStream source = File.OpenRead(StudioInstallPaths.ToLongPath(archivePath)))
            using (ZipArchive archive = new ZipArchive(source, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string fullEntryPath = Path.GetFullPath(Path.Combine(destinationRoot, entryPath));

                    // With the root C:\Apps\Studio, the entry bin/a.dll resolves to
                    // C:\Apps\Studio\bin\a.dll and passes. Entries such as ../a.dll, or any path
                    // under C:\Apps\Studio.new, fail because they do not start with
                    // C:\Apps\Studio\. The test ignores case.
                    if (!fullEntryPath.StartsWith(destinationRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Archive entry escapes destination directory: " + entry.FullName);

                    // An entry that ends in a separator or has an empty file name is a folder
                    // entry, so only the folder is created.
                    if (entryPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) || string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(StudioInstallPaths.ToLongPath(fullEntryPath));
                        continue;
                    }

                    // Creates the parent folder first, because zip files may list a file without a
                    // separate folder entry for it.
                    Directory.CreateDirectory(StudioInstallPaths.ToLongPath(Path.GetDirectoryName(fullEntryPath)));
                    // FileMode.Create replaces any file that has the same name, so duplicate
                    // entries end with the content of the last one.
                    using (Stream entryStream = entry.Open())
                    using (FileStream output = new FileStream(StudioInstallPaths.ToLongPath(fullEntryPath), FileMode.Create, FileAccess.Write))
                        entryStream.CopyTo(output);
                }
            }
        }
    }
}
