/*
 * Replaces the live Studio directory with the staged one by renaming directories: live becomes
 * old, then staged becomes live. A phase field records how far this has got, so that after the
 * engine's apply CompleteAfterApply can commit, roll back to the old directory, or remove files a
 * fresh install placed. Cleanup then deletes the staged directory, and deletes the old one only
 * after a committed swap. The directory moves go through one retry loop for IO and access errors
 * with a backoff table. RunWithRetryAndLockPrompt first makes two quick attempts, then uses the
 * locked-files prompt, and falls back to a long backoff when it cannot prompt. The uninstall code
 * also calls it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    internal sealed class StudioUpdate
    {
        private const string StagedReadySignalFile = "staged.ready";
        /// <summary>
        /// Long backoff with seven delays that sleep 30750 ms in total, so an operation gets eight
        /// attempts before the last error propagates.
        /// </summary>
        private static readonly int[] SwapRetryBackoffMs = new[] { 250, 500, 1000, 2000, 4000, 8000, 15000 };
        /// <summary>
        /// Two quick delays, 750 ms in total, giving three attempts before the locked-files prompt
        /// is tried.
        /// </summary>
        private static readonly int[] PrePromptRetryBackoffMs = new[] { 250, 500 };

        /// <summary>
        /// The phase only moves forward during a run: NotStarted, FilesPlaced, SwapStarted,
        /// Swapped. If it stays at SwapStarted, something in Run threw before the swap finished. A
        /// rollback after a failed apply resets it to NotStarted.
        /// </summary>
        private enum SwapPhase
        {
            NotStarted,
            FilesPlaced,
            SwapStarted,
            Swapped
        }

        private SwapPhase _phase;
        private string _liveDir;
        private string _stagedDir;
        private string _oldDir;
        /// <summary>
        /// Set only when CompleteAfterApply accepts a successful apply. It blocks any later
        /// completion, and together with Swapped it lets Cleanup delete the old directory.
        /// </summary>
        private bool _applyCommitted;

        internal bool AlreadyApplied => _phase == SwapPhase.Swapped;

        /// <summary>
        /// Only moves the phase out of NotStarted, so a call after Run cannot lower a later phase.
        /// </summary>
        internal void MarkFilesPlaced()
        {
            if (_phase == SwapPhase.NotStarted)
            {
                _phase = SwapPhase.FilesPlaced;
            }
        }

        internal void Run()
        {
            // The phase is set before any work, so if the signal write, the exit wait or Swap
            // throws, CompleteAfterApply sees SwapStarted and treats the swap as unfinished. The
            // three paths are captured once here, and the swap, the rollback and Cleanup reuse
            // them.
            _phase = SwapPhase.SwapStarted;
            _liveDir = StudioInstallPaths.LiveDir;
            _stagedDir = StudioInstallPaths.StagedDir;
            _oldDir = StudioInstallPaths.OldDir;

            // The staged-ready signal is written before waiting for Studio to exit, and the swap
            // happens once it's gone.
            WriteStagedReadySignal();
            StudioUpdateGate.WaitForStudioExitIfNeeded();
            Swap();
        }

        /// <summary>
        /// Returns true when a successful apply is committed. It returns false when nothing was
        /// started, when the apply was already committed, or after a failed fresh install is
        /// cleaned up. After a rollback or an unfinished swap, it returns whether
        /// StudioInstallPaths.LiveDir exists on disk. Example: an apply fails while Swapped, so it
        /// rolls back, resets the phase and reports whether a live directory is there.
        /// </summary>
        internal bool CompleteAfterApply(bool applySucceeded)
        {
            if (_phase == SwapPhase.NotStarted || _applyCommitted)
            {
                return false;
            }

            // Only SwapStarted counts as unfinished. FilesPlaced and Swapped both count as
            // complete, so a FilesPlaced run whose apply succeeded is committed.
            bool swapCompleted = _phase != SwapPhase.SwapStarted;
            if (!applySucceeded || !swapCompleted)
            {
                if (_phase == SwapPhase.Swapped)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension apply failed after the Studio file swap; rolling back to the previous version.");
                    RollbackAfterFailedApply();
                    // Resetting to NotStarted makes any later call return false at once. Because
                    // the phase is no longer Swapped, Cleanup also keeps the old directory.
                    _phase = SwapPhase.NotStarted;
                    return StudioInstallPaths.DirectoryExists(StudioInstallPaths.LiveDir);
                }

                if (_phase == SwapPhase.FilesPlaced)
                {
                    // Fresh install: the payload was placed but the engine's apply failed. There is no
                    // previous install to roll back to, so leaving this run's files would orphan an
                    // install the engine never registered. Remove them so a failed attempt leaves no trace.
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension fresh install's apply failed; removing the files this run placed so no orphaned install is left behind.");
                    RemoveFreshlyPlacedLiveDir();
                    return false;
                }

                // Only SwapStarted reaches this point. _applyCommitted stays false, so Cleanup
                // keeps any old directory.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension no completed swap (failed apply or unfinished staging); leaving placed files for a retry or the next run to reconcile.");
                return StudioInstallPaths.DirectoryExists(StudioInstallPaths.LiveDir);
            }

            // Cleanup deletes the old directory only when this flag is true and the phase is
            // Swapped.
            _applyCommitted = true;
            EnsureStudioFilesIntact();
            return true;
        }

        private void RemoveFreshlyPlacedLiveDir()
        {
            try
            {
                StudioInstallPaths.DeleteDirectoryIfExists(StudioInstallPaths.LiveDir);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension could not remove the freshly placed install dir after the failed apply: " + ex.Message);
            }
        }

        private void EnsureStudioFilesIntact()
        {
            // An upgrade from a file-owning MSI can remove the placed files, leaving the install
            // without an exe. If the placed exe is missing after a successful apply, re-extract
            // the payload now.
            try
            {
                // An empty or whitespace EXENAME turns the check off. Example: EXENAME "Studio"
                // checks for Studio.exe directly under LiveDir.
                string exeName = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("EXENAME");
                if (string.IsNullOrWhiteSpace(exeName))
                {
                    return;
                }

                string liveDir = StudioInstallPaths.LiveDir;
                if (StudioInstallPaths.FileExists(Path.Combine(liveDir, exeName + ".exe")))
                {
                    return;
                }

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension Studio exe missing after a successful apply (upgrade from a file-owning MSI removed the placed files); re-extracting the payload to " + liveDir + ".");
                // Errors from the re-extract are caught below and only logged, so the result of
                // the commit stays true.
                StudioExtractor.Extract(liveDir);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension failed to verify/restore Studio files after apply: " + ex.Message);
            }
        }

        /// <summary>
        /// The order matters. Directory.Move needs the destination's parent to exist and the
        /// destination itself to be absent. So the parent is created first and any leftover old
        /// directory is cleared before live is moved onto that path.
        /// </summary>
        private void Swap()
        {
            string liveParent = Path.GetDirectoryName(_liveDir);
            if (string.IsNullOrWhiteSpace(liveParent))
            {
                throw new InvalidOperationException("Could not resolve parent directory for install path '" + _liveDir + "'.");
            }

            Directory.CreateDirectory(StudioInstallPaths.ToLongPath(liveParent));
            RunWithRetryAndLockPrompt(
                "clearing stale old files directory",
                () => StudioInstallPaths.DeleteDirectoryIfExists(_oldDir),
                $"Directory={_oldDir}",
                _oldDir);

            // Records whether live was moved aside, so the catch below restores it only when this
            // run created the old directory.
            bool hadOldInstall = false;
            if (StudioInstallPaths.DirectoryExists(_liveDir))
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension moving existing Studio install to old files directory. Install=" + _liveDir + ", Old=" + _oldDir);
                MoveDirectoryWithRetryAndLockPrompt(
                    "moving existing Studio install to old files directory",
                    _liveDir,
                    _oldDir);
                hadOldInstall = true;
            }

            try
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension moving staged Studio files into install directory. Staged=" + _stagedDir + ", Install=" + _liveDir);
                // Uses the lock prompt because a running process may still hold files in the
                // staged or live path.
                MoveDirectoryWithRetryAndLockPrompt(
                    "moving staged Studio files into install directory",
                    _stagedDir,
                    _liveDir);
            }
            catch (Exception moveStagedEx)
            {
                // The old install was moved to .old. If placing the staged files fails we must put it back,
                // otherwise the install directory is left missing while .old still holds the only copy.
                if (hadOldInstall && !StudioInstallPaths.DirectoryExists(_liveDir) && StudioInstallPaths.DirectoryExists(_oldDir))
                {
                    // The restore uses the plain long backoff without a prompt, and any failure is
                    // logged rather than replacing the original exception.
                    try
                    {
                        WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension swap failed (" + moveStagedEx.Message + "); rolling back old files to restore the install. Old=" + _oldDir + ", Install=" + _liveDir);
                        MoveDirectoryWithRetry(
                            "rolling back old files to restore the install",
                            _oldDir,
                            _liveDir);
                    }
                    catch (Exception rollbackEx)
                    {
                        WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension rollback failed; the install directory may be missing and .old left orphaned (next install re-extracts from scratch). Old=" + _oldDir + ", Install=" + _liveDir + ", Error=" + rollbackEx.Message);
                    }
                }

                // Rethrowing leaves the phase at SwapStarted, so CompleteAfterApply reports the
                // swap as unfinished.
                throw;
            }

            // Reached only after both moves have succeeded.
            _phase = SwapPhase.Swapped;
        }

        /// <summary>
        /// Works in two steps. The new live directory is moved into the staged path, which is free
        /// because the swap moved staged into live. Then old is moved back to live. With no old
        /// directory, or if the first move fails, the new files stay live.
        /// </summary>
        private void RollbackAfterFailedApply()
        {
            if (!StudioInstallPaths.DirectoryExists(_oldDir))
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension cannot roll back: no previous files at " + _oldDir + "; keeping the new files in place.");
                return;
            }

            try
            {
                // Move the (broken) live directory aside into the stage-dir sibling so we can
                // restore the old files into the now-empty live-dir path.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension moving failed live directory back to the staging sibling. Install=" + _liveDir + ", Staged=" + _stagedDir);
                // No lock prompt here. After the long backoff of eight attempts, it gives up and
                // keeps both directories.
                MoveDirectoryWithRetry(
                    "moving failed live directory back to the staging sibling",
                    _liveDir,
                    _stagedDir);
            }
            catch (Exception moveAsideEx)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension rollback skipped: could not move the failed live directory aside (likely in use by a relaunched Studio); keeping the new files in place and " + _oldDir + " for recovery. Directory=" + _liveDir + ", Error=" + moveAsideEx.Message);
                return;
            }

            try
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension restoring previous Studio files. Install=" + _liveDir + ", Old=" + _oldDir);
                // If this move fails, the live path is left empty and the new files remain at the
                // staged path.
                MoveDirectoryWithRetry(
                    "restoring previous Studio files",
                    _oldDir,
                    _liveDir);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension rollback could not restore the previous files; the live dir may be missing and the next install run re-extracts from scratch. Old=" + _oldDir + ", Error=" + ex.Message);
            }
        }

        /// <summary>
        /// A null staged path means Run never captured the paths, so there is nothing to clean. The
        /// staged directory is always deleted, and the old one only after a committed swap.
        /// </summary>
        internal void Cleanup()
        {
            if (_stagedDir == null)
            {
                return;
            }

            try
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension removing Studio staged files directory: " + _stagedDir);
                StudioInstallPaths.DeleteDirectoryIfExists(_stagedDir);

                if (_phase == SwapPhase.Swapped && _applyCommitted)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension removing Studio old files directory: " + _oldDir);
                    StudioInstallPaths.DeleteDirectoryIfExists(_oldDir);
                }
                else if (StudioInstallPaths.DirectoryExists(_oldDir))
                {
                    // Keep the previous install on disk for recovery when the apply was not committed.
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, string.Format(
                        "StudioBAExtension keeping {0} for recovery (phase={1}, applyCommitted={2}).",
                        _oldDir, _phase, _applyCommitted));
                }
            }
            catch (IOException ex)
            {
                // Only IO and access exceptions are caught, and any other exception propagates to
                // the caller.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, string.Format("StudioBAExtension failed to clean Studio stage state: {0}", ex));
            }
            catch (UnauthorizedAccessException ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, string.Format("StudioBAExtension failed to clean Studio stage state: {0}", ex));
            }
        }

        /// <summary>
        /// With no signal directory set, it writes nothing. StudioUpdateGate reads the same
        /// variable, so that run also counts as not Studio-driven and skips the exit wait.
        /// </summary>
        private static void WriteStagedReadySignal()
        {
            string signalDirectory = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(StudioInstallPaths.SignalDirVariable);
            if (string.IsNullOrEmpty(signalDirectory))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(StudioInstallPaths.ToLongPath(signalDirectory));
                StudioInstallPaths.WriteEmptyFile(Path.Combine(signalDirectory, StagedReadySignalFile));
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension wrote staged.ready signal in " + signalDirectory);
            }
            catch (Exception ex)
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Error, "StudioBAExtension failed to write staged.ready signal: " + ex.Message);
                // Rethrown so Run stops before waiting for Studio or touching any directory.
                throw;
            }
        }

        /// <summary>
        /// Move with the long backoff and no prompt, used for the rollback moves.
        /// </summary>
        private static void MoveDirectoryWithRetry(string operation, string source, string destination)
        {
            RunWithRetry(
                operation,
                () => Directory.Move(StudioInstallPaths.ToLongPath(source), StudioInstallPaths.ToLongPath(destination)),
                $"Source={source}, Destination={destination}");
        }

        private static void MoveDirectoryWithRetryAndLockPrompt(string operation, string source, string destination)
        {
            RunWithRetryAndLockPrompt(
                operation,
                () => Directory.Move(StudioInstallPaths.ToLongPath(source), StudioInstallPaths.ToLongPath(destination)),
                $"Source={source}, Destination={destination}",
                source,
                destination);
        }

        /// <summary>
        /// Runs the action up to three times, then tries the locked-files prompt. If no prompt is
        /// possible, it runs the action again with the long backoff, which allows up to eight more
        /// attempts. Non-retryable exceptions skip all of this and propagate at once.
        /// </summary>
        internal static void RunWithRetryAndLockPrompt(string operation, Action action, string details, params string[] lockScanDirectories)
        {
            // Retry quickly first; if the conflict survives those retries, hand the locking
            // processes to the BA UI and let the user resolve it.
            try
            {
                RunWithRetry(operation, action, details, PrePromptRetryBackoffMs);
            }
            catch (Exception ex) when (IsRetryableFileSystemException(ex))
            {
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension " + operation + " still failing after quick retries; asking the user how to proceed. " + details + ". Error=" + ex.Message);

                // A true result means the action has succeeded. A false result falls through to
                // the long retry.
                if (StudioLockedFilesPrompt.TryPromptUntilResolved(operation, action, details, lockScanDirectories))
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension " + operation + " succeeded after the locking application(s) were closed. " + details);
                    return;
                }

                // No prompt was possible: fall back to retrying over a longer window.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension " + operation + " cannot prompt (no UI available); falling back to the retry backoff. " + details);
                // If this final retry sequence fails, its exception propagates to the caller.
                RunWithRetry(operation, action, details, SwapRetryBackoffMs);
            }
        }

        private static void RunWithRetry(string operation, Action action, string details)
        {
            RunWithRetry(operation, action, details, SwapRetryBackoffMs);
        }

        /// <summary>
        /// Attempt n failing with a retryable error sleeps retryBackoffMs[n - 1]. When n exceeds
        /// the table length, the filter is false and the exception propagates, so there are table
        /// length + 1 attempts in total. Example: with the two-entry table, it sleeps 250 ms and
        /// then 500 ms, and the third failure is thrown.
        /// </summary>
        private static void RunWithRetry(string operation, Action action, string details, int[] retryBackoffMs)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    action();
                    // Logs success only when at least one retry happened.
                    if (attempt > 1)
                    {
                        WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format("StudioBAExtension {0} succeeded on attempt {1}. {2}", operation, attempt, details));
                    }

                    return;
                }
                catch (Exception ex) when (IsRetryableFileSystemException(ex) && attempt <= retryBackoffMs.Length)
                {
                    int delayMs = retryBackoffMs[attempt - 1];
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format("StudioBAExtension {0} failed on attempt {1}; retrying in {2} ms. {3}. Error={4}", operation, attempt, delayMs, details, ex.Message));
                    Thread.Sleep(delayMs);
                    attempt++;
                }
            }
        }

        private static bool IsRetryableFileSystemException(Exception exception)
        {
            // Only these two types are retried. Any other exception ends the loop immediately.
            return exception is IOException || exception is UnauthorizedAccessException;
        }
    }
}
