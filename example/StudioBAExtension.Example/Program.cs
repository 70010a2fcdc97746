// The start of the extension: this program plays Burn and the host bootstrapper application, which
// cannot run here, on the stand-ins of stubs/. It sets up the host's models over the engine, creates
// StudioBAExtension, registers it, and raises Burn's events in Burn's order for the planned action.
//
// mono StudioBAExtension.Example.exe ACTION DISPLAY [Name=Value ...] [--related CODE:RELATION:VERSION ...]
//      [--present PACKAGE ...] [--payload studio-files.zip] [--layout-property Name=Value ...]
//   ACTION: install, repair, uninstall, layout; DISPLAY: full, passive, quiet
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StudioBAExtension.calnenix;
using WixInstallBA;
using WixInstallBA.Models;
using WixToolset.BootstrapperApplicationApi;

/// <summary>
/// Drives one run from the command line. It parses the action, display and options, sets up the
/// host's models, and registers the extension. It then raises the detect, plan and apply events in
/// sequence, skipping each step once the status turns negative, and prints a summary. It returns 2
/// from Usage, 1 when the final status is negative and 0 otherwise.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Both values are negative as ints through the unchecked cast, so every status &lt; 0 test
    /// treats them as failures.
    /// </summary>
    private const int Failure = unchecked((int)0x80004005);
    private const int UserCancelled = unchecked((int)0x800704C7);

    /// <summary>
    /// The host application through which every event below is raised and reaches the extension's
    /// handlers.
    /// </summary>
    private static DefaultBootstrapperApplication s_burn;

    private static int Main(string[] args)
    {
        if (args.Length < 2)
            return Usage();

        // Parsing ignores case; an unknown action throws here instead of reaching Usage.
        var action = (LaunchAction)Enum.Parse(typeof(LaunchAction), args[0], true);
        // The word quiet is mapped to Display.None explicitly, and other words parse by name
        // ignoring case.
        var display = args[1] == "quiet" ? Display.None : (Display)Enum.Parse(typeof(Display), args[1], true);
        // These are defaults: a later Name=Value argument replaces the same key. WixBundleVersion
        // must parse as a Version for the plan step.
        var variables = new Dictionary<string, string>
        {
            ["WixBundleName"] = "Studio",
            ["WixBundleManufacturer"] = "Example Maker",
            ["WixBundleVersion"] = "2.0.0",
            ["WixBundleSourceProcessPath"] = typeof(Program).Assembly.Location,
        };
        var related = new List<string[]>();
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string payload = null;
        var layoutProperties = new List<Property>();
        // Options that take a value consume the next argument through ++i.
        for (var i = 2; i < args.Length; i++)
        {
            // The value is split on colons into code, relation and version, read below as
            // bundle[0], bundle[1] and bundle[2].
            if (args[i] == "--related")
                related.Add(args[++i].Split(':'));
            else if (args[i] == "--present")
                present.Add(args[++i]);
            else if (args[i] == "--payload")
                payload = Path.GetFullPath(args[++i]);
            else if (args[i] == "--layout-property")
                layoutProperties.Add(new Property { Id = args[++i].Split('=')[0], Value = args[i].Substring(args[i].IndexOf('=') + 1) });
            else if (args[i].IndexOf('=') > 0)
                variables[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
            else
                return Usage();
        }

        // The host: its models over Burn's engine, then the plug-in it creates and registers.
        var engine = new BurnEngine(Console.Out);
        // The variables are set before the host models and the extension exist, so both see them
        // from the start.
        foreach (var variable in variables)
            engine.SetVariableString(variable.Key, variable.Value, false);
        s_burn = new DefaultBootstrapperApplication(engine);
        // RelationType.None marks a run launched directly, not by a related bundle.
        var model = new SetupModel(s_burn, new BootstrapperCommand(action, display, RelationType.None));
        // A run from a layout made earlier: the host gives the properties that layout saved.
        if (layoutProperties.Count > 0)
            model.LayoutSettings = new LayoutSettings { CurrentImageIsLayout = true, Properties = layoutProperties };
        var viewModel = new SetupViewModel();
        // The extension reaches the host through these static properties, so they must be set
        // before it registers below.
        WixInstallBA.WixInstallBA.SetupModel = model;
        WixInstallBA.WixInstallBA.SetupViewModel = viewModel;
        WixInstallBA.WixInstallBA.RunningSilent = display == Display.None;
        new StudioBAExtension.calnenix.StudioBAExtension().Register(s_burn);

        // The manifest's package order is the execute order, reversed for uninstall.
        var packages = new BootstrapperApplicationData().Bundle.Packages.Values.ToList();
        var relatedPlans = new List<string>();
        var packagePlans = new List<string>();
        var version = Version.Parse(variables["WixBundleVersion"]);

        // Detect.
        var status = Raise("DetectBegin", () => s_burn.Raise(new DetectBeginEventArgs { PackageCount = packages.Count }).Cancel ? UserCancelled : 0);
        // Any --present package marks the bundle Present before related bundles are reported.
        viewModel.InstallState = present.Count > 0 ? InstallState.Present : InstallState.NotPresent;
        // After a failure the loop runs over an empty list, so no further detect events are
        // raised.
        foreach (var bundle in status < 0 ? new List<string[]>() : related)
            status = Raise("DetectRelatedBundle", () => s_burn.Raise(new DetectRelatedBundleEventArgs { ProductCode = bundle[0], RelationType = ParseRelation(bundle[1]), Version = bundle[2] }).Cancel ? UserCancelled : 0, status);
        foreach (var package in status < 0 ? new List<IPackageInfo>() : packages)
            status = Raise("DetectPackageComplete", () => s_burn.Raise(new DetectPackageCompleteEventArgs { PackageId = package.Id, State = present.Contains(package.Id) ? PackageState.Present : PackageState.Absent }), status);
        // Skipped when detect has already failed, because Raise returns a negative incoming status
        // without calling the handler.
        status = Raise("DetectComplete", () => s_burn.Raise(new DetectCompleteEventArgs { Status = status }), status);
        // A handler can force a detect failure through the view model. Plan and apply are then
        // skipped, but Shutdown still runs.
        if (viewModel.ForceFailureAtDetect)
            status = Failure;

        if (status >= 0)
        {
            // Plan.
            foreach (var bundle in related)
            {
                var relation = ParseRelation(bundle[1]);
                // Only Upgrade relations get a recommendation. With this bundle at 2.0.0, a
                // related 3.0 gives Downgrade, while 1.5, an equal version or an unparsable one
                // gives Upgrade.
                var recommended = relation != RelationType.Upgrade ? RelatedBundlePlanType.None
                    : Version.TryParse(bundle[2], out var other) && other > version ? RelatedBundlePlanType.Downgrade : RelatedBundlePlanType.Upgrade;
                // Type starts at the recommendation, a handler may change it, and the summary
                // records the value left after the handlers ran.
                var plan = new PlanRelatedBundleTypeEventArgs { BundleCode = bundle[0], RecommendedType = recommended, Type = recommended };
                status = Raise("PlanRelatedBundleType", () => s_burn.Raise(plan), status);
                relatedPlans.Add($"{bundle[0]}: {plan.Type}");
            }

            var executes = new List<(IPackageInfo Package, ActionState Action)>();
            foreach (var package in packages)
            {
                var current = present.Contains(package.Id) ? PackageState.Present : PackageState.Absent;
                var plan = new PlanPackageBeginEventArgs { PackageId = package.Id, CurrentState = current, RecommendedState = Recommend(model.PlannedAction, current) };
                // State starts at the recommendation so that a handler which does nothing keeps
                // it.
                plan.State = plan.RecommendedState;
                status = Raise("PlanPackageBegin", () => s_burn.Raise(plan), status);
                // The action is derived from the state after the PlanPackageBegin handlers ran.
                // For example, Absent on a present package gives Uninstall. MSI handlers may still
                // change msi.Action.
                var msi = new PlanMsiPackageEventArgs { PackageId = package.Id, Action = ActionFor(plan.State, current) };
                if (package.Type == PackageType.Msi)
                    status = Raise("PlanMsiPackage", () => s_burn.Raise(msi), status);
                packagePlans.Add($"{package.Id}: requested {plan.State}, action {msi.Action}");
                // Packages whose action is None are not executed.
                if (msi.Action != ActionState.None)
                    executes.Add((package, msi.Action));
            }

            // Apply: cache, then execute in order (uninstall in reverse).
            status = Raise("ApplyBegin", () => s_burn.Raise(new ApplyBeginEventArgs { PhaseCount = 2 }).Cancel ? UserCancelled : 0, status);
            viewModel.InstallState = InstallState.Applying;
            if (status >= 0 && payload != null)
            {
                // This picks the package whose Id the StagedPackageId variable holds, and First
                // throws if none matches. The zip is copied into a per-user folder named
                // ProductCode + "v" + Version.
                var staged = packages.First(p => p.Id == model.SafeStringVariable("StagedPackageId"));
                var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Package Cache", staged.ProductCode + "v" + staged.Version);
                Directory.CreateDirectory(cache);
                File.Copy(payload, Path.Combine(cache, "studio-files.zip"), true);
                Console.WriteLine("Burn cached the Studio payload in " + cache);
            }
            status = Raise("CacheComplete", () => s_burn.Raise(new CacheCompleteEventArgs { Status = status }), status);
            if (model.PlannedAction == LaunchAction.Uninstall)
                executes.Reverse();
            // Take(0) empties the sequence, so nothing executes after an earlier failure.
            foreach (var (package, packageAction) in status < 0 ? executes.Take(0) : executes)
            {
                var begin = new ExecutePackageBeginEventArgs { PackageId = package.Id, Action = packageAction, ShouldExecute = true };
                // The handler's HResult becomes the status, so a handler can fail the package by
                // setting a negative value.
                status = Raise("ExecutePackageBegin", () => s_burn.Raise(begin).Cancel ? UserCancelled : begin.HResult);
                if (status >= 0)
                    status = Raise("ExecuteProgress", () => s_burn.Raise(new ExecuteProgressEventArgs { PackageId = package.Id, ProgressPercentage = 100, OverallPercentage = 100 }).Cancel ? UserCancelled : 0);
                Console.WriteLine($"Burn {(status >= 0 ? "executed" : "did not execute")} package {package.Id} ({packageAction}); no Windows Installer runs here.");
                var completeStatus = status;
                // Raised without passing the status, so handlers see the completion even when the
                // package failed.
                Raise("ExecutePackageComplete", () => s_burn.Raise(new ExecutePackageCompleteEventArgs { PackageId = package.Id, Action = packageAction, Status = completeStatus, HResult = completeStatus }));
                if (status < 0)
                    break;
            }

            // Any negative status other than UserCancelled counts as Failed.
            viewModel.InstallState = status >= 0 ? InstallState.Applied : status == UserCancelled ? InstallState.Cancelled : InstallState.Failed;
            var applyStatus = status;
            // Raised whatever the apply status, so handlers always see the outcome.
            Raise("ApplyComplete", () => s_burn.Raise(new ApplyCompleteEventArgs { Status = applyStatus }));
        }

        // Raised on every path, even after a detect failure.
        Raise("Shutdown", () => s_burn.Raise(new ShutdownEventArgs()));

        // InstallDirectory is read after Shutdown, so values set by handlers show here. Trailing
        // slashes are trimmed so the .new and .old siblings below form from the bare name:
        // /x/Studio/ becomes /x/Studio.new.
        var live = model.SafeStringVariable("InstallDirectory").TrimEnd('/');
        var calls = Path.Combine(live, "calls.txt");
        Console.WriteLine();
        Console.WriteLine("== Summary");
        Console.WriteLine($"Result: 0x{status:X8}; planned action: {model.PlannedAction}; install state: {viewModel.InstallState}");
        if (viewModel.ErrorCode != 0)
            Console.WriteLine($"Error: 0x{viewModel.ErrorCode:X8}: {viewModel.DisplayMessage}");
        Console.WriteLine("Related bundle plans: " + (relatedPlans.Count == 0 ? "<none>" : string.Join("; ", relatedPlans)));
        Console.WriteLine("Packages: " + (packagePlans.Count == 0 ? "<not planned>" : string.Join("; ", packagePlans)));
        Console.WriteLine("Layout properties: " + string.Join("; ", model.LayoutSettings.Properties?.Select(p => p.Id + "=" + p.Value) ?? new[] { "<none>" }));
        foreach (var folder in new[] { live, live + ".new", live + ".old" })
            Console.WriteLine($"{folder}: {(Directory.Exists(folder) ? string.Join(", ", Directory.GetFileSystemEntries(folder).Select(Path.GetFileName)) : "<absent>")}");
        Console.WriteLine("Studio started with: " + (File.Exists(calls) ? string.Join(" | ", File.ReadAllLines(calls)) : "<never>"));
        return status < 0 ? 1 : 0;
    }

    /// <summary>
    /// Raises one of Burn's events. A handler that throws fails that step with the error, as Burn
    /// does; the apply then completes with a failure status and shutdown still runs.
    /// </summary>
    private static int Raise(string name, Func<int> raise, int status = 0)
    {
        // A negative incoming status passes straight through without raising the event, which lets
        // callers chain one status across a series of events.
        if (status < 0)
            return status;
        try
        {
            return raise();
        }
        catch (Exception e)
        {
            // A message naming Presentation or System.Windows is reported as a WPF load failure;
            // either way the step fails with Failure.
            var wpf = e.Message.Contains("Presentation") || e.Message.Contains("System.Windows");
            Console.WriteLine(wpf
                ? $"!! {name}: the handler reached WPF, which cannot load on this machine ({e.GetType().Name}: {e.Message}). Burn fails {name}."
                : $"!! {name}: the handler threw {e.GetType().Name}: {e.Message}. Burn fails {name}.");
            return Failure;
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: StudioBAExtension.Example ACTION DISPLAY [Name=Value ...] [--related CODE:RELATION:VERSION ...] [--present PACKAGE ...] [--payload ZIP] [--layout-property Name=Value ...]");
        return 2;
    }

    /// <summary>
    /// Adapts handlers that give no result: they succeed with 0 unless they throw.
    /// </summary>
    private static int Raise(string name, Action raise, int status = 0) => Raise(name, () => { raise(); return 0; }, status);

    private static RelationType ParseRelation(string relation) => (RelationType)Enum.Parse(typeof(RelationType), relation, true);

    private static RequestState Recommend(LaunchAction action, PackageState current)
    {
        switch (action)
        {
            case LaunchAction.Uninstall: return RequestState.Absent;
            // Repairing an absent package requests Present, which ActionFor turns into an install.
            case LaunchAction.Repair: return current == PackageState.Present ? RequestState.Repair : RequestState.Present;
            case LaunchAction.Layout: return RequestState.None;
            default: return RequestState.Present;
        }
    }

    private static ActionState ActionFor(RequestState requested, PackageState current)
    {
        switch (requested)
        {
            // Absent uninstalls only a present package, and Present installs only an absent one.
            // Repair and Mend repair a present package and install an absent one.
            case RequestState.Absent: return current == PackageState.Present ? ActionState.Uninstall : ActionState.None;
            case RequestState.Present: return current == PackageState.Present ? ActionState.None : ActionState.Install;
            case RequestState.Repair:
            case RequestState.Mend: return current == PackageState.Present ? ActionState.Repair : ActionState.Install;
            default: return ActionState.None;
        }
    }
}
