// Plain stand-in for the host's setup model: the bundle variables over Burn's engine, the command
// line and the plan the host keeps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WixToolset.BootstrapperApplicationApi;

namespace WixInstallBA.Models
{
    public class SetupModel
    {
        public SetupModel(IDefaultBootstrapperApplication bootstrapperApplication, IBootstrapperCommand command)
        {
            BootstrapperApplication = bootstrapperApplication;
            Command = command;
            PlannedAction = command?.Action ?? LaunchAction.Unknown;
            LayoutUIMode = Display.Passive;
        }

        public IDefaultBootstrapperApplication BootstrapperApplication { get; }

        public IEngine Engine => BootstrapperApplication.Engine;

        public IBootstrapperCommand Command { get; }

        public Display Display => Command?.Display ?? Display.Unknown;

        public LaunchAction PlannedAction { get; set; }

        /// <summary>The bundle's version, from the WixBundleVersion variable.</summary>
        public Version Version => Version.TryParse(SafeStringVariable("WixBundleVersion"), out var version) ? version : null;

        public LayoutSettings LayoutSettings { get; set; } = new LayoutSettings();

        /// <summary>The display a layout is made for.</summary>
        public Display LayoutUIMode { get; set; }

        public BundleManifest BootstrapperApplicationData { get; } = new BundleManifest();

        public bool IsInstallationCancelled { get; set; }

        public CultureInfo UICultureInfo { get; set; } = CultureInfo.CurrentUICulture;

        public string LogFilePath => SafeStringVariable("WixBundleLog");

        /// <summary>The run's result code; -2 marks a failed Windows requirement.</summary>
        public int Result { get; set; }

        public string KbRequirementUrl { get; set; } = string.Empty;

        public bool IsWin64Bundle { get; set; }

        /// <summary>The variable's value, or "" when the bundle has no such variable.</summary>
        public string SafeStringVariable(string name) =>
            Engine.ContainsVariable(name) ? Engine.GetVariableString(name) ?? string.Empty : string.Empty;

        public void SetStringVariable(string name, string value) => Engine.SetVariableString(name, value, false);

        public bool IsWixVariableExists(string name) => Engine.ContainsVariable(name);

        /// <summary>A bundle string in the UI's language; the stand-in has one language.</summary>
        public string GetLocalizableString(string name) => SafeStringVariable(name);
    }

    /// <summary>The package rows of the bundle manifest that the host reads.</summary>
    public class BundleManifest
    {
        private List<WixPackageProperties> _packages;

        public IEnumerable<WixPackageProperties> WixPackageProperties => _packages ?? (_packages = Load());

        private static List<WixPackageProperties> Load()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WixToolset.BootstrapperApplicationApi.BootstrapperApplicationData.DefaultFileName);
            var manifest = new WixToolset.BootstrapperApplicationApi.BootstrapperApplicationData(path).Manifest;
            return WixToolset.BootstrapperApplicationApi.BootstrapperApplicationData.Elements(manifest, "WixPackageProperties")
                .Select(element => new WixPackageProperties { Package = (string)element.Attribute("Package"), Vital = (string)element.Attribute("Vital") })
                .ToList();
        }
    }

    public class WixPackageProperties
    {
        public string Package { get; set; }
        public string Vital { get; set; }
    }
}
