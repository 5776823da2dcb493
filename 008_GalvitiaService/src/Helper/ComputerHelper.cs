/*
 * Reads and writes the strings that identify this machine: the LAN server comment (srvcomment) in
 * the registry, the operating system Description through WMI Win32_OperatingSystem, and the
 * computer name through Win32_ComputerSystem.Rename. Each public method catches its exceptions,
 * logs them, and returns an empty string or false instead of throwing.
 */
using System;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Galvitia.Service.Helper
{
    public static class ComputerHelper
    {
        public static string ExtractComputerLanDescription()
        {
            try
            {
                // Registry.GetValue returns null when the key or the value is missing, and the
                // cast passes null through, so callers can get null as well as an empty string.
                return (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\lanmanserver\\parameters", "srvcomment", null);
            }
            catch (Exception ex) 
            {
                Galvitia.Core.Logger.Error(ex, "ExtractComputerLanDescription");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the Description of the first operating system instance that has one. A null
        /// Value makes ToString throw, which is logged, and then Environment.MachineName is
        /// returned; MachineName is also used when no instance has the property.
        /// </summary>
        public static string ExtractComputerName()
        {
            try
            {
                using (var searcher = new ManagementClass("Win32_OperatingSystem"))
                {
                    using (var collection = searcher.GetInstances())
                    {
                        foreach (var item in collection)
                        {
                            if(item.Properties["Description"] != null)
                            {
                                return item.Properties["Description"].Value.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Galvitia.Core.Logger.Error(ex, "ExtractComputerName (1)");
            }
            try
            {
                return Environment.MachineName;
            }
            catch (Exception ex)
            {
                Galvitia.Core.Logger.Error(ex, "ExtractComputerName (2)");
                return string.Empty;
            }
        }

        /// <summary>
        /// Sanitizes the computer name, removing most bad chars.
        /// </summary>
        /// <param name="name">Name.</param>
        private static string Sanitize(string name)
        {
            // Each of ~ # % & * { } / : . < > ? | " - becomes '-', and then each run of whitespace
            // becomes one '-'; e.g. "Room 4.B" gives "Room 4-B" and then "Room-4-B".
            var nameRegex = new Regex("[\\~#%&*{}/:.<>?|\"-]");
            return Regex.Replace(nameRegex.Replace(name, "-"), @"\s+", "-");
        }

        public static bool SetWin32ComputerSystemName(string name)
        {
            try
            {
                // Binds to the WMI instance keyed by the current MachineName; a nonzero Rename
                // return value is turned into an exception, so the method logs it and returns
                // false.
                using (var wmiComputer = new ManagementObject(new ManagementPath($"Win32_ComputerSystem.Name='{Environment.MachineName}'")))
                {
                    var param = wmiComputer.GetMethodParameters("Rename");
                    param["Name"] = Sanitize(name);
                    var methodInvok = wmiComputer.InvokeMethod("Rename", param, null);
                    uint returnVal = (uint)Convert.ChangeType(methodInvok.Properties["ReturnValue"].Value, typeof(uint));
                    if (returnVal != 0)
                    {
                        throw new Exception("Computer could not be changed due to unknown reason.");
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Galvitia.Core.Logger.Error(ex, "SetWin32ComputerSystemName");
                return false;
            }
        }

        public static bool SetRegistryComputerLanName(string name)
        {
            try
            {
                var rl = "SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters";
                // OpenSubKey with write access returns null when the key is missing, which is
                // turned into an exception and a false result.
                var srvKey = Registry.LocalMachine.OpenSubKey(rl, true);
                if (srvKey == null) throw new Exception($"Registry location '{rl}' is not readable.");

                // Stores the name as given, without Sanitize, in the same value that
                // ExtractComputerLanDescription reads.
                srvKey.SetValue("srvcomment", name, RegistryValueKind.String);
                srvKey.Close();
                srvKey.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Galvitia.Core.Logger.Error(ex, "SetRegistryComputerLanName");
                return false;
            }
        }

        /// <summary>
        /// Sets the Description on the first instance that has the property; Put writes it back
        /// through WMI. The method returns false when no instance qualifies or an error occurs.
        /// </summary>
        public static bool SetWin32ComputerSystemDescription(string description)
        {
            try
            {
                using (var searcher = new ManagementClass("Win32_OperatingSystem"))
                {
                    using (var collection = searcher.GetInstances())
                    {
                        foreach (ManagementObject item in collection)
                        {
                            if (item.Properties["Description"] != null)
                            {
                                item.Properties["Description"].Value = description;
                                item.Put();
                                return true;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Galvitia.Core.Logger.Error(ex, "SetWin32ComputerSystemDescription");
            }
            return false;
        }
    }
}
