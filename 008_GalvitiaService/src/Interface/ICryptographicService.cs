/*
 * Two-way string encryption; each direction takes an optional key.
 */
using System.Security.Cryptography;

namespace Galvitia.Service.Interface
{
    public interface ICryptographicService
    {
        string Decrypt(string cipherText, string key = "");
        string Encrypt(string plainText, string key = "");
    }
}
