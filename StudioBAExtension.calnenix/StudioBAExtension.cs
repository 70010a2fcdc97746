/*
 * Drives a Studio install, update or uninstall by handling a WiX Burn bootstrapper engine's
 * detect, plan, apply and execute events. Detect handlers check that this run may proceed, record
 * related bundles, and count down package detections so that, once the last one arrives, an
 * install of a Studio-driven update can become a repair. Plan handlers decide how each related
 * bundle is treated and set flags that the execute handlers read later. Before the staged package
 * runs, an old pre-split MSI is removed and Studio files are extracted and swapped in. Apply and
 * shutdown handlers then clean up leftovers, may relaunch Studio, and delete the update-signal
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// The instance fields carry state from one engine phase to the next, so handlers depend on the
    /// engine's detect, plan, apply and execute order. Register must be called before the engine
    /// starts detecting, or the early events are never seen.
    /// </summary>
    public class StudioBAExtension : IBeBootstrapperApplication
    {
        /// <summary>
        /// A failed pre-execute step throws this type, which lets ExecutePackageBegin tell it apart
        /// from cancellation. It turns the step into a 1603 install failure instead of cancelling
        /// the package.
        /// </summary>
        private sealed class InstallStepFailedException : Exception
        {
            internal InstallStepFailedException(string message, Exception innerException = null)
                : base(message, innerException) { }
        }

        /// <summary>
        /// Holds bundle codes already seen by PlanRelatedBundleType, compared case-insensitively. A
        /// later plan request for the same code is set to None.
        /// </summary>
        private readonly HashSet<string> _plannedRelatedBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tracks the file placement and swap across ExecutePackageBegin, ApplyComplete and
        /// Shutdown.
        /// </summary>
        private readonly StudioUpdate _studioUpdate = new StudioUpdate();

        /// <summary>
        /// These formatted strings are only joined into the DetectComplete log summary.
        /// </summary>
        private readonly List<string> _detectedRelatedBundles = new List<string>();
        private readonly List<string> _detectedRelatedBundlePackages = new List<string>();
        /// <summary>
        /// Holds product codes reported with RelationType.Detect. Planning treats these as
        /// pre-split installs that must be replaced.
        /// </summary>
        private readonly HashSet<string> _legacyDetectedBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Countdown of packages still to be detected, seeded from DetectBegin. A value of zero
        /// means detection is finished or a package failed.
        /// </summary>
        private int _remainingDetectPackages;
        /// <summary>
        /// Set from the staged package's planned MSI action and read when deciding whether to stage
        /// files.
        /// </summary>
        private bool _localStudioPlannedForInstall;
        /// <summary>
        /// Set when planning forces the staged package to Mend. Staging then runs even if the
        /// install/update conditions do not hold.
        /// </summary>
        private bool _reconcileStaleFilesPlanned;
        /// <summary>
        /// Set when a legacy-detected bundle is planned as Upgrade. It causes the pre-split MSI to
        /// be removed before our own MSI executes.
        /// </summary>
        private bool _preSplitRemovalPlanned;
        /// <summary>
        /// The HRESULT form of Win32 error 1603 (0x643 wrapped with the 0x8007 Win32 prefix). It
        /// matches the 1603 passed to SetInstallFailed.
        /// </summary>
        private const int InstallFailureHResult = unchecked((int)0x80070643);

        internal static string StagedPackageId
        {
            // Re-read from the engine variable on every access. It yields an empty string when the
            // model or the variable is missing, and IsStagedPackage treats empty as "no staged
            // package".
            get { return WixInstallBA.WixInstallBA.SetupModel?.SafeStringVariable("StagedPackageId") ?? string.Empty; }
        }

        public void Register(IDefaultBootstrapperApplication baApplication)
        {
            baApplication.DetectBegin += BaApplication_DetectBegin;
            baApplication.DetectRelatedBundle += BaApplication_DetectRelatedBundle;
            baApplication.DetectRelatedBundlePackage += BaApplication_DetectRelatedBundlePackage;
            baApplication.DetectPackageComplete += BaApplication_DetectPackageComplete;
            baApplication.DetectComplete += BaApplication_DetectComplete;
            baApplication.PlanRelatedBundleType += BaApplication_PlanRelatedBundleType;
            baApplication.PlanPackageBegin += BaApplication_PlanPackageBegin;
            baApplication.PlanMsiPackage += BaApplication_PlanMsiPackage;

            baApplication.ApplyBegin += BaApplication_ApplyBegin;
            baApplication.ApplyComplete += BaApplication_ApplyComplete;
            baApplication.CacheComplete += BaApplication_CacheComplete;
            baApplication.ExecutePackageBegin += BaApplication_ExecutePackageBegin;
            baApplication.ExecutePackageComplete += BaApplication_ExecutePackageComplete;
            baApplication.ExecuteProgress += BaApplication_ExecuteProgress;
            baApplication.ExecuteProcessCancel += BaApplication_ExecuteProcessCancel;
            baApplication.Error += BaApplication_Error;
            baApplication.Shutdown += BaApplication_Shutdown;
        }

        private void BaApplication_DetectBegin(object sender, DetectBeginEventArgs e)
        {
            // Related child runs are started by a parent engine and pass this guard;
            // a standalone run without the session mutex exits right away.
            if (!IsRelatedChildRun() && !SessionMutex.GetSessionMutex().IsMutexOwned)
            {
                InstallerDiagnostics.Log("Another Studio installer instance is already running; cancelling detect so this instance exits without touching shared state.");
                // The failure flag and message are set only when a view model exists, but
                // detection is cancelled either way.
                if (WixInstallBA.WixInstallBA.SetupViewModel != null)
                {
                    WixInstallBA.WixInstallBA.SetupViewModel.ForceFailureAtDetect = true;
                    WixInstallBA.WixInstallBA.SetupViewModel.SetInstallFailedWithMessage(
                        -1, WixInstallBA.Properties.Resources.Error_AnotherSessionIsRunning);
                }
                e.Cancel = true;
                return;
            }

            // Seeds the countdown that DetectPackageComplete uses to find the last package
            // detection.
            _remainingDetectPackages = e.PackageCount;

            // Load the per-flavor bundle properties before anything else writes the install log.
            StudioDowngradeSupport.LoadPropertiesFromLayout();

            InstallerDiagnostics.Log($"DetectBegin. PlannedAction={WixInstallBA.WixInstallBA.SetupModel.PlannedAction}, BundleVersion={WixInstallBA.WixInstallBA.SetupModel.Version}, " +
                $"Command.Action={WixInstallBA.WixInstallBA.SetupModel.Command?.Action}, Command.Display={WixInstallBA.WixInstallBA.SetupModel.Command?.Display}, Command.Relation={WixInstallBA.WixInstallBA.SetupModel.Command?.Relation}");
            InstallerDiagnostics.LogUpgradeValidationContext();
        }

        private void BaApplication_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Formatted now because the event args are only available during this callback, and
            // DetectComplete later logs the collected list.
            string detectedBundle = $"ProductCode={e.ProductCode}, RelationType={e.RelationType}, PerMachine={e.PerMachine}, Version={e.Version}";
            _detectedRelatedBundles.Add(detectedBundle);
            InstallerDiagnostics.Log($"DetectRelatedBundle. {detectedBundle}");

            // Recording Detect-relation bundles here is what lets PlanRelatedBundleType force them
            // to Upgrade.
            if (e.RelationType == RelationType.Detect)
            {
                _legacyDetectedBundles.Add(e.ProductCode);
            }

            if (StudioFlavorGuard.IsOtherFlavor(e.ProductCode))
            {
                InstallerDiagnostics.Log($"Related bundle belongs to the other Studio flavor; skipping downgrade evaluation. ProductCode={e.ProductCode}, Version={e.Version}");
            }
            else
            {
                StudioDowngradeSupport.EvaluateRelatedBundle(e);
            }
        }

        private void BaApplication_DetectRelatedBundlePackage(object sender, DetectRelatedBundlePackageEventArgs e)
        {
            string detectedPackage = $"PackageId={e.PackageId}, ProductCode={e.ProductCode}, RelationType={e.RelationType}, PerMachine={e.PerMachine}, Version={e.Version}";
            _detectedRelatedBundlePackages.Add(detectedPackage);
            InstallerDiagnostics.Log($"DetectRelatedBundlePackage. {detectedPackage}");
        }

        private void BaApplication_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            // A failed package detection zeroes the countdown. The repair decision below is then
            // never reached in this run.
            if (e.Status < 0)
            {
                _remainingDetectPackages = 0;
                return;
            }

            // Worked example with PackageCount 3: the first two completions decrement to 2 and 1
            // and return, and the third decrements to 0 and falls through. Once the countdown is
            // at 0, further calls return without decrementing.
            if (_remainingDetectPackages <= 0 || --_remainingDetectPackages > 0) return;

            // All packages detected. A Studio-driven update of an already-registered
            // product is planned as a repair so the staged files get reconciled.
            if (!string.IsNullOrEmpty(StagedPackageId)
                && StudioUpdateGate.IsStudioDrivenStagedUpdate()
                && WixInstallBA.WixInstallBA.SetupModel.Command?.Action == LaunchAction.Install
                && WixInstallBA.WixInstallBA.SetupViewModel.InstallState == InstallState.Present)
            {
                // Changing PlannedAction here, after every package is detected, makes the later
                // plan run as a repair.
                WixInstallBA.WixInstallBA.SetupModel.PlannedAction = LaunchAction.Repair;
                InstallerDiagnostics.Log("Planning repair for an already-registered Studio-driven update after package detection so staged files can be reconciled.");
            }
        }

        private void BaApplication_PlanRelatedBundleType(object sender, PlanRelatedBundleTypeEventArgs e)
        {
            InstallerDiagnostics.Log($"PlanRelatedBundleType. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}, CurrentType={e.Type}");

            // HashSet.Add returns false for a code already present, so the second and later plan
            // requests for one bundle get None. An empty code is never added and never
            // deduplicated.
            if (!string.IsNullOrEmpty(e.BundleCode) && !_plannedRelatedBundles.Add(e.BundleCode))
            {
                e.Type = RelatedBundlePlanType.None;
                InstallerDiagnostics.Log($"Suppressing duplicate related bundle plan. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}");
            }
            else if (_legacyDetectedBundles.Contains(e.BundleCode))
            {
                // Returning here also skips the Upgrade bookkeeping at the end of this method, so
                // the engine's own type stands for the other flavor's legacy bundle.
                if (StudioFlavorGuard.IsOtherFlavor(e.BundleCode))
                {
                    InstallerDiagnostics.Log($"Leaving the other Studio flavor's bundle untouched. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}");
                    return;
                }
                else
                {
                    // A legacy-detected bundle of this flavor is replaced regardless of its
                    // version relation.
                    e.Type = RelatedBundlePlanType.Upgrade;
                    InstallerDiagnostics.Log($"Replacing pre-split beta detected through the legacy shared code. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}");
                }
            }
            else
            {
                // Both the current and the recommended type are checked, so a downgrade suggested
                // in either one is turned into an upgrade for the other flavor.
                if ((e.Type == RelatedBundlePlanType.Downgrade || e.RecommendedType == RelatedBundlePlanType.Downgrade)
                    && StudioFlavorGuard.IsOtherFlavor(e.BundleCode))
                {
                    // A pre-split beta may carry a higher version than this build; replace it
                    // rather than letting the downgrade path block this install.
                    e.Type = RelatedBundlePlanType.Upgrade;
                    InstallerDiagnostics.Log($"Replacing higher-versioned pre-split beta instead of downgrade-blocking. BundleCode={e.BundleCode}, RecommendedType={e.RecommendedType}");
                }
                else
                {
                    // A forced install may downgrade the related bundle.
                    StudioDowngradeSupport.ApplyForcedDowngradeOverride(e);
                }
            }

            // This runs after every branch except the early return above. For example, a
            // legacy-detected same-flavor bundle reaches here as Upgrade and sets
            // _preSplitRemovalPlanned.
            if (e.Type == RelatedBundlePlanType.Upgrade)
            {
                if (_legacyDetectedBundles.Contains(e.BundleCode))
                {
                    _preSplitRemovalPlanned = true;
                    InstallerDiagnostics.Log($"A pre-split install will be removed; its MSI will be uninstalled before ours executes. BundleCode={e.BundleCode}");
                }

                // Record the other flavor's removal now, before its bundle is removed.
                if (StudioFlavorGuard.IsOtherFlavor(e.BundleCode))
                {
                    // This is captured at plan time, because the bundle is gone by the time
                    // ApplyComplete sweeps leftovers.
                    StudioPreSplitCleanup.CaptureOtherFlavorRemoval(e.BundleCode);
                }
            }
        }

        private void BaApplication_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // Only the package named by the StagedPackageId variable is adjusted.
            if (!IsStagedPackage(e.PackageId)) return;

            // During a Studio-driven update of an already-present package, force the
            // package to re-execute so the staged files are reconciled.
            if (e.CurrentState != PackageState.Present || !StudioUpdateGate.IsStudioDrivenStagedUpdate()) return;

            // Mend re-executes a package that is already present. The flag lets
            // StageStudioFilesBeforeLocalPackageExecute stage files even when the install/update
            // conditions there are false.
            e.State = RequestState.Mend;
            _reconcileStaleFilesPlanned = true;
            WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(
                LogLevel.Standard,
                $"StudioBAExtension reconciling staged-update split: forcing {e.PackageId} to re-execute (CurrentState={e.CurrentState}, RecommendedState={e.RecommendedState}).");
        }

        private void BaApplication_PlanMsiPackage(object sender, PlanMsiPackageEventArgs e)
        {
            if (!IsStagedPackage(e.PackageId)) return;

            // This is overwritten, not combined, each time the staged package is planned, so the
            // last plan decides. Only Install and Repair count as placing files.
            _localStudioPlannedForInstall = e.Action == ActionState.Install || e.Action == ActionState.Repair;
            WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(
                LogLevel.Standard,
                $"StudioBAExtension planned action for {e.PackageId}: {e.Action}; stageStudioFiles={_localStudioPlannedForInstall}");
        }

        private void BaApplication_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"DetectComplete. EligibleForCleanup={e.EligibleForCleanup}, RelatedBundles={_detectedRelatedBundles.Count}, RelatedBundlePackages={_detectedRelatedBundlePackages.Count}");
            InstallerDiagnostics.Log(_detectedRelatedBundles.Count == 0
                ? "DetectComplete related bundles: <none>"
                : "DetectComplete related bundles: " + string.Join(" || ", _detectedRelatedBundles));
            InstallerDiagnostics.Log(_detectedRelatedBundlePackages.Count == 0
                ? "DetectComplete related bundle packages: <none>"
                : "DetectComplete related bundle packages: " + string.Join(" || ", _detectedRelatedBundlePackages));

            // Runs once detection is finished, after every related bundle has been evaluated.
            StudioDowngradeSupport.PersistLayoutIfNeeded();

            if (WixInstallBA.WixInstallBA.SetupModel.PlannedAction == LaunchAction.Uninstall)
            {
                // Only a planned uninstall removes apps at this point.
                StudioUninstallSupport.UninstallAppsIfSilent();
            }
        }

        private void BaApplication_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            InstallerDiagnostics.Log($"ApplyBegin. PhaseCount={e.PhaseCount}, PlannedAction={WixInstallBA.WixInstallBA.SetupModel.PlannedAction}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            if (WixInstallBA.WixInstallBA.SetupModel.PlannedAction == LaunchAction.Uninstall)
            {
                // Apps are removed before the install directory, and only for a planned uninstall.
                // Apply for other actions is left untouched.
                StudioUninstallSupport.UninstallAppsBeforeBundle();

                try
                {
                    StudioUninstallSupport.RemoveInstallDirectoryForUninstall();
                }
                catch (OperationCanceledException)
                {
                    // Cancelling while waiting for Studio to exit marks the whole installation
                    // cancelled and stops the apply before any package runs.
                    WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled = true;
                    e.Cancel = true;
                    InstallerDiagnostics.Log("User cancelled uninstall while waiting for Studio to exit.");
                }

                return;
            }
        }

        private void BaApplication_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"ApplyComplete. Restart={e.Restart}, InstallState={WixInstallBA.WixInstallBA.SetupViewModel.InstallState}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            // The app counts as restartable only when apply succeeded, the user did not cancel,
            // and the view model is not still applying or in a failed or cancelled state.
            var shouldRestartApp = e.Status >= 0 &&
                                   !WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled &&
                                   WixInstallBA.WixInstallBA.SetupViewModel.InstallState != InstallState.Applying &&
                                   WixInstallBA.WixInstallBA.SetupViewModel.InstallState != InstallState.Failed &&
                                   WixInstallBA.WixInstallBA.SetupViewModel.InstallState != InstallState.Cancelled;

            if (shouldRestartApp)
            {
                // A successful apply: sweep leftovers of pre-split installs and stranded copies.
                InstallerUiSurface.SetStudioUpdateCompletionText();
                // The leftovers removed here were recorded by CaptureOtherFlavorRemoval during
                // planning.
                StudioPreSplitCleanup.RemoveCapturedLeftovers();
                AppInstallerStudioCopyCleanup.RemoveLeftoverCopies();
            }

            // CompleteAfterApply is called on success and failure alike. Studio is relaunched only
            // when it returns true.
            if (_studioUpdate.CompleteAfterApply(shouldRestartApp))
            {
                StudioPostInstallLauncher.RelaunchStudioIfRequested();
            }
        }

        private void BaApplication_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecutePackageBegin. PackageId={e.PackageId}, Action={e.Action}, ShouldExecute={e.ShouldExecute}, UiLevel={e.UiLevel}, DisableExternalUiHandler={e.DisableExternalUiHandler}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            try
            {
                // Cancellation is enforced only for packages that would actually run. A skipped
                // package passes through to the steps below.
                if (e.ShouldExecute && WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled)
                {
                    throw new OperationCanceledException("The installation was cancelled.");
                }

                // Order matters: the pre-split MSI must be gone before staging. If removal throws,
                // staging is not attempted.
                RemovePreSplitMsiBeforeOwnMsiExecute(e);
                StageStudioFilesBeforeLocalPackageExecute(e);
            }
            catch (OperationCanceledException ex)
            {
                InstallerDiagnostics.Log($"ExecutePackageBegin cancelled package {e.PackageId}: {ex.Message}");
                e.Cancel = true;
                return;
            }
            catch (InstallStepFailedException ex)
            {
                // The inner exception's message is logged when present, while the UI and the
                // failure state get the wrapped, user-facing message.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, $"StudioBAExtension failed package {e.PackageId}: {ex.InnerException?.Message ?? ex.Message}");
                InstallerUiSurface.SurfaceStudioUpdateFailure(ex.Message);
                WixInstallBA.WixInstallBA.SetupViewModel.SetInstallFailed(1603, ex.Message);
                // Setting HResult reports this package to the engine as failed with the 1603 code.
                // The return also skips the progress text below.
                e.HResult = InstallFailureHResult;
                return;
            }

            if (e.ShouldExecute)
            {
                // The in-progress package text is shown only after both pre-execute steps
                // succeeded.
                InstallerUiSurface.SetStudioUpdatePackageText(e.PackageId, completed: false);
            }
        }

        private void RemovePreSplitMsiBeforeOwnMsiExecute(ExecutePackageBeginEventArgs e)
        {
            // Removal happens only once planning chose to replace a pre-split bundle, and only for
            // our own MSI package when it will actually execute for a non-uninstall action.
            if (!_preSplitRemovalPlanned || !StudioPreSplitMsiRemoval.IsOwnMsiPackage(e.PackageId) || !e.ShouldExecute || e.Action == ActionState.Uninstall)
            {
                return;
            }

            // Remove reports success as a bool, and a false result becomes a failed install step.
            if (StudioPreSplitMsiRemoval.Remove())
            {
                return;
            }

            throw new InstallStepFailedException(Properties.Resources.Error_PreSplitRemovalFailed);
        }

        private void StageStudioFilesBeforeLocalPackageExecute(ExecutePackageBeginEventArgs e)
        {
            // Only the staged package, and only when it will actually execute.
            if (!IsStagedPackage(e.PackageId) || !e.ShouldExecute)
            {
                return;
            }

            // Stage only when the package is planned to install or repair during an
            // install/update run, or when a stale-file reconcile was planned.
            if (!((e.Action == ActionState.Install || e.Action == ActionState.Repair)
                  && StudioUpdateGate.IsInstallOrUpdate(WixInstallBA.WixInstallBA.SetupModel.PlannedAction)
                  && _localStudioPlannedForInstall)
                && !_reconcileStaleFilesPlanned)
            {
                return;
            }

            // A machine-wide provisioning run must not bring back files for a user who
            // uninstalled Studio.
            if (WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("RANBYMACHINEWIDEINSTALLER") == "1"
                && StudioInstallRegistry.IsMachineWideReinstallPrevented())
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(
                    LogLevel.Standard,
                    "StudioBAExtension skipping file staging: machine-wide provisioning run and the user previously uninstalled Studio (PreventInstall).");
                return;
            }

            try
            {
                // Skip a repeated staging once the files were already swapped in this run.
                if (_studioUpdate.AlreadyApplied)
                {
                    // Staging and swapping files a second time in the same run is avoided through
                    // this flag on the shared update state.
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(
                        LogLevel.Standard,
                        "StudioBAExtension Studio files already swapped this run; skipping duplicate staging.");
                    return;
                }

                // With a live install present, files go to the staged directory and Run swaps them
                // in. Otherwise they are extracted straight into the live directory and no swap
                // runs.
                var liveExists = StudioInstallPaths.LiveExists();
                StudioExtractor.Extract(liveExists ? StudioInstallPaths.StagedDir : StudioInstallPaths.LiveDir);
                // Placement is recorded between extraction and the swap, so the update state knows
                // files exist even when Run follows.
                _studioUpdate.MarkFilesPlaced();
                if (liveExists)
                {
                    // A live install exists, so the files were extracted to the staged
                    // directory and are swapped in from there.
                    _studioUpdate.Run();
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Every exception except cancellation is wrapped with a formatted, user-facing
                // message. Cancellation propagates unchanged to ExecutePackageBegin's cancel
                // handler.
                throw new InstallStepFailedException(
                    string.Format(Properties.Resources.Error_StudioUpdateStagingFailed, ex.Message),
                    ex);
            }
        }

        private void BaApplication_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecutePackageComplete. PackageId={e.PackageId}, Action={e.Action}, Status={e.Status}, Restart={e.Restart}, HResult={e.HResult}");

            // A failed vital package surfaces the failure. A failed non-vital package falls
            // through both branches, so it changes nothing on screen.
            if (e.Status < 0 && IsVitalPackage(e.PackageId))
            {
                InstallerUiSurface.SurfaceStudioUpdateFailure(
                    $"package {e.PackageId} failed with 0x{e.HResult:X8}");
                return;
            }

            if (e.Status >= 0)
            {
                // Only a package that succeeded gets its completed text.
                InstallerUiSurface.SetStudioUpdatePackageText(e.PackageId, completed: true);
            }
        }

        private void BaApplication_CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            InstallerDiagnostics.Log($"CacheComplete. Status={e.Status}");

            if (e.Status < 0)
            {
                // A negative status means caching failed, and it is shown as eight hex digits.
                InstallerUiSurface.SurfaceStudioUpdateFailure(
                    $"caching packages failed with 0x{e.Status:X8}");
            }
        }

        // A non-vital package's failure must not blank the failure screen.
        private static bool IsVitalPackage(string packageId)
        {
            try
            {
                // The package is looked up in the bundle's package data by id, case-insensitively.
                // Any null link in the chain yields null.
                var package = WixInstallBA.WixInstallBA.SetupModel?.
                    BootstrapperApplicationData?.WixPackageProperties?.
                    FirstOrDefault(p => string.Equals(p.Package, packageId, StringComparison.OrdinalIgnoreCase));
                // An unknown package counts as vital. Only a Vital value of "no", in any case,
                // marks a package non-vital.
                return package == null || !string.Equals(package.Vital, "no", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log($"Could not determine whether package {packageId} is vital; assuming it is. {ex.Message}");
                // If the lookup throws, the package is treated as vital, so its failure is still
                // surfaced.
                return true;
            }
        }

        private void BaApplication_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecuteProgress. PackageId={e.PackageId}, PackageProgress={e.ProgressPercentage}, OverallProgress={e.OverallPercentage}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}, CancelBefore={e.Cancel}");

            // If the user cancelled while this package is executing, ask the engine to abort it.
            if (WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled && !e.Cancel)
            {
                // Cancel is only flipped when it is not already set, so the request is logged once
                // per progress event.
                e.Cancel = true;
                InstallerDiagnostics.Log($"ExecuteProgress requested cancel for package {e.PackageId}.");
            }
        }

        private void BaApplication_ExecuteProcessCancel(object sender, ExecuteProcessCancelEventArgs e)
        {
            InstallerDiagnostics.Log($"ExecuteProcessCancel. PackageId={e.PackageId}, ProcessId={e.ProcessId}, Recommendation={e.Recommendation}, ActionBefore={e.Action}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            // If we've been cancelled, override to Wait instead of abandoning the package's process.
            if (WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled && e.Action != BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION.Wait)
            {
                e.Action = BOOTSTRAPPER_EXECUTEPROCESSCANCEL_ACTION.Wait;
                InstallerDiagnostics.Log($"ExecuteProcessCancel forced Action=Wait for package {e.PackageId}.");
            }
        }

        private void BaApplication_Error(object sender, WixToolset.BootstrapperApplicationApi.ErrorEventArgs e)
        {
            string errorData = e.Data.Count == 0 ? "<none>" : string.Join(" | ", e.Data);
            InstallerDiagnostics.Log($"Error. ErrorType={e.ErrorType}, ErrorCode={e.ErrorCode}, UIHint=0x{e.UIHint:X}, Recommendation={e.Recommendation}, Data={errorData}");

            // Called for every error, after logging, so the diagnostic line is written before the
            // helper handles the event.
            StudioLockedFilesPrompt.AnswerEmbeddedFilesInUse(e);
        }

        private void BaApplication_Shutdown(object sender, ShutdownEventArgs e)
        {
            // Cleanup and signal-directory deletion run before the state check, so they happen on
            // failed and cancelled runs too.
            _studioUpdate.Cleanup();
            DeleteSignalDir();

            var state = WixInstallBA.WixInstallBA.SetupViewModel.InstallState;
            var plannedAction = WixInstallBA.WixInstallBA.SetupModel.PlannedAction;

            InstallerDiagnostics.Log($"Shutdown. Action={e.Action}, PlannedAction={plannedAction}, InstallState={state}, IsInstallationCancelled={WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled}");

            // In these three states the skip is logged and the method returns. Nothing runs after
            // this check in any state.
            if (state == InstallState.Applying ||
                state == InstallState.Failed ||
                state == InstallState.Cancelled)
            {
                InstallerDiagnostics.Log($"Skipping post-install launch due to install state being {state}");
                return;
            }
        }

        // Best-effort removal of the update-signal directory. Never let an
        // IOException here abort the process teardown that happens right after.
        private static void DeleteSignalDir()
        {
            try
            {
                var signalDir = WixInstallBA.WixInstallBA.SetupModel?.SafeStringVariable(StudioInstallPaths.SignalDirVariable);
                // A missing variable or a directory that no longer exists is not treated as an
                // error.
                if (string.IsNullOrEmpty(signalDir) || !Directory.Exists(signalDir)) return;

                // Only delete under TEMP — defence against a corrupt property.
                var full = Path.GetFullPath(signalDir);
                var temp = Path.GetFullPath(Path.GetTempPath());
                // Path.GetTempPath ends with a separator. With a temp path of C:\Temp\,
                // C:\Temp\sig passes, while C:\Temp2\sig and C:\Temp itself both fail the prefix
                // check.
                if (!full.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
                {
                    WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Standard,
                        "StudioBAExtension not deleting signal dir outside temp: " + full);
                    return;
                }

                // This is a recursive delete, so everything under the signal directory is removed.
                Directory.Delete(full, true);
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed here, so shutdown continues.
                WixInstallBA.WixInstallBA.SetupModel?.Engine?.Log(LogLevel.Standard,
                    "StudioBAExtension failed to delete update signal directory: " + ex.Message);
            }
        }

        private static bool IsStagedPackage(string packageId)
        {
            // An empty StagedPackageId matches no package. Otherwise ids are compared
            // case-insensitively.
            return !string.IsNullOrEmpty(StagedPackageId) &&
                   string.Equals(packageId, StagedPackageId, StringComparison.OrdinalIgnoreCase);
        }

        // An embedded display or a relation on our command line means a parent Burn
        // engine runs this process — i.e. we are a related bundle, not the user's chosen setup.
        private static bool IsRelatedChildRun()
        {
            // A null model or command gives false, so such a run is treated as standalone and must
            // own the session mutex in DetectBegin.
            var command = WixInstallBA.WixInstallBA.SetupModel?.Command;
            return command != null && (command.Display == Display.Embedded ||
                                       command.Relation != RelationType.None);
        }
    }
}
