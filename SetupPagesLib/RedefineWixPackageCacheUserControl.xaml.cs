/*
 * Lets the user move the WiX package cache by running an elevated helper program with the chosen
 * path. The current cache is read from the PackageCache value of the Burn policy key. It is copied
 * into the engine variable WixPackageCacheDirectory when the control is built and whenever its
 * visibility changes. On save, the chosen and current paths are normalized and compared: a
 * matching path goes straight to the next page, while a new one runs the helper from the extracted
 * temp folder after a warning prompt. The helper's exit code, read through the Error enum, decides
 * whether the variable is updated and whether the page moves on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;
using static WixInstallBA.WixInstallBA;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for RedefineWixPackageCacheUserControl.xaml
    /// </summary>
    public partial class RedefineWixPackageCacheUserControl
    {
        private PackageCacheSettingsViewModel _packageCacheSettingsViewModel;

        public RedefineWixPackageCacheUserControl()
        {
            InitializeComponent();

            // An empty or missing policy value leaves the engine variable untouched.
            var packageCacheLocation = this.GetPackageCacheLocation();
            if (!string.IsNullOrEmpty(packageCacheLocation))
            {
                SetupModel.SetStringVariable("WixPackageCacheDirectory", packageCacheLocation);
            }

            _packageCacheSettingsViewModel = new PackageCacheSettingsViewModel();
            PackageCacheDirectoryStackPanel.DataContext = _packageCacheSettingsViewModel;
            HelpButton.DataContext = _packageCacheSettingsViewModel;
        }

        /// <summary>
        /// Each visibility change rereads the registry, so a cache defined in the meantime reaches
        /// the view model together with the already-defined message formatted with its path.
        /// </summary>
        private void RedefineWixPackageCachePage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var packageCacheLocation = this.GetPackageCacheLocation();
            if (!string.IsNullOrEmpty(packageCacheLocation))
            {
                _packageCacheSettingsViewModel.PackageCacheDirectory = packageCacheLocation;
                SetupModel.SetStringVariable("WixPackageCacheDirectory", packageCacheLocation);

                _packageCacheSettingsViewModel.InvalidInstallDirProgramFilesDirectoryText = string.Format(Properties.Resources.PackageCacheSettingsViewModel_Error_CacheAlreadyDefined, packageCacheLocation);
            }
        }

        /// <summary>
        /// Reads HKLM through the 64-bit registry view for a 64-bit bundle and the 32-bit view
        /// otherwise; a missing root, key or value yields an empty string.
        /// </summary>
        private string GetPackageCacheLocation()
        {
            var regKey = SetupModel.IsWin64Bundle ? RegistryKeyX.LocalMachine64 : RegistryKeyX.LocalMachine32;
            if (regKey is null)
            {
                return string.Empty;
            }

            RegistryKeyX registryKey = regKey.OpenSubKey(@"Software\Policies\WiX\Burn", Regoptions.KeyRead);
            if (registryKey is null)
            {
                return string.Empty;
            }

            return registryKey.GetValue("PackageCache")?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Makes two spellings of one path compare equal: " C:/Cache/ " becomes C:\Cache, "/" trims
        /// to nothing and returns a single backslash, and null or blank input returns empty.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var normalized = path.Trim().Replace('/', '\\');
            normalized = normalized.TrimEnd('\\');

            return normalized.Length == 0 ? @"\" : normalized;
        }

        void ButtonClick_PageChange_Save(object sender, RoutedEventArgs e)
        {
            var targetPackageCache = NormalizePath(this.PackageCacheDirectoryPathSelection.Text);
            var currentPackageCache = NormalizePath(this.GetPackageCacheLocation());
            // The paths are compared case-insensitively after normalizing, so c:/cache/ matches
            // C:\CACHE and neither the prompt nor the helper runs.
            if (string.Equals(targetPackageCache, currentPackageCache, StringComparison.OrdinalIgnoreCase))
            {
                SetupModel.Engine.Log(LogLevel.Standard, "PackageCacheDirectory:: Selected package cache matches existing value; skipping redefine.");
                SetupView.ButtonClick_PageChange_Next(this, null);
                return;
            }

            // A double quote would break the quoted argument built below, so such a path is
            // refused before anything runs.
            if (targetPackageCache.IndexOf('"') >= 0)
            {
                this.PackageCacheDirectoryPathSelection.ErrorText = Properties.Resources.RedefineWixPackageCache_Error_InvalidPackageCache;
                return;
            }

            var helperPath = Path.Combine(SetupModel.SafeStringVariable("WixExtractedTempFolder"), "RedefineWixPackageCacheExe.exe");
            // Without the helper, the handler returns with no message and the page stays open.
            if (!File.Exists(helperPath)) return;

            // Show the warning dialog and check the user's response
            MessageBoxResult result = MessageBox.Show(Properties.Resources.RedefineWixPackageCache_MessageBox_Text,
                Properties.Resources.RedefineWixPackageCache_MessageBox_Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            ProcessStartInfo startInfo = new ProcessStartInfo(helperPath);
            startInfo.UseShellExecute = true;
            // The runas verb asks Windows for elevation and works only with UseShellExecute; a
            // declined prompt arrives as an exception in the catch below.
            startInfo.Verb = "runas";
            startInfo.CreateNoWindow = true;
            // An empty selection reaches this point only when a cache is currently defined, since
            // empty equals empty above, and it asks the helper to reset. Any other path is passed
            // in quotes.
            startInfo.Arguments = targetPackageCache.Length == 0 ? "--reset" : $"\"{targetPackageCache}\"";
            try
            {
                SetupModel.Engine.Log(LogLevel.Standard, "PackageCacheDirectory:: Running the application");
                using (Process process = Process.Start(startInfo))
                {
                    // The click handler blocks here until the helper exits, then reads its exit
                    // code.
                    process.WaitForExit();
                    // Exit codes are matched against Error. The engine variable is updated only
                    // for Success and for the two AlreadyAvailable codes. A failure code shows
                    // its error and keeps the page; every other code goes on to the next page.
                    switch ((Error)process.ExitCode)
                    {
                        case Error.Success:
                            SetupModel.SetStringVariable("WixPackageCacheDirectory", targetPackageCache);
                            break;

                        case Error.HklmFailed:
                        case Error.HkcuFailed:
                        case Error.CantCreateHkcu:
                            this.PackageCacheDirectoryPathSelection.ErrorText = Properties.Resources.RedefineWixPackageCache_Error_FailedToRegister;
                            SetupModel.Engine.Log(LogLevel.Error, Properties.Resources.RedefineWixPackageCache_Error_FailedToRegister);
                            return;

                        case Error.DeletedBothReg:
                            this.PackageCacheDirectoryPathSelection.ErrorText = Properties.Resources.RedefineWixPackageCache_Error_FailedToRegister;
                            SetupModel.Engine.Log(LogLevel.Error, "Failed to create registry so deleting the both registeries");
                            return;

                        // The already-available text is set, yet the switch breaks, so the page
                        // still moves on with that text left in place.
                        case Error.HklmAlreadyAvailable:
                            this.PackageCacheDirectoryPathSelection.ErrorText = Properties.Resources.RedefineWixPackageCache_Error_AlreadyAvailable;
                            SetupModel.SetStringVariable("WixPackageCacheDirectory", targetPackageCache);
                            SetupModel.Engine.Log(LogLevel.Error, "both registeries are already there so not creating new.");
                            break;

                        case Error.HkcuAlreadyAvailable:
                            this.PackageCacheDirectoryPathSelection.ErrorText = string.Empty;
                            SetupModel.SetStringVariable("WixPackageCacheDirectory", targetPackageCache);
                            SetupModel.Engine.Log(LogLevel.Error, "HKCU is already there so not creating it");
                            break;
                    }
                }
            }
            catch (Exception err)
            {
                // A declined elevation prompt (ERROR_CANCELLED, 1223) or a message that names
                // elevation shows elevation required; anything else an invalid package cache.
                if (err.Message.ToLower().Contains("elevation") || (err as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1223)
                    this.PackageCacheDirectoryPathSelection.ErrorText = Properties.Resources.RedefineWixPackageCache_Error_ElevationRequired;
                else
                    this.PackageCacheDirectoryPathSelection.ErrorText = Properties.Resources.RedefineWixPackageCache_Error_InvalidPackageCache;

                // After any exception, the engine variable keeps its value and the page stays open
                // for another choice.
                SetupModel.Engine.Log(LogLevel.Error, $"Exception: PackageCacheDirectory {err.Message}");
                return;
            }

            // Go to the next page
            SetupView.ButtonClick_PageChange_Next(this, null);
        }
        /// <summary>
        /// Exit codes of the helper, cast from Process.ExitCode; a code outside 0 to 6 matches no
        /// case in the switch.
        /// </summary>
        public enum Error
        {
            Success = 0,
            HklmFailed = 1,
            HkcuFailed = 2,
            HklmAlreadyAvailable = 3,
            HkcuAlreadyAvailable = 4,
            DeletedBothReg = 5,
            CantCreateHkcu = 6
        }
    }
}
