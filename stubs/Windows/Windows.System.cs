// Stand-in for WinRT Windows.System.Launcher's URI support query. It answers from the registry the way Windows
// registers URI schemes: HKEY_CLASSES_ROOT\<scheme> holding a "URL Protocol" value.
using Microsoft.Win32;
using Windows.Foundation;

namespace Windows.System
{
    public enum LaunchQuerySupportType
    {
        Uri = 0,
    }

    public enum LaunchQuerySupportStatus
    {
        Available = 0,
        AppNotInstalled = 1,
        AppUnavailable = 2,
        NotSupported = 3,
        Unknown = 4,
    }

    public static class Launcher
    {
        public static IAsyncOperation<LaunchQuerySupportStatus> QueryUriSupportAsync(global::System.Uri uri, LaunchQuerySupportType launchQuerySupportType)
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(uri.Scheme))
            {
                var registered = key?.GetValue("URL Protocol") != null;
                return TaskAsync.FromResult(registered ? LaunchQuerySupportStatus.Available : LaunchQuerySupportStatus.AppNotInstalled);
            }
        }
    }
}
