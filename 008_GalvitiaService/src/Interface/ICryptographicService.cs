using System.Security.Cryptography;

namespace Galvitia.Service.Interface
{
    /// <summary>
    /// Both directions take the same optional key argument.
    /// </summary>
    public interface ICryptographicService
    {
        string Decrypt(string plainText, string key = "");
        string Encrypt(string cipherText, string key = "");
    }
}
