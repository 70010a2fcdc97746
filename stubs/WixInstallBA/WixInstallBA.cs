// Plain stand-in for the host bootstrapper application (WixInstallBA): its static entry points,
// the plug-in interface it loads, and the small types the two parts use. The maker's program is
// not rebuilt; whoever plays the host sets these up.
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;
using WixInstallBA.Models;
using WixInstallBA.Views;
using WixToolset.BootstrapperApplicationApi;

namespace WixInstallBA
{
    public static partial class WixInstallBA
    {
        public static SetupModel SetupModel { get; set; }

        public static SetupViewModel SetupViewModel { get; set; }

        // Kept as object, so that this class loads where WPF cannot (see README.md).
        private static object s_setupView;
        private static object s_dispatcher;

        /// <summary>The host window; null while the run has no UI.</summary>
        public static SetupView SetupView { get => (SetupView)s_setupView; set => s_setupView = value; }

        public static Dispatcher WixInstallBADispatcher { get => (Dispatcher)s_dispatcher; set => s_dispatcher = value; }

        public static bool RunningSilent { get; set; }
    }

    /// <summary>A plug-in of the host: created by the host and registered on its default application.</summary>
    public interface IBeBootstrapperApplication
    {
        void Register(IDefaultBootstrapperApplication baApplication);
    }

    /// <summary>The named mutex that lets one installer session of a bundle run at a time.</summary>
    public sealed class SessionMutex
    {
        private static readonly Dictionary<string, SessionMutex> s_sessions = new Dictionary<string, SessionMutex>();
        private readonly Mutex _mutex;

        private SessionMutex(string name)
        {
            _mutex = new Mutex(false, name);
            try
            {
                IsMutexOwned = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                IsMutexOwned = true;
            }
        }

        /// <summary>False while another session holds the mutex.</summary>
        public bool IsMutexOwned { get; }

        /// <summary>The session of the running bundle, named after it, taken when first asked for and kept.</summary>
        public static SessionMutex GetSessionMutex()
        {
            var name = @"Local\WixInstallBA_" + (WixInstallBA.SetupModel?.SafeStringVariable("WixBundleName") ?? string.Empty).Replace('\\', '_');
            lock (s_sessions)
            {
                if (!s_sessions.TryGetValue(name, out var session))
                {
                    session = new SessionMutex(name);
                    s_sessions.Add(name, session);
                }
                return session;
            }
        }
    }

    /// <summary>A bundle property saved with a layout.</summary>
    public class Property
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }

    public class LayoutSettings
    {
        public List<Property> Properties { get; set; }

        /// <summary>True when this run starts from a layout made earlier.</summary>
        public bool CurrentImageIsLayout { get; set; }
    }

    public enum InstallState
    {
        Initializing,
        Detecting,
        Present,
        NotPresent,
        InstalledMaintenance,
        Applying,
        Applied,
        Success,
        Failed,
        Cancel,
        Cancelled,
        Rollback,
        RolledBack
    }
}

namespace WixInstallBA.CLI
{
    public static class CliConfigFile
    {
        /// <summary>True when the run imports its settings from a configuration file.</summary>
        public static bool IsImport { get; set; }
    }
}

namespace WixInstallBA.Properties
{
    public static class Resources
    {
        public static string Error_AnotherSessionIsRunning => "Another installation of this product is already running. Wait for it to finish, then try again.";
        public static string Error_HigherVersionFound => "A newer version of this product is already installed.";
        public static string Status_CancelledInstallation => "The installation was cancelled.";
    }
}
