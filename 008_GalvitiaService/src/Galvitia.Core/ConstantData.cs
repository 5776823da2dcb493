using System;
using System.IO;

namespace Galvitia.Core
{
    /// <summary>
    /// Folders and files shared by the room program and its services.
    /// </summary>
    public static class ConstantData
    {
        /// <summary>
        /// The launcher's configuration folder under the common application data folder
        /// (%ProgramData%\GalbeLix\Launcher on Windows).
        /// </summary>
        public static string ConfigFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalbeLix", "Launcher");

        /// <summary>
        /// The configuration file, the same one ToolsLibraries' AppUtils reads.
        /// </summary>
        public static string ConfigFilePath { get; } = Path.Combine(ConfigFolder, "config.json");

        /// <summary>
        /// Tokens, logs and other files the program keeps between runs.
        /// </summary>
        public static string CacheFolder { get; } = Path.Combine(ConfigFolder, "Cache");
    }
}
