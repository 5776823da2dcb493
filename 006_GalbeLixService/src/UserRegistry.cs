using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace GalbeLix.Service
{
    /// <summary>
    /// The registry hive of a user (HKEY_USERS\{sid}); RootKey is null when the user's hive is not loaded.
    /// </summary>
    public class UserRegistry : IDisposable
    {
        public RegistryKey RootKey { get; }

        public UserRegistry(SecurityIdentifier userSid, bool writable)
        {
            RootKey = Registry.Users.OpenSubKey(userSid.Value, writable);
        }

        public void Dispose()
        {
            RootKey?.Dispose();
        }
    }
}
