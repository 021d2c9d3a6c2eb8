/*
 * Reports whether the registry marks .NET Framework 3.5 as installed, and returns false on any
 * failure.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace GalsaNia.Shared
{
    public static class NetFrameworkVersionChecker
    {
        public static bool IsNet35Installed
        {
            get
            {
                var result = false;
                try
                {
                    // Opens the key read-only under HKEY_LOCAL_MACHINE; a missing key yields null,
                    // and the property then returns false.
                    var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5",
                                           RegistryKeyPermissionCheck.ReadSubTree,
                                           RegistryRights.ExecuteKey);
                    if (ndpKey != null)
                    {
                        // The checks run in this order so that each guards the next: GetValueKind
                        // is only asked about a value that exists, and the int cast only runs on a
                        // DWORD.
                        if ((ndpKey.GetValue("Install") != null) && 
                            (ndpKey.GetValueKind("Install") == RegistryValueKind.DWord) &&
                            ((int)ndpKey.GetValue("Install") != 0))
                                result = true;

                        ndpKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Errors such as denied access are traced, and the property returns false.
                    Trace.WriteLine("NetFrameworkVersionChecker.IsNet35Installed failed: " + ex.Message);
                }
                return result;
            }
        }
    }
}
