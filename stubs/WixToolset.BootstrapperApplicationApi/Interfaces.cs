// Stand-in for WiX's bootstrapper application API: the interfaces this repository calls.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public interface IEngine
    {
        bool ContainsVariable(string name);
        string GetVariableString(string name);
        void SetVariableString(string name, string value, bool formatted);
        void Log(LogLevel level, string message);
        /// <summary>Asks the parent engine of an embedded run; the answer is a <see cref="Result"/>.</summary>
        int SendEmbeddedError(int errorCode, string message, int uiHint);
    }

    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }
        Display Display { get; }
        RelationType Relation { get; }
    }

    public interface IPackageInfo
    {
        string Id { get; }
        PackageType Type { get; }
        string ProductCode { get; }
        string Version { get; }
    }

    public interface IDefaultBootstrapperApplication
    {
        IEngine Engine { get; }
        event EventHandler<DetectBeginEventArgs> DetectBegin;
        event EventHandler<DetectRelatedBundleEventArgs> DetectRelatedBundle;
        event EventHandler<DetectRelatedBundlePackageEventArgs> DetectRelatedBundlePackage;
        event EventHandler<DetectPackageCompleteEventArgs> DetectPackageComplete;
        event EventHandler<DetectCompleteEventArgs> DetectComplete;
        event EventHandler<PlanRelatedBundleTypeEventArgs> PlanRelatedBundleType;
        event EventHandler<PlanPackageBeginEventArgs> PlanPackageBegin;
        event EventHandler<PlanMsiPackageEventArgs> PlanMsiPackage;
        event EventHandler<ApplyBeginEventArgs> ApplyBegin;
        event EventHandler<ApplyCompleteEventArgs> ApplyComplete;
        event EventHandler<CacheCompleteEventArgs> CacheComplete;
        event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
        event EventHandler<ExecutePackageCompleteEventArgs> ExecutePackageComplete;
        event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        event EventHandler<ExecuteProcessCancelEventArgs> ExecuteProcessCancel;
        event EventHandler<ExecuteMsiMessageEventArgs> ExecuteMsiMessage;
        event EventHandler<ProgressEventArgs> Progress;
        event EventHandler<ErrorEventArgs> Error;
        event EventHandler<ShutdownEventArgs> Shutdown;
    }
}
