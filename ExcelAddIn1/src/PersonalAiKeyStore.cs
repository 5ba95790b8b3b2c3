/*
 * Keeps the user's personal API key in user settings, encrypted with Windows DPAPI for the current
 * user plus fixed entropy and stored as base64. Only the same Windows user, with the same entropy
 * bytes, can read it back.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ExcelAddIn1
{
    internal static class PersonalAiKeyStore
    {
        /// <summary>
        /// Must stay unchanged: keys saved under other entropy no longer decrypt, and GetApiKey
        /// then reports them as empty.
        /// </summary>
        private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes("CysaFen-PersonalAI-v1");

        public static string GetApiKey()
        {
            string stored = Properties.Settings.Default.PersonalAiApiKeyProtected;
            if (string.IsNullOrWhiteSpace(stored))
            {
                return string.Empty;
            }

            // Bad base64, a failed decryption or any other error gives an empty string, the same
            // result as no stored key.
            try
            {
                byte[] cipher = Convert.FromBase64String(stored);
                byte[] plain = ProtectedData.Unprotect(cipher, ProtectionEntropy, DataProtectionScope.CurrentUser);
                return (Encoding.UTF8.GetString(plain) ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static void SaveApiKey(string apiKey)
        {
            string normalized = (apiKey ?? string.Empty).Trim();
            // Blank input clears the stored value instead of encrypting an empty key.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                Properties.Settings.Default.PersonalAiApiKeyProtected = string.Empty;
                return;
            }

            byte[] plain = Encoding.UTF8.GetBytes(normalized);
            byte[] cipher = ProtectedData.Protect(plain, ProtectionEntropy, DataProtectionScope.CurrentUser);
            Properties.Settings.Default.PersonalAiApiKeyProtected = Convert.ToBase64String(cipher);
        }
    }
}
