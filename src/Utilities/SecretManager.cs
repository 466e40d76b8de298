/*
 * Keeps named secrets in a JSON map of base64 strings, each holding DPAPI-protected bytes bound to
 * the current Windows user. Every public call takes the lock, reads the whole file again and, for
 * changes, writes it back whole. Values set by another instance therefore show up on the next
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace AlneVia.Utilities
{
    /// <summary>
    /// Keeps secrets in secrets.json beside the configuration file, each value protected with
    /// DPAPI for the current user
    /// </summary>
    public class SecretManager : ISecretManager
    {
        private readonly string _secretsFilePath;
        /// <summary>
        /// The lock only orders calls on this one instance.
        /// </summary>
        private readonly object _fileLock = new object();

        public SecretManager()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelrofenAssistant");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            _secretsFilePath = Path.Combine(folder, "secrets.json");
        }

        public string GetSecret(string key)
        {
            lock (_fileLock)
            {
                if (!ReadSecrets().TryGetValue(key, out var protectedValue))
                    return null;
                // A value protected by another user, or stored as invalid base64, throws here
                // instead of returning null.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
        }

        public void SetSecret(string key, string value)
        {
            lock (_fileLock)
            {
                var secrets = ReadSecrets();
                // A null value is stored as an empty string.
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value ?? string.Empty), null, DataProtectionScope.CurrentUser);
                secrets[key] = Convert.ToBase64String(bytes);
                WriteSecrets(secrets);
            }
        }

        public void DeleteSecret(string key)
        {
            lock (_fileLock)
            {
                var secrets = ReadSecrets();
                // The file is rewritten only when the key was present.
                if (secrets.Remove(key))
                    WriteSecrets(secrets);
            }
        }

        public bool SecretExists(string key)
        {
            lock (_fileLock)
            {
                return ReadSecrets().ContainsKey(key);
            }
        }

        private Dictionary<string, string> ReadSecrets()
        {
            if (!File.Exists(_secretsFilePath))
                return new Dictionary<string, string>();
            // A missing file or a file holding "null" gives an empty map.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_secretsFilePath))
                ?? new Dictionary<string, string>();
        }

        private void WriteSecrets(Dictionary<string, string> secrets)
        {
            File.WriteAllText(_secretsFilePath, JsonConvert.SerializeObject(secrets, Formatting.Indented));
        }
    }
}
