// Plain stand-in for WiX's Burn engine, which cannot run here: an engine that holds the bundle
// variables and writes its log, and a default bootstrapper application whose events whoever plays
// Burn raises, in Burn's order, with the Raise methods.
using System;
using System.Collections.Generic;
using System.IO;

namespace WixToolset.BootstrapperApplicationApi
{
    /// <summary>What Burn's command line says: the action, the display and the relation to a parent bundle.</summary>
    public class BootstrapperCommand : IBootstrapperCommand
    {
        public BootstrapperCommand(LaunchAction action, Display display, RelationType relation)
        {
            Action = action;
            Display = display;
            Relation = relation;
        }

        public LaunchAction Action { get; }
        public Display Display { get; }
        public RelationType Relation { get; }
    }

    public class BurnEngine : IEngine
    {
        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly TextWriter _log;

        public BurnEngine(TextWriter log = null)
        {
            _log = log;
        }

        public List<string> LogLines { get; } = new List<string>();

        /// <summary>What a parent engine answers an embedded error with; null: this run has no parent.</summary>
        public Result? EmbeddedErrorAnswer { get; set; }

        public bool ContainsVariable(string name) => _variables.ContainsKey(name);

        public string GetVariableString(string name) =>
            _variables.TryGetValue(name, out var value) ? value : throw new KeyNotFoundException("Variable not found: " + name);

        /// <summary>
        /// The formatted flag is ignored and the value is stored as given, whereas Burn keeps a
        /// formatted variable apart from a plain string one.
        /// </summary>
        public void SetVariableString(string name, string value, bool formatted) => _variables[name] = value;

        /// <summary>
        /// Each line goes to LogLines and to the optional writer instead of the bundle's log file.
        /// </summary>
        public void Log(LogLevel level, string message)
        {
            var line = $"[{level}] {message}";
            lock (LogLines)
            {
                LogLines.Add(line);
            }
            _log?.WriteLine(line);
        }

        /// <summary>
        /// Burn passes the error to the parent bundle's engine and returns its answer. Here,
        /// EmbeddedErrorAnswer must be set beforehand and is returned, and without it the call
        /// throws.
        /// </summary>
        public int SendEmbeddedError(int errorCode, string message, int uiHint)
        {
            Log(LogLevel.Standard, $"Embedded error 0x{errorCode:X8} sent to the parent engine: {message}");
            return (int)(EmbeddedErrorAnswer ?? throw new InvalidOperationException("This run has no parent engine to answer an embedded error."));
        }
    }

    public class DefaultBootstrapperApplication : IDefaultBootstrapperApplication
    {
        public DefaultBootstrapperApplication(IEngine engine)
        {
            Engine = engine;
        }

        public IEngine Engine { get; }

        public event EventHandler<DetectBeginEventArgs> DetectBegin;
        public event EventHandler<DetectRelatedBundleEventArgs> DetectRelatedBundle;
        public event EventHandler<DetectRelatedBundlePackageEventArgs> DetectRelatedBundlePackage;
        public event EventHandler<DetectPackageCompleteEventArgs> DetectPackageComplete;
        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<PlanRelatedBundleTypeEventArgs> PlanRelatedBundleType;
        public event EventHandler<PlanPackageBeginEventArgs> PlanPackageBegin;
        public event EventHandler<PlanMsiPackageEventArgs> PlanMsiPackage;
        public event EventHandler<ApplyBeginEventArgs> ApplyBegin;
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;
        public event EventHandler<CacheCompleteEventArgs> CacheComplete;
        public event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
        public event EventHandler<ExecutePackageCompleteEventArgs> ExecutePackageComplete;
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        public event EventHandler<ExecuteProcessCancelEventArgs> ExecuteProcessCancel;
        public event EventHandler<ExecuteMsiMessageEventArgs> ExecuteMsiMessage;
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<ShutdownEventArgs> Shutdown;

        public DetectBeginEventArgs Raise(DetectBeginEventArgs e) => Raise(DetectBegin, e);
        public DetectRelatedBundleEventArgs Raise(DetectRelatedBundleEventArgs e) => Raise(DetectRelatedBundle, e);
        public DetectRelatedBundlePackageEventArgs Raise(DetectRelatedBundlePackageEventArgs e) => Raise(DetectRelatedBundlePackage, e);
        public DetectPackageCompleteEventArgs Raise(DetectPackageCompleteEventArgs e) => Raise(DetectPackageComplete, e);
        public DetectCompleteEventArgs Raise(DetectCompleteEventArgs e) => Raise(DetectComplete, e);
        public PlanRelatedBundleTypeEventArgs Raise(PlanRelatedBundleTypeEventArgs e) => Raise(PlanRelatedBundleType, e);
        public PlanPackageBeginEventArgs Raise(PlanPackageBeginEventArgs e) => Raise(PlanPackageBegin, e);
        public PlanMsiPackageEventArgs Raise(PlanMsiPackageEventArgs e) => Raise(PlanMsiPackage, e);
        public ApplyBeginEventArgs Raise(ApplyBeginEventArgs e) => Raise(ApplyBegin, e);
        public ApplyCompleteEventArgs Raise(ApplyCompleteEventArgs e) => Raise(ApplyComplete, e);
        public CacheCompleteEventArgs Raise(CacheCompleteEventArgs e) => Raise(CacheComplete, e);
        public ExecutePackageBeginEventArgs Raise(ExecutePackageBeginEventArgs e) => Raise(ExecutePackageBegin, e);
        public ExecutePackageCompleteEventArgs Raise(ExecutePackageCompleteEventArgs e) => Raise(ExecutePackageComplete, e);
        public ExecuteProgressEventArgs Raise(ExecuteProgressEventArgs e) => Raise(ExecuteProgress, e);
        public ExecuteProcessCancelEventArgs Raise(ExecuteProcessCancelEventArgs e) => Raise(ExecuteProcessCancel, e);
        public ExecuteMsiMessageEventArgs Raise(ExecuteMsiMessageEventArgs e) => Raise(ExecuteMsiMessage, e);
        public ProgressEventArgs Raise(ProgressEventArgs e) => Raise(Progress, e);
        public ErrorEventArgs Raise(ErrorEventArgs e) => Raise(Error, e);
        public ShutdownEventArgs Raise(ShutdownEventArgs e) => Raise(Shutdown, e);

        /// <summary>
        /// Burn raises these events from its own calls and acts on what the handlers set. Here
        /// nothing follows a handler, and the same args come back for the caller to read.
        /// </summary>
        private T Raise<T>(EventHandler<T> handler, T e)
        {
            handler?.Invoke(this, e);
            return e;
        }
    }
}
