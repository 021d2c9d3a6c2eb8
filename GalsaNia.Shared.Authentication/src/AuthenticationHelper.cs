using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace GalsaNia.Shared.Authentication 
{
    /// <summary>
    /// Helper class to sign and authenticate or verify assemblies and code download when require.
    /// </summary>
    public static class AuthenticationHelper
    {
        private const bool EnableAuthentication = true;

        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, bool fForceVerification, ref bool pfWasVerified);

        /// <summary>
        /// Authenticates the signed assembly.
        /// check if public token value of assembly in file directory and current executing
        /// dll are same or not, and that the file's strong-name signature holds.
        /// </summary>
        /// <param name="path">Assembly file path</param>
        public static bool AuthenticateSignedAssembly(string path)
        {
            bool result = false;

            try
            {
                var assemblyName = AssemblyName.GetAssemblyName(path);
                if (assemblyName != null)
                {
                    string inputFileToken = Convert.ToBase64String(assemblyName.GetPublicKeyToken());
                    var thisAssemblyName = Assembly.GetExecutingAssembly().GetName();
                    string thisFileToken = Convert.ToBase64String(thisAssemblyName.GetPublicKeyToken());

                    if (inputFileToken != null && thisFileToken != null)
                    {
                        var verified = false;
                        result = inputFileToken == thisFileToken && StrongNameSignatureVerificationEx(path, true, ref verified) && verified;
                    }
                }
             }
             catch (BadImageFormatException)
             {
                    try
                    {
                        X509Certificate certificate = X509Certificate.CreateFromSignedFile(path);
                        if (!string.IsNullOrEmpty(certificate.Issuer))
                        {
                            var subject = certificate.Subject;
                            if (subject != null && subject.Contains("Sage"))
                            {
                                result = true;
                            }
                        }
                   }
                   catch (Exception ex)
                   {
                        throw new AuthenticationException(ex);
                   }
             }
             catch (Exception ex)
             {
                   throw new AuthenticationException(ex);
             }

            return result;
        }
    }
}
