using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StudioBAExtension.calnenix.Properties;
using WixInstallBA;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Asks the user what to do when the Studio install cannot take over its files because
    /// another process - almost always the Studio GUI - still has them open. The prompt stays
    /// up across repeated failures, giving the user time to close the program and retry
    /// instead of having to start the whole upgrade over.
    /// </summary>
    internal static class StudioLockedFilesPrompt
    {
        /// <summary>
        /// Error code sent to the parent installer for files in use. Its answer Retry retries the action;
        /// Ignore closes the locking processes first and then retries.
        /// </summary>
        internal const int EmbeddedFilesInUseErrorCode = 0x20000020;

        /// <summary>
        /// Button-set value passed to the parent installer with the embedded error.
        /// </summary>
        private const int MbAbortRetryIgnore = 0x00000002;

        /// <summary>
        /// Repeatedly runs <paramref name="action"/>; whenever it fails with a file-in-use error,
        /// shows the locked-files prompt and acts on the user's choice. Returns true once the
        /// action finally succeeds, false when the prompt cannot be shown (the caller keeps its
        /// fallback). Cancel throws <see cref="OperationCanceledException"/>.
        /// Must be called on the UI thread.
        /// </summary>
        internal static bool TryPromptUntilResolved(string operation, Action action, string details, IReadOnlyCollection<string> lockScanDirectories)
        {
            // Without its own UI, an embedded run hands the choice to the parent installer.
            if (WixInstallBA.WixInstallBA.SetupView == null
                && WixInstallBA.WixInstallBA.SetupModel.Command?.Display == WixToolset.BootstrapperApplicationApi.Display.Embedded)
                return TryPromptParentInstallerUntilResolved(operation, action, details, lockScanDirectories);

            // Silent runs only escalate while Studio itself is driving the update.
            if (WixInstallBA.WixInstallBA.SetupView == null && !StudioUpdateGate.IsStudioDrivenStagedUpdate())
            {
                InstallerDiagnostics.Log("Locked-files prompt: not escalating " + operation
                                         + " to UI — silent run without a Studio update signal dir.");

                return false;
            }

            // When the window cannot be shown, false lets the caller use its fallback instead of
            // blocking.
            if (!InstallerUiSurface.TryEnsureVisible())
                return false;

            while (true)
            {
                // Checked each loop, so cancelling from the wizard ends the prompt loop.
                if (WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled)
                    throw new OperationCanceledException(
                        "The installation was cancelled from the wizard while " + operation + ".");

                InstallerUiSurface.LockedFilesChoice choice = InstallerUiSurface.ShowLockedFilesDialog(BuildMessage(lockScanDirectories));
                if (choice == InstallerUiSurface.LockedFilesChoice.Cancel)
                {
                    WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled = true;
                    throw new OperationCanceledException("The user cancelled at the locked-files prompt while " + operation + ".");
                }

                // Retry skips closing and only reruns the action after the user closes programs.
                if (choice == InstallerUiSurface.LockedFilesChoice.ForceClose)
                    CloseLockingApplications(lockScanDirectories);

                // A failure other than IO or access throws out of the loop instead of prompting
                // again.
                if (TryRunAction(operation, action, details))
                {
                    InstallerDiagnostics.Log(string.Format(
                        "Locked-files prompt: {0} succeeded after {1}. {2}", operation, choice, details));
                    return true;
                }

                InstallerDiagnostics.Log(string.Format(
                    "Locked-files prompt: {0} still failing after {1}; prompting again. {2}", operation, choice, details));
            }
        }

        /// <summary>
        /// When running embedded in a parent installer, asks the parent through an embedded error:
        /// Retry retries the action, Ignore closes the locking applications and retries, Cancel or
        /// Abort stop the installation. Any other answer, or no answer at all, returns false so the
        /// caller keeps its fallback.
        /// </summary>
        private static bool TryPromptParentInstallerUntilResolved(
            string operation,
            Action action,
            string details,
            IReadOnlyCollection<string> lockScanDirectories)
        {
            while (true)
            {
                // Stops the loop from asking again once a cancel has been recorded.
                if (WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled)
                    throw new OperationCanceledException(
                        "The installation was cancelled while " + operation + "; not asking the parent installer again.");

                WixToolset.BootstrapperApplicationApi.Result answer;
                try
                {
                    answer = (WixToolset.BootstrapperApplicationApi.Result)WixInstallBA.WixInstallBA.SetupModel.Engine.SendEmbeddedError(
                        EmbeddedFilesInUseErrorCode,
                        BuildMessage(lockScanDirectories),
                        MbAbortRetryIgnore);
                }
                catch (Exception ex)
                {
                    InstallerDiagnostics.Log("Locked-files prompt: could not ask the parent installer while "
                                             + operation + ": " + ex.Message);
                    // When the embedded channel fails, false lets the caller keep its fallback.
                    return false;
                }

                InstallerDiagnostics.Log(string.Format(
                    "Locked-files prompt: parent installer answered {0} while {1}. {2}", answer, operation, details));

                switch (answer)
                {
                    case WixToolset.BootstrapperApplicationApi.Result.Ignore:
                    case WixToolset.BootstrapperApplicationApi.Result.Retry:
                        if (answer == WixToolset.BootstrapperApplicationApi.Result.Ignore)
                            CloseLockingApplications(lockScanDirectories);
                        if (TryRunAction(operation, action, details))
                        {
                            InstallerDiagnostics.Log(string.Format(
                                "Locked-files prompt: {0} succeeded after the parent installer answered {1}. {2}",
                                operation, answer, details));
                            return true;
                        }
                        // The action failed again, so the loop asks the parent once more.
                        break;
                    case WixToolset.BootstrapperApplicationApi.Result.Cancel:
                    case WixToolset.BootstrapperApplicationApi.Result.Abort:
                        // The flag is set before throwing, so other prompts and package errors
                        // also see the cancel.
                        WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled = true;
                        throw new OperationCanceledException(
                            "The parent installer cancelled at the locked-files prompt while " + operation + ".");
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Answers a package's files-in-use error from the locked-files prompt. A cancel stays a cancel;
        /// a run without UI leaves the result untouched.
        /// </summary>
        internal static void AnswerEmbeddedFilesInUse(WixToolset.BootstrapperApplicationApi.ErrorEventArgs e)
        {
            // Only files-in-use reports from exe packages using this code are answered; all other
            // errors keep the engine's default.
            if (e.ErrorType != WixToolset.BootstrapperApplicationApi.ErrorType.ExePackage
                || e.ErrorCode != EmbeddedFilesInUseErrorCode)
            {
                return;
            }

            // An existing cancel is never turned into a retry.
            if (e.Result == WixToolset.BootstrapperApplicationApi.Result.Cancel || WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled)
            {
                e.Result = WixToolset.BootstrapperApplicationApi.Result.Cancel;
                return;
            }

            if (WixInstallBA.WixInstallBA.SetupView == null)
            {
                InstallerDiagnostics.Log("Locked-files prompt: package " + e.PackageId
                                         + " reported files in use, but this run has no UI; leaving it to retry on its own.");
                return;
            }

            switch (InstallerUiSurface.ShowLockedFilesDialog(e.ErrorMessage))
            {
                case InstallerUiSurface.LockedFilesChoice.Retry:
                    e.Result = WixToolset.BootstrapperApplicationApi.Result.Retry;
                    break;
                case InstallerUiSurface.LockedFilesChoice.ForceClose:
                    // Ignore tells the package to close the locking processes itself, the same
                    // meaning the parent prompt uses.
                    e.Result = WixToolset.BootstrapperApplicationApi.Result.Ignore;
                    break;
                // Closing the dialog any other way counts as a cancel.
                default:
                    WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled = true;
                    e.Result = WixToolset.BootstrapperApplicationApi.Result.Cancel;
                    break;
            }

            InstallerDiagnostics.Log(string.Format(
                "Locked-files prompt: answered package {0}'s files-in-use report with {1}.", e.PackageId, e.Result));
        }

        private static string BuildMessage(IReadOnlyCollection<string> lockScanDirectories)
        {
            return string.Format(Resources.Prompt_LockedFilesMessage,
                WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleName"), FormatLockingApplications(lockScanDirectories));
        }

        /// <summary>Runs the retryable action once; true means it succeeded now. Only file-lock style IO failures retry.</summary>
        private static bool TryRunAction(string operation, Action action, string details)
        {
            // Other exception types propagate to the caller and are not retried.
            try
            {
                action();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                InstallerDiagnostics.Log("Locked-files prompt: " + operation + " attempt failed. " + details + ". Error=" + ex.Message);
                return false;
            }
        }

        /// <summary>Closes the processes holding the locked files. Best effort.</summary>
        private static void CloseLockingApplications(IReadOnlyCollection<string> lockScanDirectories)
        {
            // Errors are logged only, so a failed close still leads to a retry attempt.
            try
            {
                IReadOnlyCollection<LockingProcessInfo> lockingProcesses =
                    LockingProcessDetector.GetLockingProcesses(lockScanDirectories.ToArray());
                ProcessLockCleanup.CloseLockingProcesses(lockingProcesses);
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("Locked-files prompt: failed to close the locking applications: " + ex.Message);
            }
        }

        /// <summary>Distinct names of whatever still holds files under the directories. Best effort.</summary>
        private static string FormatLockingApplications(IReadOnlyCollection<string> lockScanDirectories)
        {
            try
            {
                IReadOnlyCollection<LockingProcessInfo> lockingProcesses =
                    LockingProcessDetector.GetLockingProcesses(lockScanDirectories.ToArray());
                // Duplicate process names are removed, ignoring case. An empty list shows as
                // "Unknown".
                string names = string.Join(
                    Environment.NewLine,
                    lockingProcesses.Select(process => process.Name).Distinct(StringComparer.OrdinalIgnoreCase));
                return string.IsNullOrWhiteSpace(names) ? "Unknown" : names;
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("Locked-files prompt: failed to resolve locking applications: " + ex.Message);
                return "Unknown";
            }
        }
    }
}
