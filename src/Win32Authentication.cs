/*
 * Checks a user name and password by attempting a Windows network logon through LogonUser. A
 * successful logon returns normally and its token is closed at once, because the token only proves
 * that the logon worked. A failed logon throws a Win32Exception holding the last Win32 error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace in_ad_sync_worker
{
    public static class Win32Authentication
    {
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        public static void AuthenticateUser(string user, string password, string domain)
        {
            if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out IntPtr token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            CloseHandle(token);
        }
    }
}
