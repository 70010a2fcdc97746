// Stand-in for WiX's bootstrapper application API: reads the bundle manifest
// BootstrapperApplicationData.xml from the running program's folder, as WiX does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace WixToolset.BootstrapperApplicationApi
{
    public class BootstrapperApplicationData
    {
        public const string DefaultFileName = "BootstrapperApplicationData.xml";

        public BootstrapperApplicationData()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultFileName))
        {
        }

        public BootstrapperApplicationData(string path)
        {
            Manifest = XDocument.Load(path);
            Bundle = new BundleInfo(Manifest);
        }

        public XDocument Manifest { get; }

        public BundleInfo Bundle { get; }

        /// <summary>The manifest's elements of one name, whatever their namespace.</summary>
        public static IEnumerable<XElement> Elements(XDocument manifest, string name) =>
            manifest.Root.Elements().Where(element => element.Name.LocalName == name);
    }

    public class BundleInfo
    {
        internal BundleInfo(XDocument manifest)
        {
            var bundle = BootstrapperApplicationData.Elements(manifest, "WixBundleProperties").FirstOrDefault();
            PerMachine = string.Equals((string)bundle?.Attribute("PerMachine"), "yes", StringComparison.OrdinalIgnoreCase);
            Packages = BootstrapperApplicationData.Elements(manifest, "WixPackageProperties")
                .Select(element => (IPackageInfo)new PackageInfo(element))
                .ToDictionary(package => package.Id, StringComparer.OrdinalIgnoreCase);
        }

        public bool PerMachine { get; }

        public IDictionary<string, IPackageInfo> Packages { get; }
    }

    internal class PackageInfo : IPackageInfo
    {
        /// <summary>
        /// Only these four attributes are read, while WiX's package info also reads others, such as
        /// the display name and whether the package is vital.
        /// </summary>
        internal PackageInfo(XElement element)
        {
            Id = (string)element.Attribute("Package");
            Type = Enum.TryParse((string)element.Attribute("PackageType"), true, out PackageType type) ? type : PackageType.Unknown;
            ProductCode = (string)element.Attribute("ProductCode");
            Version = (string)element.Attribute("Version");
        }

        public string Id { get; }
        public PackageType Type { get; }
        public string ProductCode { get; }
        public string Version { get; }
    }
}
