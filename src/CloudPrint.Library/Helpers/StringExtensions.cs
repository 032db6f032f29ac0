/*
 * Encrypts and decrypts strings with Windows DPAPI in LocalMachine scope, so any account on the
 * same machine can decrypt but other machines cannot. Ciphertext travels as Base64, and null or
 * empty strings pass through unchanged.
 */
using System.Security.Cryptography;
using System.Text;

namespace CloudPrint.Library.Helpers
{
    public static class StringExtensions
    {
        public static string? Encrypt(this string? s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            byte[] data = new UTF8Encoding().GetBytes(s);
            byte[] encData = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encData);
        }
        public static string? Decrypt(this string? s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            byte[] data = Convert.FromBase64String(s);
            byte[] encData = ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
            return new UTF8Encoding().GetString(encData);
        }
    }
}
