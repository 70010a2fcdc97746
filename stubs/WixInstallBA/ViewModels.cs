// Plain stand-in for the host's view models and helpers that the pages and the extension use:
// the members they call, holding plain state with change notification for the page bindings.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using Microsoft.Win32;
using WixToolset.BootstrapperApplicationApi;

namespace WixInstallBA
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class SetupViewModel : ObservableObject
    {
        private InstallState _installState = InstallState.Initializing;
        private string _maintenanceModeAction = string.Empty;
        private WarningViewModel _warningViewModel;

        public InstallState InstallState { get => _installState; set => Set(ref _installState, value); }

        /// <summary>The host's plan, shown by the pages.</summary>
        public LaunchAction PlannedAction => WixInstallBA.SetupModel?.PlannedAction ?? LaunchAction.Unknown;

        public string MaintenanceModeAction { get => _maintenanceModeAction; set => Set(ref _maintenanceModeAction, value); }

        public WarningViewModel WarningViewModel { get => _warningViewModel; set => Set(ref _warningViewModel, value); }

        public ProgressViewModel ProgressViewModel { get; } = new ProgressViewModel();

        public List<FeatureViewModel> FlatenedFeatureList { get; } = new List<FeatureViewModel>();

        public bool ForceFailureAtDetect { get; set; }
        public bool IsBundleDowngrade { get; set; }
        public bool IsRestartRequired { get; set; }
        public bool IsCancelEnabled { get; set; } = true;
        public bool IsCloseButtonEnabled { get; set; }
        public bool InstallFailedForAFeature { get; set; }
        public bool IsDefaultInstallationSequence { get; set; } = true;
        public bool IsRebootPendingDeferred { get; set; }
        public int ErrorCode { get; private set; }
        public string DisplayMessage { get; set; }
        public string ZipPathAllLogFiles { get; set; }
        public string ApplicationToLaunchAfterInstallation { get; set; }

        public void SetInstallFailed(int errorCode, string message) => SetInstallFailedWithMessage(errorCode, message);

        /// <summary>Marks the run failed with the error code and the message the error page shows.</summary>
        public void SetInstallFailedWithMessage(int errorCode, string message)
        {
            ErrorCode = errorCode;
            DisplayMessage = message;
            InstallState = InstallState.Failed;
        }
    }

    public class ProgressViewModel : ObservableObject
    {
        private string _progressAction;

        /// <summary>Set by the host as the apply moves on.</summary>
        public string ProgressAction { get => _progressAction; private set => Set(ref _progressAction, value); }

        public string InstallingPackageName { get; set; }
        public string InstalledPackageName { get; set; }
        public string InstallingPackageMessage { get; set; }
    }

    public class FeatureViewModel
    {
        public InstallState InstallState { get; set; }
        public string VisibilityOnInstallStatus { get; set; } = "Visible";
    }

    public class WarningViewModel : ObservableObject
    {
        private bool _resultIsPending = true;

        public bool ResultIsPending { get => _resultIsPending; set => Set(ref _resultIsPending, value); }
    }

    public static partial class WixInstallBA
    {
        public class InstallDirectoryViewModel : ObservableObject
        {
        }

        public class LanguageSelectionViewModel : ObservableObject
        {
        }

        public class LayoutSettingsViewModel : ObservableObject
        {
            /// <summary>Takes a display's name, e.g. "Passive", and makes it the layout's display.</summary>
            public ICommand LayoutUIMode { get; } = new RelayCommand(mode => SetupModel.LayoutUIMode = (Display)Enum.Parse(typeof(Display), (string)mode));
        }

        public class PackageCacheSettingsViewModel : ObservableObject
        {
            public string PackageCacheDirectory { get; set; }
            public string InvalidInstallDirProgramFilesDirectoryText { get; set; }
        }

        public class ProxyAuthenticationViewModel : ObservableObject
        {
            /// <summary>Signalled once the user gave working proxy credentials.</summary>
            public static AutoResetEvent Are { get; } = new AutoResetEvent(false);

            private bool _isProxyAuthenticationNeeded;

            public bool IsProxyAuthenticationNeeded { get => _isProxyAuthenticationNeeded; set => Set(ref _isProxyAuthenticationNeeded, value); }
        }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute) => _execute = execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter);
    }

    /// <summary>The help document named by the BeHelpDocument variable.</summary>
    public static class BaHelpDocument
    {
        private static string Path => WixInstallBA.SetupModel?.SafeStringVariable("BeHelpDocument") ?? string.Empty;

        public static bool IsHelpDocument() => Path.Length > 0 && File.Exists(Path);

        public static void Launch() => Process.Start(Path)?.Dispose();
    }

    /// <summary>Plain stand-in for the host's download service: no network is reached here.</summary>
    public class ResolveExternalPayload
    {
        public static ResolveExternalPayload Instance { get; } = new ResolveExternalPayload();

        public bool IsInternet { get; private set; }

        public void TryObnoliaConnection(NetworkCredential credential)
        {
            IsInternet = false;
        }
    }

    /// <summary>Plain stand-in: keeps the proxy credentials for this process only.</summary>
    public static class ProxyCredentialsStore
    {
        private static readonly Dictionary<string, NetworkCredential> s_credentials = new Dictionary<string, NetworkCredential>();

        public static void SaveCredentials(NetworkCredential credential, string providerKey) => s_credentials[providerKey ?? string.Empty] = credential;
    }

    public enum Regoptions
    {
        KeyRead
    }

    /// <summary>A registry key opened in one registry view.</summary>
    public class RegistryKeyX
    {
        private readonly RegistryKey _key;

        private RegistryKeyX(RegistryKey key) => _key = key;

        public static RegistryKeyX LocalMachine64 => Open(RegistryView.Registry64);

        public static RegistryKeyX LocalMachine32 => Open(RegistryView.Registry32);

        public RegistryKeyX OpenSubKey(string name, Regoptions options)
        {
            var key = _key.OpenSubKey(name, false);
            return key == null ? null : new RegistryKeyX(key);
        }

        public object GetValue(string name) => _key.GetValue(name);

        private static RegistryKeyX Open(RegistryView view)
        {
            try
            {
                return new RegistryKeyX(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
