/*
 * Classifies a camera from the vendor and product ids found in its device moniker string. Type is
 * computed once in the constructor, and HasContinuousStream is false only for
 * CamDeviceType.Logitech.
 */
using System;

namespace Galvitia.Service.Helper
{
    public class CamDevice
    {
        public string Key { get; }
        public string Name { get; }
        public CamDeviceType Type { get; }
        public bool HasContinuousStream { get { return (Type != CamDeviceType.Logitech); } }
        public CamDevice(string key, string name)
        {
            Key = key;
            Name = name;
            Type = GetCamDeviceType(key);
        }

        private CamDeviceType GetCamDeviceType(string monikerString)
        {
            // Ids are lowercased, and a missing id becomes empty. Two types need both ids to
            // match, while CamDeviceType.Lenovo matches on the vendor id alone; e.g.
            // "...#vid_046d&pid_0876&mi_00#..." gives vid "046d" and pid "0876", hence
            // CamDeviceType.Logitech.
            var pid = (GetPID(monikerString) ?? string.Empty).ToLower();
            var vid = (GetVID(monikerString) ?? string.Empty).ToLower();
            if(pid == "9160" && vid == "095d") // Poly
            {
                return CamDeviceType.Poly;
            }
            else if (pid == "0876" && vid == "046d") // Logitech
            {
                return CamDeviceType.Logitech;
            }
            else if (vid == "17ef") // Lenovo
            {
                return CamDeviceType.Lenovo;
            }
            return CamDeviceType.Default;
        }

        /// <summary>
        /// Returns the text between "#vid_" and the next "&amp;", or null when the prefix is
        /// absent.
        /// </summary>
        private string GetVID(string monikerString)
        {
            string vid = null;
            string vidSearchPrefix = "#vid_";
            int p = monikerString.IndexOf(vidSearchPrefix, StringComparison.OrdinalIgnoreCase);
            if (p >= 0)
            {
                vid = monikerString.Substring(p + vidSearchPrefix.Length);
                p = vid.IndexOf("&", System.StringComparison.OrdinalIgnoreCase);
                vid = vid.Substring(0, p);
            }
            return vid;
        }

        /// <summary>
        /// Returns the text after "&amp;pid_" up to the first '&amp;', '#' or '\\', or up to the
        /// end when none follows; null when the prefix is absent.
        /// </summary>
        private string GetPID(string monikerString)
        {
            string pid = null;
            string pidSearchPrefix = "&pid_";
            int p = monikerString.IndexOf(pidSearchPrefix, System.StringComparison.OrdinalIgnoreCase);
            if (p >= 0)
            {
                pid = monikerString.Substring(p + pidSearchPrefix.Length);
                p = pid.IndexOfAny(new[] { '&', '#', '\\' });
                if (p >= 0) pid = pid.Substring(0, p);
            }
            return pid;
        }
    }
}
