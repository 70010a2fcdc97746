// Stand-in for WiX's bootstrapper application API: the event arguments of the events this
// repository subscribes to, with the properties it reads and sets.
using System;
using System.Collections.Generic;

namespace WixToolset.BootstrapperApplicationApi
{
    public class CancellableEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Cached and PackageCount, like the engine's inputs in the other classes here, have public
    /// setters so a test can fill them in an initializer; in WiX these are read-only and set
    /// through the constructor.
    /// </summary>
    public class DetectBeginEventArgs : CancellableEventArgs
    {
        public bool Cached { get; set; }
        public int PackageCount { get; set; }
    }

    public class DetectRelatedBundleEventArgs : CancellableEventArgs
    {
        public string ProductCode { get; set; }
        public RelationType RelationType { get; set; }
        public bool PerMachine { get; set; }
        public string Version { get; set; }
    }

    public class DetectRelatedBundlePackageEventArgs : DetectRelatedBundleEventArgs
    {
        public string PackageId { get; set; }
    }

    public class DetectPackageCompleteEventArgs : EventArgs
    {
        public string PackageId { get; set; }
        public int Status { get; set; }
        public PackageState State { get; set; }
    }

    public class DetectCompleteEventArgs : EventArgs
    {
        public int Status { get; set; }
        public bool EligibleForCleanup { get; set; }
    }

    public class PlanRelatedBundleTypeEventArgs : CancellableEventArgs
    {
        public string BundleCode { get; set; }
        public RelatedBundlePlanType RecommendedType { get; set; }
        public RelatedBundlePlanType Type { get; set; }
    }

    public class PlanPackageBeginEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public PackageState CurrentState { get; set; }
        public RequestState RecommendedState { get; set; }
        public RequestState State { get; set; }
    }

    public class PlanMsiPackageEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public ActionState Action { get; set; }
    }

    public class ApplyBeginEventArgs : CancellableEventArgs
    {
        public int PhaseCount { get; set; }
    }

    public class ApplyCompleteEventArgs : EventArgs
    {
        public int Status { get; set; }
        public bool Restart { get; set; }
    }

    public class CacheCompleteEventArgs : EventArgs
    {
        public int Status { get; set; }
    }

    public class ExecutePackageBeginEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public bool ShouldExecute { get; set; }
        public ActionState Action { get; set; }
        public int UiLevel { get; set; }
        public bool DisableExternalUiHandler { get; set; }
        /// <summary>A failure code that fails the package; 0 lets it execute.</summary>
        public int HResult { get; set; }
    }

    public class ExecutePackageCompleteEventArgs : EventArgs
    {
        public string PackageId { get; set; }
        public ActionState Action { get; set; }
        public int Status { get; set; }
        public bool Restart { get; set; }
        public int HResult { get; set; }
    }

    public class ExecuteProgressEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public int ProgressPercentage { get; set; }
        public int OverallPercentage { get; set; }
    }

    public class ExecuteProcessCancelEventArgs : EventArgs
    {
        public string PackageId { get; set; }
        public int ProcessId { get; set; }
        public BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION Recommendation { get; set; }
        public BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION Action { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorType ErrorType { get; set; }
        public string PackageId { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public int UIHint { get; set; }
        public IList<string> Data { get; set; } = new List<string>();
        public Result Recommendation { get; set; }
        public Result Result { get; set; }
    }

    public class ShutdownEventArgs : EventArgs
    {
        public int Action { get; set; }
    }

    public class ProgressEventArgs : CancellableEventArgs
    {
        public int ProgressPercentage { get; set; }
        public int OverallPercentage { get; set; }
    }

    public class ExecuteMsiMessageEventArgs : CancellableEventArgs
    {
        public string PackageId { get; set; }
        public string Message { get; set; }
    }
}
