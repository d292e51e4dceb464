/*
 * Signs a domain account on to Windows through advapi32's LogonUser with a network logon and the
 * default provider. It returns the logon token, which the caller closes with CloseHandle, or
 * IntPtr.Zero on failure.
 */
using System;
using System.Runtime.InteropServices;

namespace RenvoVio.TorveLio.Security.Native
{
    /// <summary>
    /// Windows logon of a domain account.
    /// </summary>
    internal static class NativeMethods
    {
        private const int Logon32LogonNetwork = 3;
        private const int Logon32ProviderDefault = 0;

        /// <summary>
        /// SetLastError keeps the failure code readable through Marshal.GetLastWin32Error right
        /// after a false result.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The logon token, or IntPtr.Zero when the logon fails.
        /// </summary>
        internal static IntPtr LogonUser(string userName, string password, string domain)
        {
            // The public overload takes the password before the domain, and this call reorders
            // them into LogonUser's order.
            return LogonUser(userName, domain, password, Logon32LogonNetwork, Logon32ProviderDefault, out var token) ? token : IntPtr.Zero;
        }
    }
}
