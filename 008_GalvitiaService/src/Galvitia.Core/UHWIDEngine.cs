using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Galvitia.Core
{
    /// <summary>
    /// The identity of this machine that the licence key and seat are built from: a hash of the
    /// operating system's machine id, the machine name and the processor count, the same on every run.
    /// </summary>
    public static class UHWIDEngine
    {
        private static string _uid;

        /// <summary>
        /// Sixteen hex digits in four groups, e.g. "1A2B-3C4D-5E6F-7A8B".
        /// </summary>
        public static string UID => _uid ?? (_uid = ComputeUID());

        private static string ComputeUID()
        {
            var identity = $"{ReadMachineId()}|{Environment.MachineName}|{Environment.ProcessorCount}";
            using (var sha = SHA256.Create())
            {
                var hex = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)).Take(8).Select(b => b.ToString("X2")));
                return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        /// <summary>
        /// Windows keeps the id set at installation in the registry; other systems in /etc/machine-id.
        /// </summary>
        private static string ReadMachineId()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        return key?.GetValue("MachineGuid") as string ?? string.Empty;
                    }
                }

                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        return File.ReadAllText(path).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "UHWIDEngine.ReadMachineId");
            }

            return string.Empty;
        }
    }
}
