/*
 * Finds the processes that keep files under given directories in use or run from them, and then
 * tries to end those processes. GetLockingProcesses merges two sources, keyed by PID. The first is
 * the lockers that RestartManagerInterop reports for the files LockedFileProber returns, kept only
 * when their creation time still matches. The second is a scan of every process whose executable
 * path lies under one of the directories. ProcessIdentity wraps kernel32 calls that open a
 * process, read its creation time, poll its exit state and read its image path, and it uses
 * creation time to tell a live process from a reused PID. ProcessLockCleanup takes the resulting
 * LockingProcessInfo list, keeps verified handles in WindowsLockingProcessTarget objects and kills
 * them normally, then retries with elevation for any that survive. It disposes every target when
 * it is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Collects locking processes and the processes running from install directories. It never
    /// kills anything itself; ProcessLockCleanup consumes its results.
    /// </summary>
    internal static class LockingProcessDetector
    {
        /// <summary>
        /// Restart Manager lockers are added first, so their app names and start times win, because
        /// AddProcess ignores a PID that is already present. The directory scan then adds the
        /// remaining processes with no Restart Manager name. When no usable directory is given,
        /// only the Restart Manager pass runs.
        /// </summary>
        internal static IReadOnlyCollection<LockingProcessInfo> GetLockingProcesses(params string[] directories)
        {
            // Keyed by PID so that a process found by both passes is reported once.
            Dictionary<int, LockingProcessInfo> processes = new Dictionary<int, LockingProcessInfo>();

            foreach (LockingProcessInfo locker in RestartManagerInterop.GetLockingProcesses(
                LockedFileProber.FindLockedFiles(directories)))
            {
                SafeProcessHandle handle;
                string identityFailureReason;
                // A locker without a recorded start time, or whose PID now has a different
                // creation time, is logged and dropped rather than reported under the wrong
                // process.
                if (!ProcessIdentity.TryOpenVerifiedProcess(
                    locker.ProcessId,
                    locker.ProcessStartTimeFileTimeUtc,
                    out handle,
                    out identityFailureReason))
                {
                    InstallerDiagnostics.Log(string.Format(
                        "RestartManager: skipped {0} because process identity could not be verified. {1}",
                        locker,
                        identityFailureReason));
                    continue;
                }

                // Keeping the verified handle open until AddProcess finishes stops Windows from
                // reusing the PID for another process in the meantime.
                using (handle)
                using (Process process = TryGetProcessById(locker.ProcessId))
                {
                    if (process != null)
                    {
                        AddProcess(
                            processes,
                            process,
                            handle,
                            locker.Name,
                            locker.ProcessStartTimeFileTimeUtc);
                    }
                }
            }

            // Each prefix ends with a separator. For example, "C:\Studio\" matches
            // "C:\Studio\bin\a.exe" but not "C:\StudioOld\a.exe".
            ISet<string> directoryPrefixes = BuildDirectoryPrefixes(directories);
            if (directoryPrefixes.Count > 0)
            {
                // Each Process from GetProcesses is disposed by the using block, whether it
                // matches or not.
                foreach (Process process in Process.GetProcesses())
                {
                    using (process)
                    {
                        long processStartTimeFileTimeUtc;
                        string imagePath;
                        SafeProcessHandle handle;
                        // Processes that cannot be opened, have already exited, or whose image
                        // path cannot be read fail the snapshot and are skipped.
                        if (!TryCaptureProcessSnapshot(
                            process,
                            out processStartTimeFileTimeUtc,
                            out imagePath,
                            out handle))
                        {
                            continue;
                        }

                        using (handle)
                        {
                            if (!directoryPrefixes.Any(prefix => IsPathUnderDirectory(imagePath, prefix)))
                                continue;

                            // The creation time captured here is stored with the entry so that
                            // cleanup can verify the same process before killing it.
                            AddProcess(
                                processes,
                                process,
                                handle,
                                null,
                                processStartTimeFileTimeUtc);
                        }
                    }
                }
            }

            return processes.Values.ToArray();
        }

        /// <summary>
        /// Runs the same directory scan as GetLockingProcesses but returns only PIDs. It rechecks
        /// exit after the path match, and an empty or null directory list yields an empty set
        /// without enumerating processes.
        /// </summary>
        internal static IReadOnlyCollection<int> GetRunningProcessIds(IEnumerable<string> directories)
        {
            HashSet<int> processes = new HashSet<int>();

            ISet<string> directoryPrefixes = BuildDirectoryPrefixes(directories);
            if (directoryPrefixes.Count == 0)
                return processes;

            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    string imagePath;
                    SafeProcessHandle handle;
                    long processStartTimeFileTimeUtc;
                    if (!TryCaptureProcessSnapshot(
                        process,
                        out processStartTimeFileTimeUtc,
                        out imagePath,
                        out handle))
                    {
                        continue;
                    }

                    using (handle)
                    {
                        if (!directoryPrefixes.Any(prefix => IsPathUnderDirectory(imagePath, prefix)))
                            continue;

                        bool hasExited;
                        string exitFailureReason;
                        // Only a successful query that reports an exit removes the PID. If the
                        // exit state cannot be read, the process is still counted as running.
                        if (ProcessIdentity.TryHasExited(handle, out hasExited, out exitFailureReason) &&
                            hasExited)
                        {
                            continue;
                        }

                        processes.Add(process.Id);
                    }
                }
            }

            return processes;
        }

        /// <summary>
        /// Builds a case-insensitive prefix set. Null lists and blank entries contribute nothing,
        /// and any entry whose normalization throws is logged and skipped, so one bad path does not
        /// abort the scan.
        /// </summary>
        private static ISet<string> BuildDirectoryPrefixes(IEnumerable<string> directories)
        {
            HashSet<string> prefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (directories == null)
                return prefixes;

            foreach (string directory in directories)
            {
                if (string.IsNullOrWhiteSpace(directory))
                    continue;

                try
                {
                    prefixes.Add(NormalizeDirectoryPrefix(directory));
                }
                catch (Exception exception)
                {
                    InstallerDiagnostics.Log("Blocking-process scan skipped directory '" + directory + "'. " + exception.Message);
                }
            }

            return prefixes;
        }

        /// <summary>
        /// Trims the path with StudioInstallPaths.TrimTrailingSeparators, resolves it to a full
        /// path, trims it again and appends exactly one separator. This keeps the prefix test on
        /// whole directory names.
        /// </summary>
        internal static string NormalizeDirectoryPrefix(string directory)
        {
            string normalized = StudioInstallPaths.TrimTrailingSeparators(Path.GetFullPath(StudioInstallPaths.TrimTrailingSeparators(directory)));
            return normalized + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// On success the caller owns the returned handle and must dispose it. On every failure
        /// path the handle is disposed and the out value is null. InvalidOperationException, such
        /// as from reading Id on a process that is gone, is treated as a failure.
        /// </summary>
        private static bool TryCaptureProcessSnapshot(
            Process process,
            out long startTimeFileTimeUtc,
            out string imagePath,
            out SafeProcessHandle handle)
        {
            startTimeFileTimeUtc = 0;
            imagePath = null;
            handle = null;

            try
            {
                string failureReason;
                if (!ProcessIdentity.TryCaptureProcessIdentity(process.Id, out startTimeFileTimeUtc, out handle, out failureReason))
                    return false;

                bool hasExited;
                // A failed exit query does not reject the process; only a confirmed exit does.
                if (ProcessIdentity.TryHasExited(handle, out hasExited, out failureReason) &&
                    hasExited)
                {
                    handle.Dispose();
                    handle = null;
                    return false;
                }

                if (ProcessIdentity.TryGetImagePath(handle, out imagePath, out failureReason))
                    return true;
            }
            catch (InvalidOperationException)
            {
            }

            // Reached both when the image path cannot be read and after a caught exception, so a
            // handle opened earlier is released in either case.
            if (handle != null)
                handle.Dispose();
            handle = null;
            return false;
        }

        /// <summary>
        /// GetFullPath resolves relative segments before the ordinal, case-insensitive prefix
        /// comparison. A blank image path never matches.
        /// </summary>
        private static bool IsPathUnderDirectory(string imagePath, string normalizedDirectoryPrefix)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
                return false;

            string fullImagePath = Path.GetFullPath(imagePath);
            return fullImagePath.StartsWith(normalizedDirectoryPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first entry for a PID wins. Access-denied results (native code 5 or
        /// UnauthorizedAccessException) are assumed to mean the process is still running and it is
        /// kept. Other Win32 or NotSupported errors are logged and the process is skipped.
        /// InvalidOperationException skips it silently.
        /// </summary>
        private static void AddProcess(
            IDictionary<int, LockingProcessInfo> processes,
            Process process,
            SafeProcessHandle handle,
            string restartManagerAppName = null,
            long? processStartTimeFileTimeUtc = null)
        {
            int processId = process.Id;
            if (processes.ContainsKey(processId))
                return;

            bool hasExited;
            try
            {
                hasExited = process.HasExited;
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 5)
            {
                InstallerDiagnostics.Log(string.Format("Process lookup could not query exit state for PID {0} due to access denied. Assuming process is running.", processId));
                hasExited = false;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                InstallerDiagnostics.Log(string.Format("Process lookup skipped while checking exit state for PID {0}. Code={1}, Message={2}", processId, exception.NativeErrorCode, exception.Message));
                return;
            }
            catch (UnauthorizedAccessException exception)
            {
                InstallerDiagnostics.Log(string.Format("Process lookup could not query exit state for PID {0} because access was denied. Assuming process is running. {1}", processId, exception.Message));
                hasExited = false;
            }
            catch (NotSupportedException exception)
            {
                InstallerDiagnostics.Log(string.Format("Process lookup skipped while checking exit state for PID {0}. {1}", processId, exception.Message));
                return;
            }
            catch (InvalidOperationException)
            {
                return;
            }

            // A process that has already exited could not be holding anything, so it is not
            // reported.
            if (hasExited)
                return;

            string processName = TryGetProcessName(process, processId);
            // When the name cannot be read, the retained handle decides between a process that
            // really exited, which is dropped, and one that is only unreadable, which is kept
            // under a placeholder name.
            if (processName == null)
            {
                bool identityHasExited;
                string identityFailureReason;
                if (ProcessIdentity.TryHasExited(handle, out identityHasExited, out identityFailureReason) &&
                    identityHasExited)
                {
                    InstallerDiagnostics.Log(string.Format(
                        "Process lookup skipped because PID {0} exited during lookup.",
                        processId));
                    return;
                }

                // For example, PID 4120 becomes "PID 4120".
                processName = string.Format("PID {0}", processId);
            }

            string friendlyName = TryGetFriendlyProcessName(process, processName, restartManagerAppName);
            // Both callers pass a start time: the first pass after verification has required one,
            // and the scan captures one, so these entries can be verified again during cleanup.
            processes[processId] = new LockingProcessInfo(
                processId,
                StripExecutableExtension(friendlyName),
                processStartTimeFileTimeUtc);
        }

        /// <summary>
        /// Picks the first non-blank source in this order: the Restart Manager app name, the main
        /// window title, the executable's product name, its file description, and then the process
        /// name. An exception from any source just moves on to the next one.
        /// </summary>
        private static string TryGetFriendlyProcessName(Process process, string processName, string restartManagerAppName = null)
        {
            if (!string.IsNullOrWhiteSpace(restartManagerAppName))
                return restartManagerAppName.Trim();

            try
            {
                string mainWindowTitle = process.MainWindowTitle;
                if (!string.IsNullOrWhiteSpace(mainWindowTitle))
                    return mainWindowTitle.Trim();
            }
            catch (Exception)
            {
            }

            try
            {
                string processPath = process.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(processPath))
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(processPath);
                    string productName = versionInfo.ProductName?.Trim();
                    if (!string.IsNullOrWhiteSpace(productName))
                        return productName;

                    string fileDescription = versionInfo.FileDescription?.Trim();
                    if (!string.IsNullOrWhiteSpace(fileDescription))
                        return fileDescription;
                }
            }
            catch (Exception)
            {
            }

            return processName;
        }

        /// <summary>
        /// Trims the name and removes a trailing ".exe" in any case. For example, "Studio.exe"
        /// becomes "Studio" and "APP.EXE" becomes "APP", while a bare ".exe" (length 4) is kept as
        /// is.
        /// </summary>
        private static string StripExecutableExtension(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;

            string trimmed = name.Trim();
            if (trimmed.Length > 4 && trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring(0, trimmed.Length - 4);

            return trimmed;
        }

        /// <summary>
        /// Returns null for a blank name or any of the caught exceptions. Only
        /// InvalidOperationException is swallowed without logging.
        /// </summary>
        private static string TryGetProcessName(Process process, int processId)
        {
            try
            {
                string processName = process.ProcessName;
                if (!string.IsNullOrWhiteSpace(processName))
                    return processName;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                InstallerDiagnostics.Log(string.Format("Unable to read process name for PID {0}. Code={1}, Message={2}", processId, exception.NativeErrorCode, exception.Message));
            }
            catch (UnauthorizedAccessException exception)
            {
                InstallerDiagnostics.Log(string.Format("Access denied while reading process name for PID {0}. {1}", processId, exception.Message));
            }
            catch (NotSupportedException exception)
            {
                InstallerDiagnostics.Log(string.Format("Process name is not available for PID {0}. {1}", processId, exception.Message));
            }
            catch (InvalidOperationException)
            {
            }

            return null;
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, which this maps to
        /// null. The caller owns and disposes any Process returned.
        /// </summary>
        internal static Process TryGetProcessById(int processId)
        {
            try
            {
                return Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Immutable description of one locking process. The start time is in UTC FILETIME ticks and is
    /// null when unknown, and cleanup rejects entries without it.
    /// </summary>
    internal sealed class LockingProcessInfo
    {
        internal LockingProcessInfo(int processId, string name, long? processStartTimeFileTimeUtc)
        {
            ProcessId = processId;
            Name = name;
            ProcessStartTimeFileTimeUtc = processStartTimeFileTimeUtc;
        }

        internal int ProcessId { get; }

        internal string Name { get; }

        internal long? ProcessStartTimeFileTimeUtc { get; }

        public override string ToString()
        {
            // For example, "Studio (PID 4120)"; this is the text used in log lines.
            return string.Format("{0} (PID {1})", Name, ProcessId);
        }
    }

    /// <summary>
    /// Thin kernel32 wrappers. Each Try method reports failure through failureReason, which carries
    /// the Win32 code and message. Any handle it returns belongs to the caller.
    /// </summary>
    internal static class ProcessIdentity
    {
        /// <summary>
        /// Buffer capacity, in characters, for the image path query.
        /// </summary>
        private const int NativeMaxPath = 32767;
        /// <summary>
        /// Wait results that TryHasExited accepts as a definite answer; any other result counts as
        /// a failed query.
        /// </summary>
        private const uint ProcessWaitObject0 = 0;
        private const uint ProcessWaitTimeout = 258;
        private const int ProcessQueryAccess = 0x101000;

        /// <summary>
        /// SetLastError lets FormatLastWin32Error read the error code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(
            SafeProcessHandle processHandle,
            out FILETIME creationTime,
            out FILETIME exitTime,
            out FILETIME kernelTime,
            out FILETIME userTime);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(
            SafeProcessHandle processHandle,
            int flags,
            StringBuilder executablePath,
            ref int size);

        /// <summary>
        /// Works in this order: it fails without opening anything if no expected time is given,
        /// then opens the process, reads its creation time and compares the two. It disposes the
        /// handle on each failure, and on success the caller owns the handle.
        /// </summary>
        internal static bool TryOpenVerifiedProcess(
            int processId,
            long? expectedStartTimeFileTimeUtc,
            out SafeProcessHandle handle,
            out string failureReason)
        {
            handle = null;

            if (!expectedStartTimeFileTimeUtc.HasValue)
            {
                failureReason = "creation time identity is unavailable";
                return false;
            }

            if (!TryOpenProcess(
                processId,
                out handle,
                out failureReason))
            {
                return false;
            }

            long actualStartTimeFileTimeUtc;
            if (!TryGetCreationTimeFileTimeUtc(handle, out actualStartTimeFileTimeUtc, out failureReason))
            {
                handle.Dispose();
                handle = null;
                return false;
            }

            // A different creation time means the PID now belongs to another process, which must
            // not be reported or killed in place of the one that was seen.
            if (actualStartTimeFileTimeUtc != expectedStartTimeFileTimeUtc.Value)
            {
                failureReason = string.Format(
                    "creation time mismatch. Expected={0}, Actual={1}.",
                    expectedStartTimeFileTimeUtc.Value,
                    actualStartTimeFileTimeUtc);
                handle.Dispose();
                handle = null;
                return false;
            }

            failureReason = null;
            return true;
        }

        /// <summary>
        /// Like TryOpenVerifiedProcess, but it records the creation time instead of comparing it.
        /// This is how the directory scan first learns a process's identity.
        /// </summary>
        internal static bool TryCaptureProcessIdentity(
            int processId,
            out long startTimeFileTimeUtc,
            out SafeProcessHandle handle,
            out string failureReason)
        {
            startTimeFileTimeUtc = 0;

            if (!TryOpenProcess(
                processId,
                out handle,
                out failureReason))
            {
                return false;
            }

            if (TryGetCreationTimeFileTimeUtc(handle, out startTimeFileTimeUtc, out failureReason))
                return true;

            handle.Dispose();
            handle = null;
            return false;
        }

        /// <summary>
        /// The size value goes in as the buffer capacity and comes back as the number of characters
        /// written. Flag 0 asks for the Win32 path format.
        /// </summary>
        internal static bool TryGetImagePath(SafeProcessHandle handle, out string imagePath, out string failureReason)
        {
            int size = NativeMaxPath;
            StringBuilder buffer = new StringBuilder(size);
            if (!QueryFullProcessImageName(handle, 0, buffer, ref size))
            {
                imagePath = null;
                failureReason = FormatLastWin32Error("QueryFullProcessImageName");
                return false;
            }

            imagePath = buffer.ToString();
            failureReason = null;
            return true;
        }

        /// <summary>
        /// A zero timeout polls without blocking. A signaled result means exited, and a timeout
        /// means still running. Anything else returns false with hasExited false, so callers treat
        /// it as "not known to have exited".
        /// </summary>
        internal static bool TryHasExited(SafeProcessHandle handle, out bool hasExited, out string failureReason)
        {
            uint waitResult = WaitForSingleObject(handle, 0);
            hasExited = waitResult == ProcessWaitObject0;
            if (hasExited || waitResult == ProcessWaitTimeout)
            {
                failureReason = null;
                return true;
            }

            failureReason = FormatLastWin32Error("WaitForSingleObject");
            return false;
        }

        internal static long ToFileTimeUtc(FILETIME fileTime)
        {
            // The low part is cast through uint so a value with its top bit set is not
            // sign-extended. For example, high 1 and low 0xFFFFFFFF give 4294967296 + 4294967295 =
            // 8589934591, whereas without the cast the OR would produce -1.
            return ((long)(uint)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime;
        }

        private static bool TryOpenProcess(int processId, out SafeProcessHandle handle, out string failureReason)
        {
            // On failure OpenProcess comes back as an invalid handle, so IsInvalid is the failure
            // test.
            handle = OpenProcess(ProcessQueryAccess, false, processId);
            if (handle != null && !handle.IsInvalid)
            {
                failureReason = null;
                return true;
            }

            // The error is formatted before the handle is disposed, so the code shown is the one
            // OpenProcess set.
            failureReason = FormatLastWin32Error("OpenProcess");
            if (handle != null)
                handle.Dispose();
            handle = null;
            return false;
        }

        private static bool TryGetCreationTimeFileTimeUtc(
            SafeProcessHandle handle,
            out long startTimeFileTimeUtc,
            out string failureReason)
        {
            startTimeFileTimeUtc = 0;
            FILETIME creationTime;
            FILETIME exitTime;
            FILETIME kernelTime;
            FILETIME userTime;
            if (!GetProcessTimes(handle, out creationTime, out exitTime, out kernelTime, out userTime))
            {
                failureReason = FormatLastWin32Error("GetProcessTimes");
                return false;
            }

            startTimeFileTimeUtc = ToFileTimeUtc(creationTime);
            failureReason = null;
            return true;
        }

        /// <summary>
        /// Must run right after the failed P/Invoke, because later calls can replace the thread's
        /// last-error value.
        /// </summary>
        private static string FormatLastWin32Error(string operation)
        {
            int error = Marshal.GetLastWin32Error();
            System.ComponentModel.Win32Exception exception = new System.ComponentModel.Win32Exception(error);
            return string.Format("{0} failed. Code={1}, Message={2}", operation, error, exception.Message);
        }
    }

    /// <summary>
    /// Escalates in stages: a normal kill, a recheck, then a kill with administrator rights, then a
    /// final recheck.
    /// </summary>
    internal static class ProcessLockCleanup
    {
        /// <summary>
        /// Per-process wait after a normal kill; the elevated limit covers the whole taskkill run,
        /// including the time a UAC prompt is waiting.
        /// </summary>
        private const int ProcessKillWaitMs = 5000;
        private const int ElevatedKillWaitMs = 30000;

        /// <summary>
        /// Does nothing for a null or empty list. Every retained target is disposed in the finally
        /// block, including after an early return or an exception.
        /// </summary>
        internal static void CloseLockingProcesses(IReadOnlyCollection<LockingProcessInfo> lockers)
        {
            if (lockers == null || lockers.Count == 0)
                return;

            List<WindowsLockingProcessTarget> processes = new List<WindowsLockingProcessTarget>();
            try
            {
                int currentProcessId;
                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    currentProcessId = currentProcess.Id;
                }

                // Groups by PID so each process is handled once, preferring an entry with a start
                // time, because verification rejects entries without one.
                foreach (LockingProcessInfo locker in lockers.Where(locker => locker != null)
                    .GroupBy(locker => locker.ProcessId)
                    .Select(SelectCleanupCandidate))
                {
                    // The installer's own PID is skipped, so it never kills itself.
                    if (locker.ProcessId == currentProcessId)
                        continue;

                    string identityFailureReason;
                    WindowsLockingProcessTarget process = TryRetainVerifiedProcess(locker, out identityFailureReason);
                    if (process == null)
                    {
                        InstallerDiagnostics.Log(string.Format(
                            "SwapLockPrompt: skipped {0} for cleanup because process identity could not be verified. {1}",
                            locker,
                            identityFailureReason));
                        continue;
                    }

                    processes.Add(process);
                }

                // Nothing survived verification, so there is nothing to kill or log.
                if (processes.Count == 0)
                    return;

                InstallerDiagnostics.Log("SwapLockPrompt: lock cleanup started for [" +
                    InstallerDiagnostics.FormatApplicationList(processes.Select(process => process.Info.ToString())) +
                    "].");

                // The normal kill runs first; elevation is attempted only for targets that are
                // still alive afterwards.
                TryKillProcesses(processes);
                List<WindowsLockingProcessTarget> remainingAfterKill = GetRemainingProcesses(processes);
                if (remainingAfterKill.Count == 0)
                {
                    InstallerDiagnostics.Log("SwapLockPrompt: no retained targets remain after non-elevated process termination; retrying the file operation.");
                    return;
                }

                TryForceKillProcessesElevated(remainingAfterKill);
                List<WindowsLockingProcessTarget> remainingAfterForce = GetRemainingProcesses(remainingAfterKill);
                if (remainingAfterForce.Count == 0)
                {
                    InstallerDiagnostics.Log("SwapLockPrompt: no retained targets remain after elevated process termination; retrying the file operation.");
                    return;
                }

                InstallerDiagnostics.Log("SwapLockPrompt: lock cleanup failed. Remaining processes: [" +
                    InstallerDiagnostics.FormatApplicationList(remainingAfterForce.Select(process => process.Info.ToString())) +
                    "]");
            }
            finally
            {
                foreach (WindowsLockingProcessTarget process in processes)
                    process.Dispose();
            }
        }

        /// <summary>
        /// For example, if PID 10 appears first with no start time and then with one, the second
        /// entry is chosen. If none of the entries has a start time, the first is used.
        /// </summary>
        private static LockingProcessInfo SelectCleanupCandidate(IEnumerable<LockingProcessInfo> lockers)
        {
            return lockers.FirstOrDefault(locker => locker.ProcessStartTimeFileTimeUtc.HasValue) ?? lockers.First();
        }

        /// <summary>
        /// A target whose exit state cannot be read is kept, so the next stage still tries it and
        /// the final log lists it.
        /// </summary>
        private static List<WindowsLockingProcessTarget> GetRemainingProcesses(
            IEnumerable<WindowsLockingProcessTarget> processes)
        {
            List<WindowsLockingProcessTarget> remaining = new List<WindowsLockingProcessTarget>();

            foreach (WindowsLockingProcessTarget process in processes)
            {
                try
                {
                    if (process.HasExited)
                        continue;
                }
                catch (Exception exception) when (exception is InvalidOperationException ||
                                                  exception is NotSupportedException ||
                                                  exception is UnauthorizedAccessException ||
                                                  exception is System.ComponentModel.Win32Exception)
                {
                    InstallerDiagnostics.Log(string.Format(
                        "SwapLockPrompt: could not check whether {0} exited; keeping it for cleanup. {1}",
                        process.Info,
                        exception.Message));
                }

                remaining.Add(process);
            }

            return remaining;
        }

        /// <summary>
        /// Kills each live target and waits up to ProcessKillWaitMs for it. A failure is logged and
        /// the loop moves on to the rest.
        /// </summary>
        private static void TryKillProcesses(IEnumerable<WindowsLockingProcessTarget> processes)
        {
            foreach (WindowsLockingProcessTarget process in processes)
            {
                LockingProcessInfo locker = process.Info;

                try
                {
                    if (process.HasExited)
                        continue;

                    process.Kill();
                    bool exited = process.WaitForExit(ProcessKillWaitMs);
                    InstallerDiagnostics.Log(string.Format("SwapLockPrompt: Kill requested for {0}, exited={1}.", locker, exited));
                }
                catch (Exception exception) when (exception is InvalidOperationException ||
                                                  exception is NotSupportedException ||
                                                  exception is UnauthorizedAccessException ||
                                                  exception is System.ComponentModel.Win32Exception)
                {
                    InstallerDiagnostics.Log(string.Format("SwapLockPrompt: Kill failed for {0}. {1}", locker, exception.Message));
                }
            }
        }

        /// <summary>
        /// An installer that already runs as administrator retries the in-process kill with those
        /// rights. Otherwise it launches taskkill through a UAC prompt.
        /// </summary>
        private static void TryForceKillProcessesElevated(IReadOnlyCollection<WindowsLockingProcessTarget> processes)
        {
            if (IsCurrentProcessElevated())
            {
                InstallerDiagnostics.Log("SwapLockPrompt: installer already elevated; retrying force kill without UAC prompt.");
                TryKillProcesses(processes);
                return;
            }

            string elevatedLockCleanupResult;
            if (TryRunElevatedTaskKill(
                processes.Select(process => process.Info).ToArray(),
                ElevatedKillWaitMs,
                out elevatedLockCleanupResult))
            {
                InstallerDiagnostics.Log("SwapLockPrompt: " + elevatedLockCleanupResult);
            }
            else
            {
                InstallerDiagnostics.Log("SwapLockPrompt: elevated lock cleanup skipped. " + elevatedLockCleanupResult);
            }
        }

        /// <summary>
        /// On success the Process and the verified handle pass to the new target. Nulling the
        /// locals keeps the finally block from disposing objects the target now owns. If the PID
        /// vanished, both are disposed.
        /// </summary>
        private static WindowsLockingProcessTarget TryRetainVerifiedProcess(LockingProcessInfo locker, out string failureReason)
        {
            SafeProcessHandle handle;
            if (!ProcessIdentity.TryOpenVerifiedProcess(
                locker.ProcessId,
                locker.ProcessStartTimeFileTimeUtc,
                out handle,
                out failureReason))
            {
                return null;
            }

            Process process = null;
            try
            {
                process = Process.GetProcessById(locker.ProcessId);
                WindowsLockingProcessTarget target = new WindowsLockingProcessTarget(locker, process, handle);
                process = null;
                handle = null;
                failureReason = null;
                return target;
            }
            catch (ArgumentException)
            {
                failureReason = "process exited after identity verification";
                return null;
            }
            finally
            {
                process?.Dispose();
                handle?.Dispose();
            }
        }

        /// <summary>
        /// Checks whether the current token is in the built-in Administrators role.
        /// </summary>
        private static bool IsCurrentProcessElevated()
        {
            using (System.Security.Principal.WindowsIdentity identity =
                System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                System.Security.Principal.WindowsPrincipal principal =
                    new System.Security.Principal.WindowsPrincipal(identity);

                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Builds one command line for all PIDs, for example "/c taskkill /F /PID 10 /PID 22".
        /// UseShellExecute is needed for the runas verb. A timeout still returns true, reported as
        /// "&lt;timeout&gt;", because the caller rechecks each target anyway.
        /// </summary>
        private static bool TryRunElevatedTaskKill(
            IReadOnlyCollection<LockingProcessInfo> lockers,
            int waitMilliseconds,
            out string result)
        {
            string taskKillArguments = string.Join(" ", lockers.Select(process =>
                string.Format("/PID {0}", process.ProcessId)));
            string cmdArguments = "/c taskkill /F " + taskKillArguments;

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                Arguments = cmdArguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                using (Process elevatedProcess = Process.Start(startInfo))
                {
                    if (elevatedProcess == null)
                    {
                        result = "elevated lock cleanup process did not start.";
                        return false;
                    }

                    bool exited = elevatedProcess.WaitForExit(waitMilliseconds);
                    result = string.Format("elevated lock cleanup exit. Exited={0}, ExitCode={1}.", exited,
                        exited ? elevatedProcess.ExitCode.ToString() : "<timeout>");
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // A UAC cancel (native code 1223) counts as handled, because the caller goes on to
                // check which targets are gone.
                result = "user denied elevated lock cleanup via UAC; retrying the operation with whatever was released.";
                return true;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                result = string.Format("failed to start elevated lock cleanup. Code={0}, Message={1}", exception.NativeErrorCode, exception.Message);
                return false;
            }
            catch (InvalidOperationException exception)
            {
                result = "failed to execute elevated lock cleanup. " + exception.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Holds a verified Process together with its open handle. The held handle keeps the PID from
    /// being reused for as long as the target exists, and Dispose releases both.
    /// </summary>
    internal sealed class WindowsLockingProcessTarget : IDisposable
    {
        private readonly Process process;
        private readonly SafeProcessHandle retainedHandle;

        public WindowsLockingProcessTarget(LockingProcessInfo info, Process process, SafeProcessHandle retainedHandle)
        {
            Info = info;
            this.process = process;
            this.retainedHandle = retainedHandle;
        }

        public LockingProcessInfo Info { get; }

        /// <summary>
        /// Checks the retained handle first. If that does not confirm an exit, it falls back to
        /// Process.HasExited, which can throw; callers catch those exceptions.
        /// </summary>
        public bool HasExited
        {
            get
            {
                bool hasExited;
                string failureReason;
                if (ProcessIdentity.TryHasExited(retainedHandle, out hasExited, out failureReason) &&
                    hasExited)
                {
                    return true;
                }

                return process.HasExited;
            }
        }

        public void Kill()
        {
            process.Kill();
        }

        public bool WaitForExit(int milliseconds)
        {
            return process.WaitForExit(milliseconds);
        }

        /// <summary>
        /// The target owns both objects, so disposing the list in CloseLockingProcesses releases
        /// every handle it retained.
        /// </summary>
        public void Dispose()
        {
            process.Dispose();
            retainedHandle.Dispose();
        }
    }
}
