// Stand-in for the whiteboard host SDK: application settings, read through CoreLibraries' AppUtils.
using CoreLibraries.Common;

namespace WhiteboardBase
{
    public static class Utils
    {
        public static T GetAppSettingsKey<T>(string key, T defaultValue = default) => AppUtils.GetAppSettingsKey(key, defaultValue);
    }
}
