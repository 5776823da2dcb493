/*
 * Parses command-line switches into a case-insensitive dictionary and chooses the UI culture at
 * startup. The language lookup expands the config path with FileUtils, reads it as a JSON string
 * map, and asks LanguageDictionary.Default to load the named culture. A missing file, missing key,
 * bad culture name, failed load or any exception ends in the en-GB fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace ToolsLibraries
{
    public class AppUtils
    {
        static readonly string ConfigFilePath = "{CommonDataDirectory}/GalbeLix/Launcher/config.json";
        const string LanguageKeyName = "SelectedLanguage";

        /// <summary>
        /// 获取参数字典
        /// </summary>
        public static Dictionary<string, string> GetArgs()
        {
            var parms = Environment.GetCommandLineArgs();

            Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string key = null;
            string value = string.Empty;
            // Each "-name" starts a new key, and later plain items are joined with spaces as its
            // value. Anything before the first switch, such as the executable path, is skipped.
            // For "app.exe -lang zh CN -debug" the result is lang="zh CN" and debug="".
            foreach (var item in parms)
            {
                if (item.StartsWith("-"))
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Add throws ArgumentException when a switch repeats, even with different
                        // case, because the comparer ignores case.
                        args.Add(key, value.Trim());
                    }

                    key = item.Substring(1);
                    value = string.Empty;
                }
                else if (!string.IsNullOrEmpty(key))
                {
                    value += item + " ";
                }
            }

            if (!string.IsNullOrEmpty(key))
            {
                args.Add(key, value.Trim());
            }

            return args;
        }

        /// <summary>
        /// 初始化语言
        /// 读取 launcher config.json 指定的，未指定使用默认的
        /// </summary>
        /// <returns>语言信息</returns>
        public static async Task<CultureInfo> SetCurrentLanguageAsync()
        {
            try
            {
                var filePath = FileUtils.GetAbsolutePath(ConfigFilePath);
                var config = await Task.Run(() =>
                {
                    return FileUtils.ReadFrom<Dictionary<string, string>>(filePath);
                });

                if (config != null && config.TryGetValue(LanguageKeyName, out var lanugage))
                {
                    var culture = new CultureInfo(lanugage);
                    var loaded = await LanguageDictionary.Default.TryInitializeAsync(culture);

                    // A false or null result falls through to the en-GB fallback.
                    if (loaded == true)
                    {
                        return culture;
                    }
                }
            }
            catch (Exception)
            {
            }

            // The fallback culture is only returned; nothing here loads its language file.
            return new CultureInfo("en-GB");
        }
    }
}
