/*
 * Lists the processes that hold a set of files open through one Restart Manager session: start a
 * session, register the files, read the affected-process list, then end the session. The session
 * is ended in a finally block, so it closes on every path once the start has succeeded. The
 * sequential structs mirror the native records that RmGetList fills, so their field order and
 * fixed string sizes must match the native layout. Each failure code or thrown exception is logged
 * and gives an empty list, never a partial one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Asks Windows Restart Manager which processes hold the given files open. Best effort: a
    /// failure is logged and gives an empty result.
    /// </summary>
    internal static class RestartManagerInterop
    {
        private const int ErrorSuccess = 0;
        /// <summary>
        /// RmGetList returns this when the array passed in is too small, and the needed size it
        /// reports then drives a retry.
        /// </summary>
        private const int ErrorMoreData = 234;

        /// <summary>CCH_RM_SESSION_KEY: the session key's length, without the terminating NUL.</summary>
        private const int SessionKeyLength = 32;
        private const int MaxAppNameLength = 255;
        private const int MaxServiceNameLength = 63;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            /// <summary>
            /// SizeConst counts characters including the terminating NUL, so a 255-character name
            /// fits in 256 chars.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxAppNameLength + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxServiceNameLength + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint sessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint sessionHandle, uint fileCount, string[] fileNames, uint applicationCount, RM_UNIQUE_PROCESS[] applications, uint serviceCount, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint sessionHandle, out uint processInfoNeeded, ref uint processInfoCount, [In, Out] RM_PROCESS_INFO[] affectedApps, ref uint rebootReasons);

        /// <summary>The processes that hold any of the files; no files means no session and an empty result.</summary>
        internal static IReadOnlyCollection<LockingProcessInfo> GetLockingProcesses(IReadOnlyCollection<string> files)
        {
            List<LockingProcessInfo> lockers = new List<LockingProcessInfo>();
            if (files == null || files.Count == 0)
                return lockers;

            try
            {
                // The key buffer holds 32 characters plus the NUL, and nothing reads the key after
                // the session starts.
                int error = RmStartSession(out uint session, 0, new StringBuilder(SessionKeyLength + 1));
                if (error != ErrorSuccess)
                {
                    InstallerDiagnostics.Log("RestartManager: RmStartSession failed with " + error + ".");
                    return lockers;
                }

                try
                {
                    // Only files are registered: the application and service counts are zero and
                    // their arrays null. ToArray copies the collection in its enumeration order.
                    error = RmRegisterResources(session, (uint)files.Count, files.ToArray(), 0, null, 0, null);
                    if (error != ErrorSuccess)
                    {
                        InstallerDiagnostics.Log("RestartManager: RmRegisterResources failed with " + error + ".");
                        return lockers;
                    }

                    // Starting with a null array and a count of 0 makes the first call report the
                    // needed size; if that call succeeds instead, count stays 0 and no entry is
                    // read.
                    RM_PROCESS_INFO[] processes = null;
                    uint count = 0;
                    uint rebootReasons = 0;
                    // The list can grow between the calls, so the buffer is grown until it fits.
                    while ((error = RmGetList(session, out uint needed, ref count, processes, ref rebootReasons)) == ErrorMoreData)
                    {
                        // Count must equal the new array's length, since RmGetList takes it as the
                        // capacity. For example, needed 3 gives an array of 3; if a fourth process
                        // appears before the next call, ErrorMoreData comes back and the array
                        // grows to 4.
                        processes = new RM_PROCESS_INFO[needed];
                        count = needed;
                    }

                    if (error != ErrorSuccess)
                    {
                        InstallerDiagnostics.Log("RestartManager: RmGetList failed with " + error + ".");
                        return lockers;
                    }

                    // On success count holds the number of entries written, so it bounds the loop
                    // rather than the array length.
                    for (int i = 0; i < count; i++)
                    {
                        // The process ID is paired with its converted start time, and together
                        // they identify the process even if the ID is reused.
                        lockers.Add(new LockingProcessInfo(
                            processes[i].Process.dwProcessId,
                            processes[i].strAppName,
                            ProcessIdentity.ToFileTimeUtc(processes[i].Process.ProcessStartTime)));
                    }
                }
                finally
                {
                    // Runs on every path after a successful start, including the early returns for
                    // failure codes.
                    RmEndSession(session);
                }
            }
            catch (Exception ex)
            {
                InstallerDiagnostics.Log("RestartManager: could not list the processes locking " + files.Count + " file(s): " + ex.Message);
                // Drops entries added before the exception, so the caller gets either the full
                // list or an empty one.
                lockers.Clear();
            }

            return lockers;
        }
    }
}
