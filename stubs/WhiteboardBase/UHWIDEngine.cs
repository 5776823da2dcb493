// Stand-in for the whiteboard host SDK: this machine's hardware id (here from the machine name).
using System;
using System.Security.Cryptography;
using System.Text;

namespace WhiteboardBase
{
    public static class UHWIDEngine
    {
        public static string UID { get; } = BitConverter.ToString(
            SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", string.Empty).Substring(0, 20);
    }
}
