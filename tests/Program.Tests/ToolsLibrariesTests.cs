using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using ToolsLibraries;
using Xunit;

namespace Program.Tests
{
    public class ToolsLibrariesTests
    {
        /// <summary>Gives the process back the cultures it had when made.</summary>
        private sealed class CultureRestore : IDisposable
        {
            /// <summary>
            /// Captured when the instance is made, so create it before anything changes culture.
            /// </summary>
            private readonly CultureInfo culture = CultureInfo.CurrentCulture, uiCulture = CultureInfo.CurrentUICulture,
                defaultCulture = CultureInfo.DefaultThreadCurrentCulture, defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;

            public void Dispose()
            {
                // Restores both the current thread's cultures and the defaults for new threads.
                CultureInfo.CurrentCulture = culture;
                CultureInfo.CurrentUICulture = uiCulture;
                CultureInfo.DefaultThreadCurrentCulture = defaultCulture;
                CultureInfo.DefaultThreadCurrentUICulture = defaultUiCulture;
            }
        }

        [Fact]
        public void GetArgs_PairsDashKeysWithFollowingValues_CaseInsensitive()
        {
            // The test host runs as "testhost.exe --port N --endpoint E --role client ...":
            // the executable path is dropped and each "-key" collects the values after it.
            var args = AppUtils.GetArgs();

            // Relies on the test host's own command line containing "--role client".
            Assert.Equal("client", args["-ROLE"]);
            Assert.Equal(args["-role"], args["-Role"]);
            // The executable path is not taken as a key.
            Assert.DoesNotContain(args.Keys, k => k.EndsWith(".exe"));
        }

        [Fact]
        public void FileUtils_WritesABareFileName_AndLeavesAFolderCopiedOntoItselfAlone()
        {
            // A relative name lands in the working folder, and the finally deletes it.
            var name = "ToolsLibrariesTests." + Guid.NewGuid().ToString("N") + ".txt";
            var folder = Path.Combine(Path.GetTempPath(), "ToolsLibrariesTests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");
            try
            {
                // A name without a folder is written to the working folder.
                FileUtils.WriteAllText(name, "text");
                Assert.Equal("text", File.ReadAllText(name));

                // Copying a folder onto itself returns false and must not touch its files.
                Assert.False(FileUtils.TryCopy(folder, folder));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "notes.txt")));
            }
            finally
            {
                File.Delete(name);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task LanguageDictionary_LoadsProcessFile_FallsBackToNeutralCulture_AndTurnsSectionSignIntoNewLine()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization");
            Directory.CreateDirectory(folder);
            // The file name is the process name plus the neutral culture "_fr". The "fr-CA"
            // request reaches it only through that fallback.
            var file = Path.Combine(folder, Process.GetCurrentProcess().ProcessName + "_fr.json");
            File.WriteAllText(file, "{\"TimeMessage\":\"Ligne 1§Ligne 2\"}");
            // The dictionary sets the process culture: later tests get it back.
            using (new CultureRestore())
            try
            {
                var loaded = await LanguageDictionary.Default.TryInitializeAsync(new CultureInfo("fr-CA"));

                Assert.True(loaded);
                // Each § in a value becomes Environment.NewLine.
                Assert.Equal("Ligne 1" + Environment.NewLine + "Ligne 2", LanguageDictionary.Default["TimeMessage"]);
                // A missing key gives back the supplied default.
                Assert.Equal("missing", LanguageDictionary.Default.GetValue("NoSuchKey", "missing"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task SetCurrentLanguage_IsTheLauncherConfigsSelectedLanguage_ElseEnGb()
        {
            var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalbeLix", "Launcher", "config.json");
            // Refuses to run if a real launcher config exists, so the test never overwrites or
            // deletes one.
            Assert.False(File.Exists(config));
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "{\"SelectedLanguage\":\"fr-FR\"}");
            using (new CultureRestore())
            try
            {
                Assert.Equal("fr-FR", (await AppUtils.SetCurrentLanguageAsync()).Name);

                File.Delete(config);
                // With no config the language falls back to en-GB.
                Assert.Equal("en-GB", (await AppUtils.SetCurrentLanguageAsync()).Name);
            }
            finally
            {
                File.Delete(config);
            }
        }
    }
}
