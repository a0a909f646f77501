using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DorlaTor.Core.Misc
{
    // At-rest secrets via DPAPI (LocalMachine) + hardware-derived entropy.
    // Legacy AES-encrypted blobs/files decode on first read and migrate forward on next write.
    public static class StringProtection
    {
        private const string DpapiPrefix = "DPAPI1:";
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Entropy is bound to the hardware ID, so blobs written here only unprotect on a machine
        /// yielding the same ID.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes(Hardware.Current.Id);

        // Legacy AES key material retained for graceful migration only.
        // New writes never use AES; DPAPI-protected blobs are tagged with DpapiPrefix.
        private static readonly byte[] IV = {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        private static readonly byte[] Salt = {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        /// <summary>
        /// Derived once from the hardware ID; only LegacyAesDecrypt uses it.
        /// </summary>
        private static readonly byte[] Key;

        static StringProtection()
        {
            const int DeriveBytes = 10;
            const int KeyBytes = 16; // 128 bits
            // Derived from Hardware.Current.Id; any change to that ID changes this key and legacy
            // blobs no longer decrypt.
            var derive = new Rfc2898DeriveBytes(Hardware.Current.Id, Salt, DeriveBytes);
            Key = derive.GetBytes(KeyBytes);
        }

        // Returns a DPAPI-protected blob for the given plaintext, tagged with a version prefix.
        public static string Protect(this string rawData)
        {
            return DpapiPrefix + DpapiEncryptToBase64(rawData);
        }

        // Decrypts a previously protected value. Handles both tagged DPAPI and legacy AES blobs.
        public static string Unprotect(string encryptedData)
        {
            // Only the exact ordinal prefix selects DPAPI; everything else, including empty
            // strings, goes to the AES path.
            if (HasDpapiPrefix(encryptedData))
            {
                var blob = encryptedData.Substring(DpapiPrefix.Length);
                return DpapiDecryptFromBase64(blob);
            }
            // Untagged input: first-run / legacy path.
            Logger.Warn("StringProtection: legacy AES blob detected; decrypted via legacy path.");
            // Throws on input that is not valid Base64 or not a valid AES block sequence; callers
            // must handle that.
            return LegacyAesDecrypt(encryptedData);
        }

        // Reads a text file, DPAPI-unprotects contents, and returns trimmed plaintext.
        // Migrates on next write via WriteAllText.
        public static string ReadAllText(string path)
        {
            var content = File.ReadAllText(path).Trim();
            // Untagged file content is returned as-is, not AES-decrypted, unlike Unprotect.
            if (HasDpapiPrefix(content))
            {
                var blob = content.Substring(DpapiPrefix.Length);
                return DpapiDecryptFromBase64(blob);
            }
            Logger.Warn("StringProtection: legacy plaintext at {0}; will be migrated on next write.", path);
            // Returned trimmed, so leading or trailing whitespace in legacy plaintext is lost.
            return content;
        }

        // Protects plaintext and writes the DPAPI blob to the target path.
        public static void WriteAllText(string path, string content)
        {
            File.WriteAllText(path, Protect(content));
        }

        // DPAPI-protects raw bytes and writes the blob.
        public static void WriteAllBytes(string path, byte[] content)
        {
            var blob = ProtectedData.Protect(content, _entropy, DataProtectionScope.LocalMachine);
            File.WriteAllBytes(path, blob);
        }

        // Reads DPAPI-protected bytes; returns raw bytes if unprotect fails, so callers handle migration on next write.
        public static byte[] ReadAllBytes(string path)
        {
            var blob = File.ReadAllBytes(path);
            // Binary files carry no prefix, so a failed unprotect is the only signal that content
            // is still plaintext.
            try
            {
                return ProtectedData.Unprotect(blob, _entropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                Logger.Warn("StringProtection: legacy plaintext at {0}; will be migrated on next write.", path);
                // Returns the raw bytes unchanged; callers cannot tell decrypted data from legacy
                // plaintext.
                return blob;
            }
        }

        // Migration helpers: protect legacy plaintext in place if not already DPAPI.
        public static void EnsureProtectedText(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var content = File.ReadAllText(path).Trim();
            // Already-tagged files are left untouched, so repeated calls do not double-protect.
            if (HasDpapiPrefix(content))
            {
                return;
            }
            WriteAllText(path, content);
            Logger.Info("StringProtection: migrated plaintext at {0} to DPAPI form.", path);
        }

        // Migration helper: protect raw binary in place if not already DPAPI.
        public static void EnsureProtectedBytes(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var blob = File.ReadAllBytes(path);
            try
            {
                // Result discarded; this call only probes whether the file is already protected.
                ProtectedData.Unprotect(blob, _entropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                // Rewrites the original bytes as a DPAPI blob; a file that is DPAPI data for
                // another machine would be wrapped again.
                WriteAllBytes(path, blob);
                Logger.Info("StringProtection: migrated plaintext at {0} to DPAPI form.", path);
            }
        }

        private static bool HasDpapiPrefix(string data)
        {
            // Null-tolerant so callers need no separate null check.
            return data != null && data.StartsWith(DpapiPrefix, StringComparison.Ordinal);
        }

        private static string DpapiEncryptToBase64(string raw)
        {
            var bytes = Encoding.UTF8.GetBytes(raw);
            var encrypted = ProtectedData.Protect(bytes, _entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encrypted);
        }

        private static string DpapiDecryptFromBase64(string encoded)
        {
            var cipher = Convert.FromBase64String(encoded);
            var plain = ProtectedData.Unprotect(cipher, _entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }

        private static string LegacyAesDecrypt(string encryptedData)
        {
            using (var aesProvider = CreateAes())
            {
                using (var decryptor = aesProvider.CreateDecryptor())
                {
                    var decrypted = Convert.FromBase64String(encryptedData);
                    var rawData = decryptor.TransformFinalBlock(decrypted, 0, decrypted.Length);
                    return Encoding.UTF8.GetString(rawData);
                }
            }
        }
    }
}
