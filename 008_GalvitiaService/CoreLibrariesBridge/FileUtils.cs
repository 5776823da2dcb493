// Built only while 019_CoreLibraries/CoreLibraries.csproj is not in the tree (see Galvitia.Service.csproj):
// stands in for CoreLibraries.Common.FileUtils.AddAccessRule, handing on to ToolsLibraries' copy of the same method.
// Delete this folder once CoreLibraries builds.
using System.Security.AccessControl;
using System.Security.Principal;

namespace CoreLibraries.Common
{
    internal static class FileUtils
    {
        public static void AddAccessRule(string filePath, WellKnownSidType usersSid = WellKnownSidType.BuiltinUsersSid, FileSystemRights systemRights = FileSystemRights.FullControl)
        {
            ToolsLibraries.FileUtils.AddAccessRule(filePath, usersSid, systemRights);
        }
    }
}
