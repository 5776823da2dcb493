using CoreLibraries.Common;
using Google.Apis.Util.Store;
using Galvitia.Service;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Galvitia.Google.Providers
{
    /// <summary>
    /// Keeps the Google tokens in the encrypted file GoogleLocal.cache in the given folder; every
    /// change is written at once. As Google's data store it keeps what the auth flow stores (the
    /// refreshed token response) in the same file, under the value's type and key.
    /// </summary>
    internal class CacheProvider : IDataStore
    {
        private string _userAccessToken;
        private string _userRefreshToken;
        private string _idToken;
        private long _expiresIn;
        private DateTimeOffset _received;
        /// <summary>
        /// Keys come from StoreKey; values are the JSON of the stored object.
        /// </summary>
        private Dictionary<string, string> _store = new Dictionary<string, string>();

        private readonly string _cachePath;
        private readonly object _lockFile = new object();
        private readonly CryptographicService _cryptographicService = new CryptographicService();

        public CacheProvider(string path)
        {
            _cachePath = Path.Combine(path, "GoogleLocal.cache");
            ReloadLocalCache();
        }

        /// <summary>
        /// SaveLocalCache writes these JsonProperty names, and the anonymous type in
        /// ReloadLocalCache must use the same names.
        /// </summary>
        [JsonProperty("access_token")]
        public string UserAccessToken { get => _userAccessToken; set { _userAccessToken = value; SaveLocalCache(); } }

        [JsonProperty("refresh_token")]
        public string UserRefreshToken { get => _userRefreshToken; set { _userRefreshToken = value; SaveLocalCache(); } }

        [JsonProperty("id_token")]
        public string IdToken { get => _idToken; set { _idToken = value; SaveLocalCache(); } }

        [JsonProperty("expires_in")]
        public long ExpiresIn { get => _expiresIn; set { _expiresIn = value; SaveLocalCache(); } }

        [JsonProperty("received")]
        public DateTimeOffset Received { get => _received; set { _received = value; SaveLocalCache(); } }

        /// <summary>
        /// Private, but JsonProperty makes Json.NET write it, so the data-store entries reach the
        /// file.
        /// </summary>
        [JsonProperty("store")]
        private Dictionary<string, string> Store => _store;

        public Task StoreAsync<T>(string key, T value)
        {
            _store[StoreKey<T>(key)] = JsonConvert.SerializeObject(value);
            SaveLocalCache();
            return Task.CompletedTask;
        }

        public Task DeleteAsync<T>(string key)
        {
            _store.Remove(StoreKey<T>(key));
            SaveLocalCache();
            return Task.CompletedTask;
        }

        public Task<T> GetAsync<T>(string key)
        {
            // A missing entry gives default(T), so null for reference types.
            return Task.FromResult(_store.TryGetValue(StoreKey<T>(key), out var value) ? JsonConvert.DeserializeObject<T>(value) : default(T));
        }

        /// <summary>
        /// Clears only the data-store entries. The token properties and their fields in the file
        /// stay.
        /// </summary>
        public Task ClearAsync()
        {
            _store.Clear();
            SaveLocalCache();
            return Task.CompletedTask;
        }

        /// <summary>
        /// For example, a value of type A.B under the key "user" is kept as "A.B-user".
        /// </summary>
        private static string StoreKey<T>(string key) => typeof(T).FullName + "-" + key;

        /// <summary>
        /// Called only from the constructor. A missing or empty file leaves every field at its
        /// default.
        /// </summary>
        private void ReloadLocalCache()
        {
            lock (_lockFile)
            {
                if (!File.Exists(_cachePath))
                {
                    return;
                }

                string content_decrypted = Decrypt(File.ReadAllText(_cachePath, Encoding.UTF8));
                if (!string.IsNullOrWhiteSpace(content_decrypted))
                {
                    var cache = JsonConvert.DeserializeAnonymousType(content_decrypted, new
                    {
                        access_token = "",
                        refresh_token = "",
                        id_token = "",
                        expires_in = 0L,
                        received = DateTimeOffset.MinValue,
                        store = new Dictionary<string, string>(),
                    });
                    // The fields are set directly rather than through the properties, so loading
                    // does not rewrite the file.
                    _userAccessToken = cache.access_token;
                    _userRefreshToken = cache.refresh_token;
                    _idToken = cache.id_token;
                    _expiresIn = cache.expires_in;
                    _received = cache.received;
                    // An explicit null store in the file would otherwise leave _store null for
                    // every store call.
                    _store = cache.store ?? new Dictionary<string, string>();
                }
            }
        }

        private void SaveLocalCache()
        {
            // Runs outside the lock. Creating a directory that already exists has no effect.
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath));

            lock (_lockFile)
            {
                string content_encrypted = Encrypt(JsonConvert.SerializeObject(this));
                // An empty encryption result leaves the previous file as it was.
                if (!string.IsNullOrWhiteSpace(content_encrypted))
                {
                    File.WriteAllText(_cachePath, content_encrypted, Encoding.UTF8);
                    FileUtils.AddAccessRule(_cachePath, WellKnownSidType.BuiltinUsersSid, FileSystemRights.FullControl);
                }
            }
        }

        /// <summary>
        /// A file that cannot be decrypted is deleted and read as empty.
        /// </summary>
        private string Decrypt(string cipherText)
        {
            var text = _cryptographicService.Decrypt(cipherText);
            // An empty result from non-empty cipher text counts as a failed decryption. The next
            // save then starts a fresh file.
            if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(cipherText) && File.Exists(_cachePath))
            {
                File.Delete(_cachePath);
            }
            return text;
        }

        private string Encrypt(string plainText)
        {
            return _cryptographicService.Encrypt(plainText);
        }
    }
}
