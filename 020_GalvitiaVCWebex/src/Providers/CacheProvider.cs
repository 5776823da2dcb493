/*
 * Holds an OAuth code, tokens and two timestamps in memory and mirrors them to one encrypted file
 * in the given folder. The constructor loads that file once and blocks until it is done. After
 * that, every property setter rewrites the whole file, so each assignment costs a serialize, an
 * encrypt and a write. Saving turns the public properties into JSON, encrypts it with Rijndael and
 * stores Base64 text; loading reverses these steps, and a failed encrypt or decrypt deletes the
 * file.
 */
using CoreLibraries.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Galvitia.VC.Webex.Providers
{
    internal class CacheProvider
    {
        #region Properties

        /// <summary>
        /// Backing fields that loading writes directly, so reading the file never triggers a save.
        /// With no file they keep their defaults: null strings and DateTimeOffset.MinValue dates.
        /// </summary>
        private string _userAuthenticationCode;
        private string _userAccessToken;
        private string _userRefreshToken;
        private DateTimeOffset _userAccessTokenExpiration;
        private DateTimeOffset _received;

        #endregion

        #region Private members

        private readonly string _cachePath;

        #endregion

        public CacheProvider(string path)
        {
            _cachePath = Path.Combine(path, "WebexLocal.cache");
            ReloadLocalCache();
        }

        /// <summary>
        /// Having no JsonProperty attribute, this is saved under the key AuthenticationCode, the
        /// name ReloadLocalCache reads back.
        /// </summary>
        public string AuthenticationCode { get => _userAuthenticationCode; set { _userAuthenticationCode = value; SaveLocalCache(); } }

        /// <summary>
        /// These JSON names must match the keys ReloadLocalCache reads; expires_in holds an
        /// absolute expiry time, not a duration.
        /// </summary>
        [JsonProperty("access_token")]
        public string AccessToken { get => _userAccessToken; set { _userAccessToken = value; SaveLocalCache(); } }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get => _userRefreshToken; set { _userRefreshToken = value; SaveLocalCache(); } }
        [JsonProperty("expires_in")]
        public DateTimeOffset UserAccessTokenExpiration { get => _userAccessTokenExpiration; set { _userAccessTokenExpiration = value; SaveLocalCache(); } }
        [JsonProperty("received")]
        public DateTimeOffset Received { get => _received; set { _received = value; SaveLocalCache(); } }

        #region Save and load cache
        private readonly object _lockFile = new object();
        private void ReloadLocalCache()
        {
            // Wait() blocks the caller until loading ends, so the constructor returns with the
            // fields filled; an exception inside surfaces as an AggregateException.
            Task.Run(() =>
            {
                if (File.Exists(_cachePath))
                {
                    lock (_lockFile)
                    {
                        string content = File.ReadAllText(_cachePath, Encoding.UTF8);
                        string content_decrypted = Decrypt(content);

                        if (!string.IsNullOrWhiteSpace(content_decrypted))
                        {
                            var json = (JObject)JsonConvert.DeserializeObject(content_decrypted);
                            _userAuthenticationCode = json.ContainsKey("AuthenticationCode") ? json["AuthenticationCode"].Value<string>() : "";
                            _userAccessToken = json.ContainsKey("access_token") ? json["access_token"].Value<string>() : "";
                            _userRefreshToken = json.ContainsKey("refresh_token") ? json["refresh_token"].Value<string>() : "";
                            // TryParse leaves MinValue on a bad value, which AuthorizeWebexUser
                            // treats as expired; received uses Parse instead, which throws on a
                            // bad value.
                            if (json.ContainsKey("expires_in")) DateTimeOffset.TryParse(json["expires_in"].ToString(), out _userAccessTokenExpiration);
                            _received = json.ContainsKey("received") ? DateTimeOffset.Parse(json["received"].ToString()) : DateTimeOffset.MinValue;
                        }
                        else
                        {
                            // Reached when Decrypt failed or the file was empty; only the strings
                            // are reset, and the dates keep their values.
                            _userAuthenticationCode = string.Empty;
                            _userAccessToken = string.Empty;
                            _userRefreshToken = string.Empty;
                        }
                    }
                }
            }).Wait();
        }

        private void SaveLocalCache()
        {
            if (!File.Exists(_cachePath))
            {
                var cache_path_dir = Path.GetDirectoryName(_cachePath);
                if (!Directory.Exists(cache_path_dir))
                {
                    Directory.CreateDirectory(cache_path_dir);
                }
            }

            lock (_lockFile)
            {
                // Newtonsoft skips private fields by default, so the path and lock never reach the
                // file.
                string content = JsonConvert.SerializeObject(this);
                string content_encrypted = Encrypt(content);
                // Empty means Encrypt failed and already deleted the file, so nothing is written
                // until a later save succeeds.
                if (!string.IsNullOrWhiteSpace(content_encrypted))
                {
                    File.WriteAllText(_cachePath, content_encrypted, Encoding.UTF8);
                    FileUtils.AddAccessRule(_cachePath, WellKnownSidType.BuiltinUsersSid, FileSystemRights.FullControl);
                }
            }
        }

        private string Decrypt(string cipherText, string key = "")
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText))
                {
                    return string.Empty;
                }

                // The formatted text is cut to 24 characters for the 24 ASCII bytes a 192-bit key
                // needs; the IV gives 24 bytes to match the 192-bit block.
                var paswd = string.Format("PLACEHOLDER_KEY_{0}_0123456789", key).Substring(0, 24);
                var AES = new RijndaelManaged();
                AES.KeySize = 192;
                AES.BlockSize = 192;
                AES.Key = ASCIIEncoding.ASCII.GetBytes(paswd);
                AES.IV = ASCIIEncoding.ASCII.GetBytes("PLACEHOLDER_IV_012345678");
                // Encrypt must use the same key, IV and sizes; changing any of them makes existing
                // files unreadable, and Decrypt then deletes them.
                using (RijndaelManaged rijndaelCipher = AES)
                {
                    // Expects the Base64 text Encrypt wrote; bad Base64 or bad padding throws into
                    // the catch.
                    var encryptedData = System.Convert.FromBase64String(cipherText);
                    var plainText_array = rijndaelCipher.CreateDecryptor().TransformFinalBlock(encryptedData, 0, encryptedData.Length);
                    return System.Text.Encoding.UTF8.GetString(plainText_array);
                }
            }
            catch
            {
                // Any failure, including a bad file, discards the cache file instead of keeping it
                // for a retry.
                if (File.Exists(_cachePath))
                {
                    File.Delete(_cachePath);
                }
                return string.Empty;
            }
        }

        private string Encrypt(string plainText, string key = "")
        {
            try
            {
                if (string.IsNullOrEmpty(plainText))
                {
                    return string.Empty;
                }

                var paswd = string.Format("PLACEHOLDER_KEY_{0}_0123456789", key).Substring(0, 24);
                RijndaelManaged AES = new RijndaelManaged();
                AES.KeySize = 192;
                AES.BlockSize = 192;
                AES.Key = ASCIIEncoding.ASCII.GetBytes(paswd);
                AES.IV = ASCIIEncoding.ASCII.GetBytes("PLACEHOLDER_IV_012345678");
                using (RijndaelManaged rijndaelCipher = AES)
                {
                    var plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
                    return System.Convert.ToBase64String(rijndaelCipher.CreateEncryptor().TransformFinalBlock(plainBytes, 0, plainBytes.Length));
                }
            }
            catch
            {
                if (File.Exists(_cachePath))
                {
                    File.Delete(_cachePath);
                }
                return string.Empty;
            }
        }
        #endregion
    }
}
