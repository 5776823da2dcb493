using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galvitia.Core
{
    /// <summary>
    /// File access rights for accounts other than the one that wrote the file.
    /// </summary>
    public static class PermissionHelper
    {
        /// <summary>
        /// Adds a rule for the account or group with the given SID (e.g. "S-1-5-32-545", the users group) to the file's ACL.
        /// </summary>
        public static void AddRightToFile(string path, string sid, FileSystemRights rights, AccessControlType type)
        {
            var fileInfo = new FileInfo(path);
            var security = fileInfo.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), rights, type));
            fileInfo.SetAccessControl(security);
        }
    }
}
