// Stand-in for WinRT Windows.Security.Cryptography, which GarlaNix imports without calling anything in it.
namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
    }
}
