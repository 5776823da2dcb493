// Stand-in for the whiteboard host SDK: its string helpers (GeneratePassword: a random code of the chosen character sets).
using System;
using System.Security.Cryptography;
using System.Text;

namespace WhiteboardBase
{
    public static class StringExtensions
    {
        public static string GeneratePassword(int length, bool upperCase, bool lowerCase, bool digits, bool symbols)
        {
            var characters = (upperCase ? "ABCDEFGHJKLMNPQRSTUVWXYZ" : "") + (lowerCase ? "abcdefghijkmnopqrstuvwxyz" : "")
                + (digits ? "23456789" : "") + (symbols ? "!@#$%&*" : "");
            var bytes = new byte[length];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            var password = new StringBuilder(length);
            foreach (var b in bytes)
            {
                password.Append(characters[b % characters.Length]);
            }

            return password.ToString();
        }
    }
}
