using CoreLibraries.Common;
using Galvitia.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Galvitia.VC.Zoom.Providers
{
   /// <summary>
   /// Keeps the Zoom tokens in an encrypted file; every change is written at once.
   /// </summary>
   internal class CacheProvider
   {
      /// <summary>
      /// ReloadLocalCache writes these fields directly, so loading the file never triggers a save.
      /// </summary>
      private string _userAuthenticationCode;
      private string _userAccessToken;
      private string _userRefreshToken;
      private DateTimeOffset _received;

      private readonly string _cachePath;
      private readonly object _lockFile = new object();
      private readonly CryptographicService _cryptographicService = new CryptographicService();

      public CacheProvider(string path)
      {
         _cachePath = path;
         // When no file exists, the tokens stay null and Received stays at
         // DateTimeOffset.MinValue.
         ReloadLocalCache();
      }

      /// <summary>
      /// Each setter rewrites the whole file, so setting three values writes it three times. With
      /// no JsonProperty, this property serializes as "AuthenticationCode", which is the key
      /// ReloadLocalCache looks for.
      /// </summary>
      public string AuthenticationCode { get => _userAuthenticationCode; set { _userAuthenticationCode = value; SaveLocalCache(); } }

      [JsonProperty("access_token")]
      public string AccessToken { get => _userAccessToken; set { _userAccessToken = value; SaveLocalCache(); } }

      [JsonProperty("refresh_token")]
      public string RefreshToken { get => _userRefreshToken; set { _userRefreshToken = value; SaveLocalCache(); } }

      [JsonProperty("received")]
      public DateTimeOffset Received { get => _received; set { _received = value; SaveLocalCache(); } }

      public void ReloadLocalCache()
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
               // The cast throws if the decrypted text is valid JSON but not an object.
               var json = (JObject)JsonConvert.DeserializeObject(content_decrypted);
               _userAuthenticationCode = json.ContainsKey("AuthenticationCode") ? json["AuthenticationCode"].Value<string>() : "";
               _userAccessToken = json.ContainsKey("access_token") ? json["access_token"].Value<string>() : "";
               _userRefreshToken = json.ContainsKey("refresh_token") ? json["refresh_token"].Value<string>() : "";
               _received = json.ContainsKey("received") ? DateTimeOffset.Parse(json["received"].ToString()) : DateTimeOffset.MinValue;
            }
            else
            {
               // Here the tokens are cleared but _received keeps its previous value.
               _userAuthenticationCode = string.Empty;
               _userAccessToken = string.Empty;
               _userRefreshToken = string.Empty;
            }
         }
      }

      private void SaveLocalCache()
      {
         // The directory is created outside the lock.
         var cache_path_dir = Path.GetDirectoryName(_cachePath);
         if (!string.IsNullOrEmpty(cache_path_dir) && !Directory.Exists(cache_path_dir))
         {
            Directory.CreateDirectory(cache_path_dir);
         }

         lock (_lockFile)
         {
            string content_encrypted = Encrypt(JsonConvert.SerializeObject(this));
            // An empty encryption result is not written, so the file keeps its previous content.
            if (!string.IsNullOrWhiteSpace(content_encrypted))
            {
               File.WriteAllText(_cachePath, content_encrypted, Encoding.UTF8);
               // The built-in Users group is granted full control after every write, so other
               // accounts on the machine can read and replace the file.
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
         // ReloadLocalCache calls this while holding _lockFile, so the delete happens under that
         // lock.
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
