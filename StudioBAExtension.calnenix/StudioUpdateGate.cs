using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Keeps the staged→live swap and uninstall deletion from moving folders that running Studio
    /// processes still use.
    /// </summary>
    internal static class StudioUpdateGate
    {
        private const int DefaultExitWaitSeconds = 120;
        private const int NonWaitablePollIntervalMs = 1000;

        // Waits for the Studio processes running from the install directory to exit before the
        // bootstrapper performs the staged→live swap or removes the install directory, so the
        // directory is not moved out from under a running process.

        /// <summary>
        /// When a staged update is driven by Studio (the update signal directory is set), waits for the
        /// Studio processes running from the install directory to exit before the swap.
        /// </summary>
        internal static void WaitForStudioExitIfNeeded()
        {
            if (!IsStudioDrivenStagedUpdate())
            {
                return;
            }

            // Wait for the processes scoped to this install directory to exit, then let this run's
            // swap + apply proceed against the now-quiet directory.
            string installDirectory = ResolveRunningInstallDirectory();
            // With no install location known, there is nothing to wait on, and the swap goes
            // ahead.
            if (string.IsNullOrWhiteSpace(installDirectory))
            {
                return;
            }

            // The deadline is -1 here, because this path only runs for Studio-driven updates, so
            // the wait is unbounded.
            WaitForProcessesFromInstallDirectory(installDirectory, GetExitWaitDeadlineMs());
        }

        internal static bool IsStudioDrivenStagedUpdate()
        {
            return !string.IsNullOrEmpty(WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(StudioInstallPaths.SignalDirVariable));
        }

        internal static void WaitForStudioExit(string installDirectory)
        {
            // This path must remain bounded so a stuck Studio process cannot hang the directory cleanup.
            if (string.IsNullOrWhiteSpace(installDirectory))
            {
                return;
            }

            WaitForProcessesFromInstallDirectory(
                StudioInstallPaths.TrimTrailingSeparators(installDirectory),
                GetBoundedExitWaitDeadlineMs());
        }

        private static string ResolveRunningInstallDirectory()
        {
            // The registered location is preferred over the bundle variable, because Studio runs
            // from where it was actually installed.
            string registered = StudioInstallRegistry.TryGetStudioInstallLocation();
            if (!string.IsNullOrWhiteSpace(registered))
            {
                return StudioInstallPaths.TrimTrailingSeparators(registered);
            }

            string installDirectory = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("InstallDirectory");
            if (!string.IsNullOrWhiteSpace(installDirectory))
            {
                return StudioInstallPaths.TrimTrailingSeparators(installDirectory);
            }

            return null;
        }

        private static void WaitForProcessesFromInstallDirectory(string installDirectory, int deadlineMs)
        {
            // A deadline ≤ 0 means wait forever. The prompt is skipped then, and only polling is
            // used.
            bool bounded = deadlineMs > 0;

            // For a bounded wait, try the user-driven path first: the locked-files prompt lists the
            // processes running from this directory and resolves as soon as none remain. Fall through
            // to the polling wait below when the prompt is unavailable.
            if (bounded && TryResolveViaLockedFilesPrompt(installDirectory))
            {
                return;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();

            while (true)
            {
                // The process list is read again on every pass, so new processes started during
                // the wait are also waited for.
                IReadOnlyCollection<int> lockers = LockingProcessDetector.GetRunningProcessIds(new[] { installDirectory });
                if (lockers.Count == 0)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "StudioBAExtension found no running Studio processes under " + installDirectory + "; swap can proceed.");
                    return;
                }

                string pidList = string.Join(", ", lockers);
                // The timeout is checked only while processes remain; an empty list returns before
                // the deadline matters.
                if (bounded && stopwatch.ElapsedMilliseconds >= deadlineMs)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(
                        LogLevel.Error,
                        $"StudioBAExtension timed out after {deadlineMs} ms waiting for Studio process(es) under {installDirectory} to exit. Blocking PID(s): {pidList}. The swap will NOT be attempted.");
                    throw new TimeoutException($"Timed out waiting for Studio process(es) under {installDirectory} to exit. Blocking PID(s): {pidList}.");
                }

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, $"StudioBAExtension waiting for {lockers.Count} Studio process(es) under {installDirectory} to exit (the installer idles here until the user restarts/quits): {pidList}");

                if (!WaitForLockersToExit(lockers, bounded, deadlineMs, stopwatch))
                {
                    // Used when no process could be waited on (gone or access denied). The 1 s
                    // sleep keeps the loop from spinning.
                    Thread.Sleep(NonWaitablePollIntervalMs);
                }
            }
        }

        /// <summary>
        /// Hands the install-directory wait to the BA UI's locked-files dialog, which resolves as soon
        /// as no process is running from the directory. Returns false when BA UI is unavailable or no
        /// process is running from the directory, so the caller falls back to the polling wait.
        /// </summary>
        private static bool TryResolveViaLockedFilesPrompt(string installDirectory)
        {
            // SetupView is null when no BA UI is available.
            if (WixInstallBA.WixInstallBA.SetupView == null)
            {
                return false;
            }

            // With nothing running, returns false so the caller's poll confirms the empty list and
            // returns.
            if (LockingProcessDetector.GetRunningProcessIds(new[] { installDirectory }).Count == 0)
            {
                return false;
            }

            // The prompt retries this check, which throws IOException while processes remain,
            // until it passes.
            return StudioLockedFilesPrompt.TryPromptUntilResolved(
                "waiting for processes running from the install directory to exit",
                () => AssertInstallDirectoryNotInUse(installDirectory),
                $"Directory={installDirectory}",
                new[] { installDirectory });
        }

        private static void AssertInstallDirectoryNotInUse(string installDirectory)
        {
            IReadOnlyCollection<int> remaining = LockingProcessDetector.GetRunningProcessIds(new[] { installDirectory });
            if (remaining.Count > 0)
            {
                // IOException is used so the check looks like a retryable file lock to the prompt.
                throw new IOException($"{remaining.Count} process(es) still running from {installDirectory}.");
            }
        }

        // Each process blocks in its own WaitForExit, consuming the remaining shared deadline (the
        // processes are waited on sequentially, so each gets only the leftover budget). Signals
        // non-waitable outcomes (access denied / no longer present) so the caller can pace-poll.
        private static bool WaitForLockersToExit(IReadOnlyCollection<int> lockers, bool bounded, int deadlineMs, Stopwatch stopwatch)
        {
            bool anyWaitable = false;
            foreach (int lockerPid in lockers)
            {
                using (Process lockerProcess = LockingProcessDetector.TryGetProcessById(lockerPid))
                {
                    if (lockerProcess == null)
                    {
                        continue;
                    }

                    int waitMs;
                    if (bounded)
                    {
                        long remaining = deadlineMs - stopwatch.ElapsedMilliseconds;
                        // Converts the leftover budget to a wait time and clamps it. Example:
                        // 120000 − 119800 elapsed → 200 ms; past the deadline → 0, which only
                        // checks.
                        waitMs = remaining <= 0 ? 0 : (int)Math.Min(remaining, int.MaxValue);
                    }
                    else
                    {
                        waitMs = -1; // wait indefinitely while Studio is the driver
                    }

                    if (WaitForProcessExit(lockerProcess, waitMs))
                    {
                        anyWaitable = true;
                    }
                }
            }

            return anyWaitable;
        }

        private static int GetExitWaitDeadlineMs()
        {
            // A Studio-driven update waits indefinitely for Studio to exit; otherwise the wait is bounded.
            if (IsStudioDrivenStagedUpdate())
            {
                // -1 means no deadline for the callers here.
                return -1;
            }

            // DefaultExitWaitSeconds is a number of seconds, not milliseconds.
            return DefaultExitWaitSeconds * 1000;
        }

        private static int GetBoundedExitWaitDeadlineMs()
        {
            return DefaultExitWaitSeconds * 1000;
        }

        /// <summary>
        /// Takes ownership of the process object and disposes it, even though the caller's using
        /// also disposes it. Returns false when the process cannot be queried, so the caller sleeps
        /// before polling again.
        /// </summary>
        private static bool WaitForProcessExit(Process process, int timeoutMs)
        {
            using (process)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.WaitForExit(timeoutMs);
                    }

                    return true;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True for install and both update-replace actions; all other actions count as neither an
        /// install nor an update.
        /// </summary>
        internal static bool IsInstallOrUpdate(LaunchAction plannedAction)
        {
            switch (plannedAction)
            {
                case LaunchAction.Install:
                case LaunchAction.UpdateReplace:
                    return true;

                default:
                    return plannedAction == LaunchAction.UpdateReplaceEmbedded;
            }
        }
    }
}
