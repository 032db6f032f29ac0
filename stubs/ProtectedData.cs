// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into the library
// in place of that package when it is not built on Windows, where the package throws
// PlatformNotSupportedException. Data is encrypted with AES-GCM under one machine-wide key, kept in a
// key file outside the product's data folder (CLOUDPRINT_DPAPI_KEY_FILE, default
// /var/lib/cloudprint-dpapi/machine.key), made on first use and shared by every process on the
// machine. Both scopes use that key.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1,
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] result = new byte[NonceSize + TagSize + userData.Length];
            using (var aes = new AesGcm(MachineKey(), TagSize))
            {
                aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            }
            nonce.CopyTo(result, 0);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The data is not protected on this machine.");
            }
            byte[] result = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(MachineKey(), TagSize))
            {
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
            }
            return result;
        }

        private static byte[] MachineKey()
        {
            string keyFile = Environment.GetEnvironmentVariable("CLOUDPRINT_DPAPI_KEY_FILE") ?? "/var/lib/cloudprint-dpapi/machine.key";
            if (!File.Exists(keyFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFile))!);
                string temporary = keyFile + "." + Guid.NewGuid() + ".tmp";
                File.WriteAllBytes(temporary, RandomNumberGenerator.GetBytes(32));
                try
                {
                    // The first process to move its key in place wins; the others read that one.
                    File.Move(temporary, keyFile, false);
                }
                catch (IOException)
                {
                    File.Delete(temporary);
                }
            }
            return File.ReadAllBytes(keyFile);
        }
    }
}
