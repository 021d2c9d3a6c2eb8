namespace GalsaNia.Shared
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Runtime.InteropServices; // DllImport
    using System.Security.Permissions;
    using System.Security.Principal; // WindowsIdentity, WindowsImpersonationContext
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Helper class to impersonate a user (or test whether we can impersonate a user)
    /// </summary>
    public class ImpersonationHelper : IDisposable
    {
        /// <summary>
        /// Specifies the type of logon operation to perform.
        /// </summary>
        public enum LogonType : uint
        {
#pragma warning disable 1591

            /// <summary>Interactive</summary>
            Interactive = 2,
            
            /// <summary>Network</summary>
            Network = 3,
            
            /// <summary>Batch</summary>
            Batch = 4,
            
            /// <summary>Service</summary>
            Service = 5,
            
            /// <summary>NetworkCleartext</summary>
            NetworkCleartext = 8,

            /// <summary>NewCredentials</summary>
            NewCredentials = 9
#pragma warning restore 1591
        }

        /// <summary>
        /// Specifies the logon provider to use for the logon operation.
        /// </summary>
        public enum LogonProvider : uint
        {
#pragma warning disable 1591
            /// <summary>Default</summary>
            Default = 0, // default for platform (use this!)
            
            /// <summary>WinNt35</summary>
            WinNt35 = 1,
            
            /// <summary>WinNt40</summary>
            WinNt40 = 2, // use the NTLM logon provider
            
            /// <summary>WinNt50</summary>
            WinNt50 = 3 // use the negotiate logon provider
#pragma warning restore 1591
        }

        private readonly string domain;

        private readonly string encryptedUserName;

        private readonly string encryptedPassword;

        private readonly LogonType logonType;

        private WindowsImpersonationContext impersonatedUser;

        private IntPtr tokenHandle;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImpersonationHelper"/> class.
        /// </summary>
        /// <param name="logonType">Type of logon to use.</param>
        /// <param name="userName">Encrypted user name.</param>
        /// <param name="domain">Domain.</param>
        /// <param name="password">Encrypted password.</param>
        public ImpersonationHelper(LogonType logonType, string userName, string domain, string password)
        {
            this.logonType = logonType;

            this.domain = string.IsNullOrEmpty(domain) ? "." : domain;

            this.encryptedUserName = userName;

            this.encryptedPassword = password;

            this.tokenHandle = new IntPtr(0);
        }

        /// <summary>
        /// Gets a value indicating whether currently impersonating.
        /// </summary>
        public bool Impersonating
        {
            get
            {
                return this.impersonatedUser != null;
            }
        }

        /// <summary>
        /// Using DllImport to import the Win32 LogonUser method.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="password">The password.</param>
        /// <param name="logonType">Type of the logon.</param>
        /// <param name="logonProvider">The logon provider.</param>
        /// <param name="token">Security token.</param>
        /// <returns>Non zero value indicating success.</returns>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int LogonUser(
            string userName,
            string domain,
            string password,
            LogonType logonType,
            LogonProvider logonProvider,
            ref IntPtr token);

        /// <summary>
        /// Using DllImport to import the Win32 CloseHandle method.
        /// </summary>
        /// <param name="handle">Handle to close.</param>
        /// <returns>True on success.</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Ends the impersonation and releases the token handle.
        /// </summary>
        public void Dispose()
        {
            this.EndImpersonation();
        }

        /// <summary>
        /// Impersonates the user with the supplied username and password.
        /// </summary>
        /// <param name="result">Result from the operation.</param>
        /// <returns>True if we successfully impersonated the user, otherwise false.</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public bool BeginImpersonation(out object result)
        {
            var success = false;

            try
            {
                string user = string.IsNullOrEmpty(this.encryptedUserName) ? string.Empty : EncryptionHelper.DecryptString(this.encryptedUserName);

                string pass = string.IsNullOrEmpty(this.encryptedPassword) ? string.Empty : EncryptionHelper.DecryptString(this.encryptedPassword);

                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass))
                {
                    if (LogonUser(
                        user,
                        this.domain,
                        pass,
                        this.logonType,
                        LogonProvider.Default,
                        ref this.tokenHandle) != 0)
                    {
                        WindowsIdentity id = new WindowsIdentity(this.tokenHandle);

                        this.impersonatedUser = id.Impersonate();

                        success = true;

                        result = null;
                    }
                    else
                    {
                        result = new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    result = new ArgumentException("empty or null user name");
                }
            }
            catch (Exception ex)
            {
                result = ex;
            }

            return success;
        }

        /// <summary>
        /// stop impersonating the user
        /// </summary>
        public void EndImpersonation()
        {
            try
            {
                if (this.impersonatedUser != null)
                {
                    this.impersonatedUser.Undo();
                    this.impersonatedUser.Dispose();
                    this.impersonatedUser = null;
                }

                if (this.tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(this.tokenHandle);
                    this.tokenHandle = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ImpersonationHelper.EndImpersonation() failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Impersonate the a windows user account by using the specified encrypted user name and password.
        /// </summary>
        /// <param name="logonType">Logon type</param>
        /// <param name="userName">Encrypted user name.</param>
        /// <param name="domain">Domain.</param>
        /// <param name="password">Encrypted Password.</param>
        /// <param name="result">Result from operation.</param>
        /// <returns>True if we can impersonate the credentials, otherwise false.</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static bool CanImpersonate(LogonType logonType, string userName, string domain, string password, out object result)
        {
            bool success;

            using (ImpersonationHelper helper = new ImpersonationHelper(logonType, userName, domain, password))
            {
                success = helper.BeginImpersonation(out result);
            }

            return success;
        }
    }
}
