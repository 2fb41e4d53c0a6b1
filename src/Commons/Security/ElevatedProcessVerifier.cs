/*
 * Reports whether a process runs elevated by opening its access token for query and reading the
 * TokenElevation value through the Windows token API. Any failure gives false.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class ElevatedProcessVerifier
    {
        private const uint TOKEN_QUERY = 0x0008;
        private const int TOKEN_ELEVATION = 20;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public static bool IsProcessElevated(Process process)
        {
            try
            {
                // process.Handle throws for an exited process or one whose handle cannot be
                // opened, which lands in the catch and returns false.
                if (!OpenProcessToken(process.Handle, TOKEN_QUERY, out IntPtr token))
                    return false;
                try
                {
                    // The elevation value is a 4-byte integer and nonzero means elevated. A failed
                    // call also gives false.
                    return GetTokenInformation(token, TOKEN_ELEVATION, out int elevated, sizeof(int), out int _) && elevated != 0;
                }
                finally
                {
                    // The token is closed even when the query fails, so no handle is left open.
                    CloseHandle(token);
                }
            }
            catch (Exception)
            {
                // No token API here (Mono).
                return false;
            }
        }
    }
}
