/*
 * Keeps the AI provider keys, the provider choice and the messages endpoint in one JSON object,
 * DPAPI-encrypted for the current user in api_keys.dat under LocalApplicationData\IxdeLor. The
 * single instance loads the file on first access, and every setter rewrites the whole file at
 * once.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace IxdeLor.Services
{
    /// <summary>
    /// Stores user-provided LLM API keys locally (DPAPI-encrypted).
    /// </summary>
    public class ApiKeyStore
    {
        private static ApiKeyStore? _instance;
        public static ApiKeyStore Instance => _instance ??= new ApiKeyStore();

        private readonly string _filePath;
        private KeyData _data = new KeyData();

        private ApiKeyStore()
        {
            var dir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "IxdeLor");
            Directory.CreateDirectory(dir);
            _filePath = System.IO.Path.Combine(dir, "api_keys.dat");
            Load();
        }

        public string? AnthropicKey
        {
            get => _data.AnthropicKey;
            // Blank input clears the key to null instead of storing an empty string.
            set { _data.AnthropicKey = string.IsNullOrWhiteSpace(value) ? null : value; Save(); }
        }

        public string? OpenAIKey
        {
            get => _data.OpenAIKey;
            set { _data.OpenAIKey = string.IsNullOrWhiteSpace(value) ? null : value; Save(); }
        }

        /// <summary>
        /// Where AI requests go. The default is a provider stand-in on this machine; set the
        /// provider's own address here to use it.
        /// </summary>
        public string AnthropicEndpoint
        {
            // A missing endpoint reads as the service default; a stored one is trimmed on the way
            // in.
            get => string.IsNullOrWhiteSpace(_data.AnthropicEndpoint)
                ? AIConnectorExtractorService.DefaultAnthropicEndpoint : _data.AnthropicEndpoint!;
            set { _data.AnthropicEndpoint = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); Save(); }
        }

        public string Provider
        {
            get => _data.Provider;
            set { _data.Provider = value; Save(); }
        }

        /// <summary>
        /// Any Provider other than exactly 'OpenAI' selects the Anthropic key; the result is null
        /// when that key is unset.
        /// </summary>
        public string CurrentKey => Provider == "OpenAI" ? OpenAIKey! : AnthropicKey!;
        /// <summary>
        /// True if either key exists, even one Provider does not select.
        /// </summary>
        public bool HasAnyKey => !string.IsNullOrEmpty(AnthropicKey) || !string.IsNullOrEmpty(OpenAIKey);

        private void Load()
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    var encrypted = File.ReadAllBytes(_filePath);
                    // A failed decrypt, such as another Windows user's file, or bad JSON resets to
                    // empty settings, which the next setter writes over the file.
                    var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(decrypted);
                    _data = JsonConvert.DeserializeObject<KeyData>(json) ?? new KeyData();
                }
                catch (Exception) { _data = new KeyData(); }
            }
            // No baked-in keys. First-run state is "no key" unless the user enters one.
        }

        private void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_data);
                var plain = Encoding.UTF8.GetBytes(json);
                var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                // Write errors are swallowed, so a change stays in memory for this run even if it
                // was not saved.
                File.WriteAllBytes(_filePath, encrypted);
            }
            catch (Exception) { }
        }

        private class KeyData
        {
            public string? AnthropicKey { get; set; }
            public string? OpenAIKey { get; set; }
            public string Provider { get; set; } = "Anthropic";
            public string? AnthropicEndpoint { get; set; }
        }
    }
}
