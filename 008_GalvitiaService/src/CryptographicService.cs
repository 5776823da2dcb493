/*
 * Encrypts and decrypts strings with a 192-bit Rijndael cipher, turning text into Base64 and back.
 * The key comes from the caller's key string merged into a fixed template, and the IV is fixed.
 * Both methods return an empty string for empty input and for any failure, so a caller can't tell
 * the two apart.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Galvitia.Service.Interface;

namespace Galvitia.Service
{
    public class CryptographicService : ICryptographicService
    {
        public string Decrypt(string cipherText, string key = "")
        {
            try
            {
                if (string.IsNullOrEmpty(cipherText))
                {
                    return string.Empty;
                }

                // "KEY" plus the caller's key fill the template, and only the first 24 characters
                // are kept, giving 24 ASCII bytes for the 192-bit key; key characters past the
                // 21st are dropped.
                var finalKey = string.Format("KEY{0}_PLACEHOLDER_SECRET_0", key).Substring(0, 24);
                using (var myRijndael = new RijndaelManaged())
                {
                    myRijndael.KeySize = 192;
                    // A 192-bit block is outside what AES allows, so this output only round-trips
                    // through a Rijndael set up the same way, with a 24-byte IV.
                    myRijndael.BlockSize = 192;
                    myRijndael.Key = Encoding.ASCII.GetBytes(finalKey);
                    myRijndael.IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER_000000000");
                    var thingToDecrypt = Convert.FromBase64String(cipherText);
                    // Bad Base64, a different key or damaged padding throws here and ends in the
                    // catch, which yields an empty string.
                    var decrypt = myRijndael.CreateDecryptor().TransformFinalBlock(thingToDecrypt, 0, thingToDecrypt.Length);
                    return Encoding.UTF8.GetString(decrypt);
                }
            }
            catch
            {
                // Ignore...
            }

            return string.Empty;
        }

        public string Encrypt(string plainText, string key = "")
        {
            try
            {
                if (string.IsNullOrEmpty(plainText))
                {
                    return string.Empty;
                }

                var finalKey = string.Format("KEY{0}_PLACEHOLDER_SECRET_0", key).Substring(0, 24);
                using (var myRijndael = new RijndaelManaged())
                {
                    myRijndael.KeySize = 192;
                    myRijndael.BlockSize = 192;
                    myRijndael.Key = Encoding.ASCII.GetBytes(finalKey);
                    myRijndael.IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER_000000000");
                    var thingToEncrypt = Encoding.UTF8.GetBytes(plainText);
                    // With the default PKCS7 padding, output is a multiple of 24 bytes: 10 UTF-8
                    // bytes become 24, which is 32 Base64 characters, while 24 bytes gain a full
                    // pad block and become 48.
                    var encrypt = myRijndael.CreateEncryptor().TransformFinalBlock(thingToEncrypt, 0, thingToEncrypt.Length);
                    return Convert.ToBase64String(encrypt);
                }
            }
            catch
            {
                // Ignore...
            }

            return string.Empty;
        }
    }
}
