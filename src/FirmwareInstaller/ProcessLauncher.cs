/*
 * Starts a command line as the user signed in at the console, using that user's elevated token
 * where one exists. The caller must itself run as LocalSystem, which IsRunningAsSystem reports.
 * The launch takes the console session's user token and swaps in its linked token if one is
 * available. It duplicates that token as a primary token, builds the user's environment from it
 * and hands both to CreateProcessAsUser. It returns false at the first failing step and true once
 * the process starts, without waiting for it, and a finally block frees whatever it obtained.
 */
namespace IXVEVO.FirmwareInstaller
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;

    /// <summary>
    /// Starts processes in the active console user's session with that user's elevated token (needs SYSTEM).
    /// </summary>
    public static class ProcessLauncher
    {
        private const int TOKEN_LINKED_TOKEN = 19;
        private const int SECURITY_IMPERSONATION = 2;
        private const int TOKEN_PRIMARY = 1;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        public static bool IsRunningAsSystem()
        {
            return WindowsIdentity.GetCurrent().IsSystem;
        }

        public static bool LaunchProcessAsActiveUserWithAdminRights(string commandLine)
        {
            // All handles start at zero so the finally block closes only those actually obtained.
            IntPtr userToken = IntPtr.Zero;
            IntPtr linkedToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                // Fails when no user is signed in at the console or when the caller lacks the
                // LocalSystem rights that WTSQueryUserToken needs.
                if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out userToken))
                {
                    return false;
                }

                // The linked token is the elevated half of a split (UAC) token; not every user has one.
                int length;
                // The linked-token information is a single handle, so it is marshalled straight
                // into an IntPtr of IntPtr.Size bytes.
                if (!GetTokenInformation(userToken, TOKEN_LINKED_TOKEN, out linkedToken, IntPtr.Size, out length))
                {
                    // Cleared on failure so the user token is used instead and the finally block
                    // never closes a value the call did not set.
                    linkedToken = IntPtr.Zero;
                }

                IntPtr sourceToken = linkedToken != IntPtr.Zero ? linkedToken : userToken;
                // CreateProcessAsUser needs a primary token, so the chosen token is duplicated as
                // one; the || skips building the environment when duplication fails, and either
                // failure returns false, leaving cleanup to finally.
                if (!DuplicateTokenEx(sourceToken, MAXIMUM_ALLOWED, IntPtr.Zero, SECURITY_IMPERSONATION, TOKEN_PRIMARY, out primaryToken)
                    || !CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    return false;
                }

                STARTUPINFO startupInfo = new STARTUPINFO();
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // Names the interactive window station and desktop so the process's windows appear
                // on the user's screen.
                startupInfo.lpDesktop = "winsta0\\default";
                PROCESS_INFORMATION processInfo;
                // The command line is passed in a StringBuilder because CreateProcessAsUserW may
                // write into that buffer; with no application name, the first token of the command
                // line names the program, and a null directory gives the child this process's
                // current directory.
                if (!CreateProcessAsUser(primaryToken, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT, environment, null, ref startupInfo, out processInfo))
                {
                    return false;
                }

                // The process and thread handles are closed at once because nothing waits on the
                // process; closing them does not end it.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
                return true;
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }

                foreach (IntPtr handle in new[] { primaryToken, linkedToken, userToken })
                {
                    if (handle != IntPtr.Zero)
                    {
                        CloseHandle(handle);
                    }
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int tokenInformationClass, out IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);
    }
}
