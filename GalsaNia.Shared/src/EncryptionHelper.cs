/*
 * Converts strings to and from a Base64 form of their Rijndael-encrypted UTF-8 bytes, and
 * ImpersonationHelper uses DecryptString to recover credential strings. EncryptString and
 * DecryptString each call Initialize, which derives the same key and IV on every call, so any
 * output of one can be read back by the other. Both methods trace failures and return an empty
 * string instead of throwing.
 */
namespace GalsaNia.Shared
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Helper class for encrypting and decrypting sensitive data like user credentials.
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// Encrypts the specified unencrypted string.
        /// </summary>
        /// <param name="unencryptedSourceString">The unencrypted source string.</param>
        /// <returns>Encrypted string.</returns>
        public static string EncryptString(string unencryptedSourceString)
        {
            // Null is treated as empty, so it still produces one padded 16-byte block, which is 24
            // Base64 characters.
            if (unencryptedSourceString == null)
            {
                unencryptedSourceString = string.Empty;
            }

            // Stays empty if any step throws, which is how callers see a failure.
            string encryptedString = string.Empty;

            byte[] key;

            byte[] iv;

            // The key and IV never vary, so equal inputs always give equal ciphertext.
            Initialize(out key, out iv);

            MemoryStream msEncrypt = null;

            CryptoStream csEncrypt = null;

            try
            {
                byte[] sourceBytes = new UTF8Encoding().GetBytes(unencryptedSourceString);

                RijndaelManaged rijAlg = new RijndaelManaged();

                ICryptoTransform encryptor = rijAlg.CreateEncryptor(key, iv);

                msEncrypt = new MemoryStream();

                csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

                csEncrypt.Write(sourceBytes, 0, sourceBytes.Length);

                // Writes the final padded block; without it the ciphertext would be cut short. For
                // example, a 20-byte input becomes 32 bytes.
                csEncrypt.FlushFinalBlock();

                csEncrypt.Close();

                msEncrypt.Close();

                // MemoryStream.ToArray still returns the data after the stream is closed.
                encryptedString = Convert.ToBase64String(msEncrypt.ToArray());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("EncryptionHelper.EncryptString() failed: " + ex.Message);
            }
            finally
            {
                if (csEncrypt != null)
                {
                    csEncrypt.Close();
                }

                if (msEncrypt != null)
                {
                    msEncrypt.Close();
                }
            }

            return encryptedString;
        }

        /// <summary>
        /// Decrypts the specified encrypted string.
        /// </summary>
        /// <param name="encryptedSourceString">The encrypted source string.</param>
        /// <returns>Decrypted source string value.</returns>
        public static string DecryptString(string encryptedSourceString)
        {
            // Returns early, so empty input never reaches Base64 decoding or the cipher.
            if (string.IsNullOrEmpty(encryptedSourceString))
            {
                return string.Empty;
            }

            byte[] key;

            byte[] iv;

            Initialize(out key, out iv);

            MemoryStream msDecrypt = null;

            CryptoStream csDecrypt = null;

            try
            {
                // Input that is not Base64 throws here and ends in the catch below.
                byte[] encryptedBytes = Convert.FromBase64String(encryptedSourceString);

                RijndaelManaged rijAlg = new RijndaelManaged();

                ICryptoTransform decryptor = rijAlg.CreateDecryptor(key, iv);

                // Create the streams used for decryption.
                msDecrypt = new MemoryStream(encryptedBytes);

                csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);

                // Ciphertext is never shorter than its plaintext, so this buffer is large enough.
                byte[] fromEncrypt = new byte[encryptedBytes.Length];

                // Only the first len bytes are decoded, so unused zero bytes at the end of the
                // buffer are left out.
                int len = csDecrypt.Read(fromEncrypt, 0, fromEncrypt.Length);

                return new UTF8Encoding().GetString(fromEncrypt, 0, len);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("EncryptionHelper.DecryptString() failed: " + ex.Message);
                // A wrong key, damaged data or bad padding all come back as an empty string, the
                // same as empty plaintext.
                return string.Empty;
            }
            finally
            {
                if (csDecrypt != null)
                {
                    csDecrypt.Close();
                }

                if (msDecrypt != null)
                {
                    msDecrypt.Close();
                }
            }
        }

        private static void Initialize(out byte[] key, out byte[] iv)
        {
            SHA384Managed hashAlg = new SHA384Managed();

            // SHA-384 gives 48 bytes, exactly enough for a 32-byte key and a 16-byte IV.
            byte[] hashValue = hashAlg.ComputeHash(new ASCIIEncoding().GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));

            key = new byte[32];

            iv = new byte[16];

            // Bytes 0 to 31 form a 256-bit key.
            Array.Copy(hashValue, 0, key, 0, 32);

            // Bytes 32 to 47 form the IV, which matches the default 128-bit block size.
            Array.Copy(hashValue, 32, iv, 0, 16);
        }
    }
}
