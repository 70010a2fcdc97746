// Stand-in for WiX's bootstrapper application API (WixToolset.BootstrapperApplicationApi), written
// from the callers in this repository: only the values they name, plus those a bundle run needs.
namespace WixToolset.BootstrapperApplicationApi
{
    public enum LaunchAction { Unknown, Help, Layout, Uninstall, Cache, Install, Modify, Repair, UpdateReplace, UpdateReplaceEmbedded }

    /// <summary>Ordered: a display greater than Passive shows the full UI (Full is 4).</summary>
    public enum Display { Unknown, Embedded, None, Passive, Full }

    public enum RelationType { None, Detect, Upgrade, Addon, Patch, Dependent, Update }

    public enum LogLevel { None, Standard, Verbose, Debug, Error }

    public enum RelatedBundlePlanType { None, Downgrade, Upgrade, Addon, Patch, Dependent }

    public enum RequestState { None, ForceAbsent, Absent, Cache, Present, Mend, Repair }

    public enum PackageState { Unknown, Obsolete, Absent, Present, Superseded }

    public enum ActionState { None, Uninstall, Install, Modify, Mend, Repair }

    public enum ErrorType { Elevate, WindowsInstaller, ExePackage, HttpServerAuthentication, HttpProxyAuthentication, Apply }

    /// <summary>Dialog answers, numbered as the Windows message box results.</summary>
    public enum Result { Error = -1, None = 0, Ok, Cancel, Abort, Retry, Ignore, Yes, No, Close }

    public enum PackageType { Unknown, Exe, Msi, Msp, Msu, Bundle }

    public enum BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION { Abandon, Wait }
}
