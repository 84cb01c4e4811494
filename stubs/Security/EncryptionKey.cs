// Replacement for the outside Privobex.Security library: the choice between the machine key and the
// configured key for encrypting stored secrets, and the encryption of a secret with it.
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace Privobex.Security
{
    public static class EncryptionKey
    {
        /// <summary>When true the machine's key is used before the configured one.</summary>
        public static bool PreferMachineKey { get; set; }
        /// <summary>The configured key's text (the configuration file's EncryptionKey); null when none is configured.</summary>
        public static string ConfiguredKey { get; set; }

        /// <summary>The secret encrypted (base64): with AES under the configured key (its SHA-256) and a random IV, else with the machine's key.</summary>
        public static string Encrypt(SecureString secret)
        {
            var data = PrivobexLib.UTF8Encoding.GetBytes(secret.Unprotect());
            if (PreferMachineKey || ConfiguredKey == null)
                return Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine));
            using (var aes = CreateAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                var encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                var result = new byte[aes.IV.Length + encrypted.Length];
                aes.IV.CopyTo(result, 0);
                encrypted.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>The secret that <see cref="Encrypt"/> wrote; throws CryptographicException when the key differs.</summary>
        public static SecureString Decrypt(string encrypted)
        {
            var data = Convert.FromBase64String(encrypted);
            if (PreferMachineKey || ConfiguredKey == null)
                return AH.CreateSecureString(PrivobexLib.UTF8Encoding.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine)));
            using (var aes = CreateAes())
            {
                aes.IV = data.Take(aes.IV.Length).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                    return AH.CreateSecureString(PrivobexLib.UTF8Encoding.GetString(decryptor.TransformFinalBlock(data, aes.IV.Length, data.Length - aes.IV.Length)));
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(PrivobexLib.UTF8Encoding.GetBytes(ConfiguredKey));
            return aes;
        }
    }
}
