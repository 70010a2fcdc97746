using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using WixInstallBA.Models;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StudioBAExtension.calnenix.Tests
{
    /// <summary>
    /// One bundle run as the host joins the extension: Burn's engine and default application
    /// stand-ins, the host's models, and a registered StudioBAExtension, over a temporary folder
    /// that stands for the user's profile.
    /// </summary>
    internal sealed class BundleRun : IDisposable
    {
        /// <summary>
        /// Given to the bundle as StagedPackageId; tests raise package events under this id.
        /// </summary>
        internal const string StagedPackage = "StudioMsi";
        /// <summary>
        /// Names the package cache folder that CachePayload fills.
        /// </summary>
        internal const string StagedProductCode = "{6F1A3C52-0B7D-4E44-9A0E-2D5C7B9E1A01}";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Every key written through Register or SetUserValue, kept so that Dispose can delete
        /// them.
        /// </summary>
        private readonly List<string> _registryKeys = new List<string>();

        internal BundleRun(LaunchAction action = LaunchAction.Install, Display display = Display.Full, RelationType relation = RelationType.None, params string[] variables)
        {
            // Runs long-path-prefix.sh from the working folder with /bin/sh and waits for it
            // before anything else is set up.
            Run("/bin/sh", "long-path-prefix.sh");
            // A new GUID per run keeps each run's files apart from those of earlier tests.
            Root = Path.Combine(Path.GetTempPath(), "studio-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            // On Unix, .NET and Mono resolve LocalApplicationData from XDG_DATA_HOME, so code
            // under test that looks up the local application data folder lands in this run's
            // LocalAppData.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
            Engine = new BurnEngine();
            Burn = new DefaultBootstrapperApplication(Engine);
            // Defaults are set first and the caller's variables after, so a caller naming the same
            // variable sets it last, as DetectTests does with WixBundleName. InstallDirectory is
            // the live folder.
            foreach (var variable in new[] { "WixBundleName=Test Studio", "WixBundleManufacturer=Test Maker", "WixBundleVersion=2.0.0", "InstallDirectory=" + LiveDir, "StagedPackageId=" + StagedPackage, "EXENAME=Studio" })
                Set(variable);
            foreach (var variable in variables)
                Set(variable);
            // The host keeps its model, view model and silent flag in statics; each run replaces
            // them, so state from an earlier test does not carry over.
            WixInstallBA.WixInstallBA.SetupModel = new SetupModel(Burn, new BootstrapperCommand(action, display, relation));
            WixInstallBA.WixInstallBA.SetupViewModel = new WixInstallBA.SetupViewModel();
            WixInstallBA.WixInstallBA.RunningSilent = false;
            // Registered after the statics are in place; from here on, events raised on Burn reach
            // the extension's handlers.
            new StudioBAExtension().Register(Burn);
        }

        internal string Root { get; }
        internal BurnEngine Engine { get; }
        internal DefaultBootstrapperApplication Burn { get; }
        internal SetupModel Model => WixInstallBA.WixInstallBA.SetupModel;
        internal WixInstallBA.SetupViewModel ViewModel => WixInstallBA.WixInstallBA.SetupViewModel;
        internal string LiveDir => Path.Combine(Root, "Programs", "Studio");
        internal string LocalAppData => Path.Combine(Root, "LocalAppData");
        internal string Log => string.Join("\n", Engine.LogLines);

        internal void Set(string variable)
        {
            // Splits at the first '=', so the value may itself contain '='. A string with no '='
            // gives -1, and Substring throws ArgumentOutOfRangeException.
            var split = variable.IndexOf('=');
            Engine.SetVariableString(variable.Substring(0, split), variable.Substring(split + 1), false);
        }

        /// <summary>Caches the Studio payload where Burn puts the staged package: name=content entries.</summary>
        internal void CachePayload(params string[] entries)
        {
            // The folder name is the staged product code followed directly by "v2.0.0", in the
            // same Package Cache that the copy cleanup tests use.
            var folder = Path.Combine(LocalAppData, "Package Cache", StagedProductCode + "v2.0.0");
            Directory.CreateDirectory(folder);
            // Create mode makes a new archive file and fails if one already exists, so a run can
            // cache the payload only once.
            using (var archive = ZipFile.Open(Path.Combine(folder, StudioExtractor.PayloadArchiveName), ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    // Each entry is name=content, split at the first '='; the name becomes the
                    // path inside the archive.
                    var split = entry.IndexOf('=');
                    using (var writer = new StreamWriter(archive.CreateEntry(entry.Substring(0, split)).Open()))
                        writer.Write(entry.Substring(split + 1));
                }
            }
        }

        /// <summary>Places an installed Studio: the given files and the stand-in executable.</summary>
        internal void InstallStudio(string directory, params string[] files)
        {
            Directory.CreateDirectory(directory);
            // Each listed file holds "old " followed by its name, e.g. "old app.dll".
            foreach (var file in files)
                File.WriteAllText(Path.Combine(directory, file), "old " + file);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "studio", "Studio.exe"), Path.Combine(directory, "Studio.exe"), true);
            Run("chmod", "+x \"" + Path.Combine(directory, "Studio.exe") + "\"");
        }

        internal string StudioCalls(string directory)
        {
            var calls = Path.Combine(directory, "calls.txt");
            // A missing calls.txt reads as empty, which the relaunch test's polling loop treats as
            // not launched yet.
            return File.Exists(calls) ? File.ReadAllText(calls) : string.Empty;
        }

        /// <summary>Registers a product or bundle in the user's uninstall registrations.</summary>
        internal void Register(string code, string displayName, string installLocation = null)
        {
            // The key is tracked before it is written, so Dispose removes it even if setting the
            // values fails; InstallLocation is written only when given.
            _registryKeys.Add(UninstallKey + code);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + code))
            {
                key.SetValue("DisplayName", displayName);
                if (installLocation != null)
                    key.SetValue("InstallLocation", installLocation);
            }
        }

        internal void SetUserValue(string keyName, string name, object value)
        {
            _registryKeys.Add(keyName);
            using (var key = Registry.CurrentUser.CreateSubKey(keyName))
                key.SetValue(name, value);
        }

        /// <summary>
        /// Runs a handler whose last step shows UI text: under Mono that step throws once it
        /// reaches WPF, which cannot load here (see the README's "What does not run here"). Other failures pass.
        /// </summary>
        internal static void UntilWpf(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e) when (IsWpfUnavailable(e))
            {
            }
        }

        /// <summary>
        /// Needs both a load-type exception and a message naming Presentation or System.Windows.
        /// Any other exception, or one of these types about another assembly, passes out of
        /// UntilWpf.
        /// </summary>
        internal static bool IsWpfUnavailable(Exception e) =>
            (e is FileNotFoundException || e is TypeLoadException || e is MissingMemberException || e is BadImageFormatException)
            && (e.Message.Contains("Presentation") || e.Message.Contains("System.Windows"));

        public void Dispose()
        {
            // With false, DeleteSubKeyTree does not throw for a key that is already gone, so a key
            // listed twice is harmless.
            foreach (var key in _registryKeys)
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            // Deletes the temporary root recursively, including LocalAppData, the live folder and
            // any cache folders inside it.
            Directory.Delete(Root, true);
        }

        internal static void Run(string program, string arguments)
        {
            // With shell execution off, the program is started directly with the argument string;
            // the call returns once the program exits and does not read its exit code.
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }
    }
}
