using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Updater
{
    /// <summary>
    /// A process found by the Restart Manager to hold a file.
    /// </summary>
    public class RMProcessInfo
    {
        public int ProcessId { get; set; }

        public string AppName { get; set; }

        public string ServiceName { get; set; }
    }

    /// <summary>
    /// Finds the processes holding a file through the Windows Restart Manager (rstrtmgr.dll).
    /// </summary>
    public static class RMProcessHelper
    {
        private const int RmRebootReasonNone = 0;
        private const int CCH_RM_MAX_APP_NAME = 255;
        private const int CCH_RM_MAX_SVC_NAME = 63;
        private const int CCH_RM_SESSION_KEY = 32;
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;

            public APPTYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;

            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint pSessionHandle,
            uint nFiles, string[] rgsFilenames,
            uint nApplications, [In] RM_UNIQUE_PROCESS[] rgApplications,
            uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint pSessionHandle);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle,
            out uint pnProcInfoNeeded,
            ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            ref uint lpdwRebootReasons);

        /// <summary>
        /// Processes that hold the given file, keyed by process id.
        /// Returns an empty dictionary when nothing holds the file or when the Restart Manager
        /// is unavailable (e.g. Mono on Linux).
        /// </summary>
        public static Dictionary<int, RMProcessInfo> GetProcessByFile(string path)
        {
            var result = new Dictionary<int, RMProcessInfo>();
            if (string.IsNullOrEmpty(path))
            {
                return result;
            }

            try
            {
                uint handle;
                var key = new StringBuilder(CCH_RM_SESSION_KEY + 1);
                int res = RmStartSession(out handle, 0, key);
                if (res != ERROR_SUCCESS)
                {
                    return result;
                }

                try
                {
                    uint pnProcInfoNeeded;
                    uint pnProcInfo = 0;
                    uint lpdwRebootReasons = RmRebootReasonNone;

                    res = RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null);
                    if (res != ERROR_SUCCESS)
                    {
                        return result;
                    }

                    RM_PROCESS_INFO[] processInfo = null;
                    // The list can grow between the two calls, so retry while it reports more data.
                    for (int attempt = 0; attempt < 5; attempt++)
                    {
                        res = RmGetList(handle, out pnProcInfoNeeded, ref pnProcInfo, processInfo, ref lpdwRebootReasons);
                        if (res == ERROR_MORE_DATA)
                        {
                            processInfo = new RM_PROCESS_INFO[pnProcInfoNeeded];
                            pnProcInfo = pnProcInfoNeeded;
                            continue;
                        }
                        break;
                    }

                    if (res != ERROR_SUCCESS || processInfo == null)
                    {
                        return result;
                    }

                    for (int i = 0; i < pnProcInfo && i < processInfo.Length; i++)
                    {
                        var info = processInfo[i];
                        int pid = info.Process.dwProcessId;
                        if (!result.ContainsKey(pid))
                        {
                            result.Add(pid, new RMProcessInfo
                            {
                                ProcessId = pid,
                                AppName = string.IsNullOrEmpty(info.strAppName) ? null : info.strAppName,
                                ServiceName = string.IsNullOrEmpty(info.strServiceShortName) ? null : info.strServiceShortName
                            });
                        }
                    }
                }
                finally
                {
                    RmEndSession(handle);
                }
            }
            catch (DllNotFoundException)
            {
                // No Restart Manager on this platform: treat the file as not held.
            }
            catch (EntryPointNotFoundException)
            {
            }

            return result;
        }
    }
}
