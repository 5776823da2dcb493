/*
 * Stores the service configuration as a JSON object whose values are themselves JSON strings,
 * rebuilds a MainState from it, and applies machine-side effects such as per-user registry
 * policies and image and script folders. Loading and both save methods use the same four keys:
 * SelectedLanguage, ConfigurationKeys, Applications and ConferenceSystems. The two save methods
 * share one lock so their writes do not interleave. A FileSystemWatcher made at construction
 * passes later edits of config.json through a three-second gate into the callback set by
 * SetupRefreshApps. The copy methods keep the Images and Scripts subfolders in step with the lists
 * passed in.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galvitia.Service.Helper;
using Galvitia.Core;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Galvitia.MVVM.Converter;
using Galvitia.MVVM.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using GalbeLix.Service.Interface;
using GalbeLix.State;
using GalbeLix.State.SubState;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using GalbeLix.State.Wizard;
using System.Reflection;
using Galvitia.Service.Data;

namespace GalbeLix.Service
{
    public class GalbeLixResourceService : IGalbeLixResourceService
    {
        [DllImport("user32.dll", EntryPoint = "SendNotifyMessage", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);

        /// <summary>
        /// Bound to SendMessageTimeout with a StringBuilder lParam, so a text such as "Policy" can
        /// be sent as the name of the changed area.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint SendMessageTimeoutText(IntPtr hWnd, int msg, int countOfChars, StringBuilder text, SendMessageTimeoutFlags flags, uint uTImeoutj, out IntPtr result);

        /// <summary>
        /// Target handle meaning every top-level window; RefreshWindowPolicy sends to it.
        /// </summary>
        const int HWND_BROADCAST = 0xffff;
        const int WM_WININICHANGE = 0x001A;
        /// <summary>
        /// WM_WININICHANGE and WM_SETTINGCHANGE share one message number; RefreshWindowPolicy uses
        /// the first name.
        /// </summary>
        const int WM_SETTINGCHANGE = 0x001A;

        /// <summary>
        /// Win32 flags for SendMessageTimeout; only SMTO_ABORTIFHUNG is passed here.
        /// </summary>
        [FlagsAttribute]
        private enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
            SMTO_ERRORONEXIT = 0x20
        }

        /// <summary>
        /// Made only when the config file exists at construction; otherwise null, and
        /// SetupRefreshApps then attaches no handlers.
        /// </summary>
        public FileSystemWatcher ConfigWatcher { get; private set; }


        /// <summary>
        /// Fallback configuration values, used when the file has no ConfigurationKeys entry or an
        /// empty one, and when loading throws.
        /// </summary>
        public Dictionary<string, string> DefaultConfigKeys = new Dictionary<string, string>()
        {
            { "WhiteboardEmailSender", "" },
            { "WhiteboardSMTPServer", "" },
            { "WhiteboardSMTPPassword", "" },
            { "WhiteboardSMTPPort", "" },
            { "WhiteboardSMTPSSL", "True" }
        };

        /// <summary>
        /// Used only by the keyed TryDeserialize overload, so ImmutableDictionary values with
        /// string keys can be read back; the saves use JsonConvert defaults.
        /// </summary>
        public JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings()
        {
            Converters = new List<JsonConverter>()
            {
                new ImmutableDictionaryConverter<string, int>(),
                new ImmutableDictionaryConverter<string, string>(),
                new ImmutableDictionaryConverter<string, bool>()
            }
        };

        /// <summary>
        /// Time of the last change that reached the refresh callback; MinValue lets the first
        /// change pass the three-second gate.
        /// </summary>
        DateTime _lastAppRefresh = DateTime.MinValue;
        /// <summary>
        /// Set once by SetupRefreshApps; while it is null, file change events are ignored.
        /// </summary>
        private Action<IEnumerable<ApplicationState>> _appRefreshCommand;
        /// <summary>
        /// Serializes SaveConfigurationToFile and SaveAppsToConfigurationFile against each other;
        /// loading does not take it.
        /// </summary>
        object _lockConfig = new object();

        public GalbeLixResourceService()
        {
            // No watcher is made when the file is missing, so a config file created later is not
            // watched by this instance.
            if (System.IO.File.Exists(ConstantData.ConfigFilePath))
            {
                // Watches only config.json directly in the config folder; events start at once,
                // but no handler exists until SetupRefreshApps runs.
                ConfigWatcher = new FileSystemWatcher(ConstantData.ConfigFolder, "config.json")
                {
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true,
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                };
            }
        }

        /// <summary>
        /// Runs on a watcher thread for each config.json event, reloads the file and hands its
        /// application list to the stored callback.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            // Created, Deleted and Renamed events are skipped, as are all events before a callback
            // is set.
            if (e.ChangeType == WatcherChangeTypes.Changed && _appRefreshCommand != null)
            {
                // One write can raise several Changed events. Example: after a refresh at t=0, an
                // event at t=2 is dropped (2 is not above 3) and one at t=4 passes.
                if (DateTime.Now.Subtract(_lastAppRefresh).TotalSeconds > 3)
                {
                    try
                    {
                        // Reads the path from the event. If loading fails, the fallback MainState
                        // has a null ApplicationManagerState, so this access throws and the catch
                        // below logs it instead of calling back.
                        var newApps = LoadConfigurationFromFile(e.FullPath).ApplicationManagerState.Applications;
                        if (newApps != null)
                        {
                            // The timestamp moves only after a successful parse, so a failed read
                            // does not block the next event.
                            _lastAppRefresh = DateTime.Now;
                            _appRefreshCommand(newApps);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "ConfigWatcher.OnChanged");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a MainState with defaults filled in piece by piece. A missing or unreadable file
        /// gives null props, so apps and saved systems are null, ConfigurationKeys come from
        /// DefaultConfigKeys and the language is en-US. Only an exception outside the Try helpers
        /// reaches the catch, which returns defaults with no application or conference state.
        /// </summary>
        public MainState LoadConfigurationFromFile(string filePath = null)
        {
            try
            {
                // TryReadFile returns an empty string on any read error instead of throwing.
                string mainContent = TryReadFile(filePath ?? ConstantData.ConfigFilePath);

                // The top level is a flat string map, and each value is JSON parsed separately
                // below by key; an empty or malformed file gives null here.
                Dictionary<string, string> originalProps = TryDeserialize<Dictionary<string, string>>(mainContent);

                IEnumerable<ApplicationState> apps = TryDeserialize<IEnumerable<ApplicationState>>(originalProps, "Applications");

                IEnumerable<ConferenceApplicationState> systems = TryDeserialize<IEnumerable<ConferenceApplicationState>>(originalProps, "ConferenceSystems");

                // Built-in conference systems, added to the result in this order even when the
                // file lists none.
                string[] conferenceSystems = new string[]
                {
                    "Teams",
                    "GoogleMeet",
                    "Zoom",
                    "CiscoWebEx"
                };

                List<ConferenceApplicationState> confs = new List<ConferenceApplicationState>();

                foreach (var item in conferenceSystems)
                {
                    // Converts the name to the enum, or None when unknown; FindIndex then gives
                    // the position of the enum's name in the array, e.g. "Zoom" gives 2.
                    var type = item.ToEnum(ConferenceSystemType.None);
                    confs.Add(new ConferenceApplicationState(type, Array.FindIndex(conferenceSystems, el => string.Equals(el, type.ToString())),
                        type.GetEnumDescription(), ConferenceSystemHelper.GetDefaultPath(type), false, false));
                }

                // Saved entries are matched to built-ins by Name: a match takes only the saved
                // Allowed flag, and an unmatched entry is appended as stored.
                if (systems != null)
                {
                    foreach (var item in systems)
                    {
                        var sys = confs.FirstOrDefault(d => d.Name == item.Name);
                        if (sys != null)
                        {
                            sys.Allowed = item.Allowed;
                        }
                        else
                        {
                            confs.Add(item);
                        }
                    }
                }

                // A missing key or bad JSON gives null here, and null or empty falls back to the
                // defaults.
                ImmutableDictionary<string, string> configValues = TryDeserialize<ImmutableDictionary<string, string>>(originalProps, "ConfigurationKeys");

                if (configValues == null || configValues.Count == 0)
                {
                    configValues = DefaultConfigKeys.ToImmutable();
                }

                Logger.Debug("LoadConfigurationFromFile - Configuration properly loaded");

                // Side effect: sets the static current language. No key, or a value of length 0 or
                // 1, gives en-US.
                LocalizationHelper.CurrentLanguage = originalProps != null && originalProps.ContainsKey("SelectedLanguage") && originalProps["SelectedLanguage"].Length > 1 ? originalProps["SelectedLanguage"] : "en-US";

                // Meetings, search results and the language list start empty; the six flags start
                // false.
                return new MainState(string.Empty, Enumerable.Empty<MeetingState>(), Enumerable.Empty<MeetingState>(), Enumerable.Empty<SearchUserData>(), null, new LocalizationState(LocalizationHelper.CurrentLanguage, Enumerable.Empty<LocalizationLanguageState>()), configValues, new ApplicationManagerState(apps),
                    new ConferenceSystemState(confs), false, false, false, false, false, false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "LoadConfigurationFromFile - Error while loading configuration");
                return new MainState(string.Empty, Enumerable.Empty<MeetingState>(), Enumerable.Empty<MeetingState>(), Enumerable.Empty<SearchUserData>(), null, new LocalizationState("en-US", Enumerable.Empty<LocalizationLanguageState>()), DefaultConfigKeys.ToImmutable(), null, null, false, false, false, false, false, false);
            }
        }

        /// <summary>
        /// Writes the state to filePath, or to the default config path when filePath is blank,
        /// under the same four keys LoadConfigurationFromFile reads. Each section becomes a JSON
        /// string before the outer map is serialized, so the file holds nested JSON strings. Event
        /// log entries mark each step, so the last entry shows how far a failed save got.
        /// </summary>
        public void SaveConfigurationToFile(MainState state, string filePath = "")
        {
            using (var eventLog1 = new System.Diagnostics.EventLog("Application"))
            {
                eventLog1.Source = "Application";
                eventLog1.WriteEntry("StartSaveConfigurationToFile", EventLogEntryType.Information, 101, (short)1);
                // Held across building and writing, so SaveAppsToConfigurationFile cannot write
                // between them.
                lock (_lockConfig)
                {
                    var content = new Dictionary<string, string>() { { "SelectedLanguage", state.LocalizationState.SelectedLanguage.ToString() } };
                    eventLog1.WriteEntry("AddedSelectedLanguage", EventLogEntryType.Information, 101, (short)1);
                    content.Add("ConfigurationKeys", JsonConvert.SerializeObject(state.ConfigurationValues));
                    eventLog1.WriteEntry("AddedConfigurationKeys", EventLogEntryType.Information, 101, (short)1);
                    content.Add("Applications", JsonConvert.SerializeObject(state.ApplicationManagerState.Applications));
                    eventLog1.WriteEntry("AddedApplications", EventLogEntryType.Information, 101, (short)1);
                    content.Add("ConferenceSystems", JsonConvert.SerializeObject(state.ConferenceSystemState.Applications));
                    eventLog1.WriteEntry("AddedConferenceSystems", EventLogEntryType.Information, 101, (short)1);
                    string result = JsonConvert.SerializeObject(content, Formatting.Indented);
                    eventLog1.WriteEntry("Serialized", EventLogEntryType.Information, 101, (short)1);
                    // The directory is created only for a custom path; for the default path no
                    // directory is created.
                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        eventLog1.WriteEntry("StringNotNull", EventLogEntryType.Information, 101, (short)1);
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(filePath)))
                        {
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
                            eventLog1.WriteEntry("DirectoryWritten", EventLogEntryType.Information, 101, (short)1);
                        }
                    }
                    eventLog1.WriteEntry("FileStartWrite", EventLogEntryType.Information, 101, (short)1);
                    var path = !string.IsNullOrWhiteSpace(filePath) ? filePath : ConstantData.ConfigFilePath;
                    System.IO.File.WriteAllText(path, result);
                    // After each write, the given SID gets FullControl on the file.
                    PermissionHelper.AddRightToFile(path, "S-1-5-32-545", FileSystemRights.FullControl, AccessControlType.Allow);
                    eventLog1.WriteEntry("FileWritten", EventLogEntryType.Information, 101, (short)1);
                    Logger.Debug("SaveConfigurationToFile - Configuration properly saved");
                }
            }
        }

        /// <summary>
        /// Replaces only the application list: it reloads everything else from the default file,
        /// swaps in appsState and writes the same four keys back to the default path. The load is
        /// inside the lock, so SaveConfigurationToFile cannot write between this read and write.
        /// </summary>
        public void SaveAppsToConfigurationFile(ApplicationManagerState appsState)
        {
            lock (_lockConfig)
            {
                var substate = LoadConfigurationFromFile();
                var newContent = substate.With(
                                   applicationManagerState: appsState);
                string result = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "SelectedLanguage", newContent.LocalizationState.SelectedLanguage.ToString() }, { "ConfigurationKeys", JsonConvert.SerializeObject(newContent.ConfigurationValues) }, { "Applications", JsonConvert.SerializeObject(newContent.ApplicationManagerState.Applications) }, { "ConferenceSystems", JsonConvert.SerializeObject(newContent.ConferenceSystemState.Applications) } },
               Formatting.Indented);
                System.IO.File.WriteAllText(ConstantData.ConfigFilePath, result);
                PermissionHelper.AddRightToFile(ConstantData.ConfigFilePath, "S-1-5-32-545", FileSystemRights.FullControl, AccessControlType.Allow);
                Logger.Debug("SaveAppsToConfigurationFile - Configuration properly saved");
            }
        }

        /// <summary>
        /// Returns an empty string on any read error, including a missing file.
        /// </summary>
        private string TryReadFile(string path)
        {
            try
            {
                return System.IO.File.ReadAllText(path);
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns null instead of throwing on malformed JSON.
        /// </summary>
        private T TryDeserialize<T>(string content)
            where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(content);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Parses the JSON string stored under key. A null map gives null, and so does a missing
        /// key, because the indexer's exception is caught here.
        /// </summary>
        private T TryDeserialize<T>(Dictionary<string, string> dictionary, string key)
            where T : class
        {
            try
            {
                if(dictionary == null)
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<T>(dictionary[key], this.JsonSerializerSettings);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Writes per-user shell restrictions into the user's registry hive when enabled and
        /// removes them when disabled, then broadcasts a policy change so running windows pick it
        /// up. Missing keys are created. Exceptions are rethrown after the finally block disposes
        /// the opened keys.
        /// </summary>
        public void SetKioskMode(string userSid, bool enabled)
        {
            // A blank SID is rejected before any registry access; an invalid SID string makes
            // SecurityIdentifier throw.
            if (string.IsNullOrWhiteSpace(userSid)) throw new System.ArgumentNullException(nameof(userSid));

            using (var userReg = new UserRegistry(new SecurityIdentifier(userSid), true))
            {
                RegistryKey kSystem = null;
                RegistryKey kExplorer = null;
                RegistryKey kAutoplay = null;
                RegistryKey kEdgeUI = null;
                try
                {
                    kSystem = userReg.RootKey?.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", true);
                    kExplorer = userReg.RootKey?.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", true);
                    kAutoplay = userReg.RootKey?.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\AutoplayHandlers", true);
                    kEdgeUI = userReg.RootKey?.CreateSubKey("Software\\Policies\\Microsoft\\Windows\\EdgeUI", true);

                    // Each value is written as an int, so as a DWORD; each is 1 except the two
                    // drive masks and AllowEdgeSwipe, which is 0.
                    if (enabled)
                    {
                        //Turn system functions off 
                        kSystem?.SetValue("DisableTaskMgr", 1);
                        kSystem?.SetValue("DisableLockWorkstation", 1);
                        kSystem?.SetValue("DisableChangePassword", 1);

                        //Turn explorer functions off 

                        //Disable Desktop
                        kExplorer?.SetValue("NoDesktop", 1);

                        //Disable Logoff
                        kExplorer?.SetValue("NoLogoff", 1);

                        //Disable Close
                        kExplorer?.SetValue("NoClose", 1);

                        //Disable Start Menu Logoff
                        kExplorer?.SetValue("StartMenuLogOff", 1);

                        //Disable Run
                        kExplorer?.SetValue("NoRun", 1);

                        //Disable Search
                        kExplorer?.SetValue("NoSearch", 1);

                        //Disable Right Click on Desktop
                        kExplorer?.SetValue("NoViewContextMenu", 1);

                        //Disable Tray Right Click
                        kExplorer?.SetValue("NotrayContextMenu", 1);

                        //Disable Recent Docs
                        kExplorer?.SetValue("NoRecentDocsMenu", 1);

                        //Disable Control Panel
                        kExplorer?.SetValue("NoControlPanel", 1);

                        //Disable Manage Item (Rt-Click My Computer)
                        kExplorer?.SetValue("NoManageMyComputerVerb", 1);

                        //Disable Taskbar Settings
                        kExplorer?.SetValue("NoSetTaskbar", 1);

                        //Disable Folder options and Find
                        kExplorer?.SetValue("NoFind", 1);

                        //Disable properties in Rt-Click My Computer
                        kExplorer?.SetValue("NopropertiesMyComputer", 1);

                        //Disable windows keys
                        kExplorer?.SetValue("NoWinKeys", 1);

                        //Hide Drives
                        kExplorer?.SetValue("NoDrives", 0x0004);
                        // Both drive values take the same mask.
                        kExplorer?.SetValue("NoViewOnDrive", 0x0004);

                        //Disable tools to the right of files
                        kEdgeUI.SetValue("AllowEdgeSwipe", 0);
                        kEdgeUI.SetValue("DisableHelpSticker", 1);

                        //Turn off autorun
                        kAutoplay?.SetValue("DisableAutoplay", 1);
                    }
                    else
                    {
                        //Delete Restrictions
                        kSystem?.DeleteValue("DisableTaskMgr", false);
                        // Passing false to DeleteValue ignores values that are already absent, so
                        // disabling twice does not throw.
                        kSystem?.DeleteValue("DisableLockWorkstation", false);
                        kSystem?.DeleteValue("DisableChangePassword", false);

                        //Remove explorer restrictions

                        //Enable Desktop
                        kExplorer?.DeleteValue("NoDesktop", false);

                        //Enable Logoff
                        kExplorer?.DeleteValue("NoLogoff", false);

                        //Enable Close
                        kExplorer?.DeleteValue("NoClose", false);

                        //Enable Start Menu Logoff
                        kExplorer?.DeleteValue("StartMenuLogOff", false);

                        //Enable Run
                        kExplorer?.DeleteValue("NoRun", false);

                        //Enable Search
                        kExplorer?.DeleteValue("NoSearch", false);

                        //Enable Right Click on Desktop
                        kExplorer?.DeleteValue("NoViewContextMenu", false);

                        //Enable Tray Right Click
                        kExplorer?.DeleteValue("NotrayContextMenu", false);

                        //Enable Recent Docs
                        kExplorer?.DeleteValue("NoRecentDocsMenu", false);

                        //Enable Control Panel
                        kExplorer?.DeleteValue("NoControlPanel", false);

                        //Enable Manage Item (Rt-Click My Computer)
                        kExplorer?.DeleteValue("NoManageMyComputerVerb", false);

                        //Enable Taskbar Settings
                        kExplorer?.DeleteValue("NoSetTaskbar", false);

                        //Enable Folder options and Find
                        kExplorer?.DeleteValue("NoFind", false);

                        //Enable properties in Rt-Click My Computer
                        kExplorer?.DeleteValue("NopropertiesMyComputer", false);

                        //Enable windows keys
                        kExplorer?.DeleteValue("NoWinKeys", false);

                        //Show Drives
                        kExplorer?.DeleteValue("NoDrives", false);
                        kExplorer?.DeleteValue("NoViewOnDrive", false);

                        //Enable tools to the right of files
                        kEdgeUI.SetValue("AllowEdgeSwipe", 1);
                        // The EdgeUI values are written back with the opposite numbers instead of
                        // being deleted, so they stay in the hive after disabling.
                        kEdgeUI.SetValue("DisableHelpSticker", 0);

                        //Enable autorun
                        kAutoplay?.DeleteValue("DisableAutoplay", false);
                    }

                    // Runs only after all writes succeed; an exception above skips the broadcast.
                    RefreshWindowPolicy();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // Each key is disposed even on failure; the using block disposes the
                    // UserRegistry afterwards.
                    kSystem?.Dispose();
                    kExplorer?.Dispose();
                    kAutoplay?.Dispose();
                    kEdgeUI?.Dispose();
                }
            }
        }

        /// <summary>
        /// Broadcasts WM_WININICHANGE with the text "Policy" to all top-level windows, skipping
        /// hung ones and waiting up to 5000 ms for each; the result is discarded.
        /// </summary>
        private void RefreshWindowPolicy()
        {
            IntPtr result;
            SendMessageTimeoutText((IntPtr)HWND_BROADCAST, WM_WININICHANGE, 0, new StringBuilder("Policy"), SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 5000, out result);
        }

        /// <summary>
        /// Walks up from the given path until a folder holds GalbeLix-Elevated.exe. From
        /// C:\App\bin\Main.exe it tries C:\App\bin\Main.exe\GalbeLix-Elevated.exe, then the same
        /// name in C:\App\bin, then C:\App, then C:\. At the root GetDirectoryName returns null,
        /// and the next call throws.
        /// </summary>
        private string GetElevatedPath(string fromDirectory)
        {
            if (fromDirectory == null)
            {
                throw new Exception("\"GalbeLix-Elevated.exe\" not found.");
            }

            string path = System.IO.Path.Combine(fromDirectory, "GalbeLix-Elevated.exe");
            if (System.IO.File.Exists(path))
            {
                return path;
            }
            else
            {
                return GetElevatedPath(System.IO.Path.GetDirectoryName(fromDirectory));
            }
        }

        /// <summary>
        /// Starts the helper found from the entry assembly's location with command as its
        /// arguments, blocks until it exits, and turns any non-zero exit code into an exception;
        /// errors from the lookup propagate.
        /// </summary>
        public void ExecuteElevated(string command)
        {
            var elevatedPath = GetElevatedPath(System.Reflection.Assembly.GetEntryAssembly().Location);
            
            // Starts through the shell, with the helper's own folder as the working directory.
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = elevatedPath,
                 Arguments = command,
                 WorkingDirectory = System.IO.Path.GetDirectoryName(elevatedPath),
                 UseShellExecute = true
            });
            process.WaitForExit();
            if(process.ExitCode != 0)
            {
                throw new Exception("The application has encountered an unknown error. Please contact the support.");
            }
        }

        /// <summary>
        /// Syncs the Images subfolder to the given list. Existing jpg, jpeg and png files whose
        /// full path is not in the list are deleted, entries already pointing into the folder are
        /// left as they are, and other existing source files are copied in under new names. A blank
        /// path means the config folder.
        /// </summary>
        public void CopyImagesTo(List<WizardImageState> images, string path = "")
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                path = ConstantData.ConfigFolder;
            }

            path = System.IO.Path.Combine(path, "Images");

            if (System.IO.Directory.Exists(path))
            {
                List<string> currentImages = System.IO.Directory.GetFiles(path)
                   .Where(s => s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                   s.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   s.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                   .ToList();

                // Comparison is by exact full path string, so a file in the folder is kept only
                // when some entry's FilePath names it exactly.
                currentImages.Where(f => !images.Any(i => i.FilePath == f)).ToList().ForEach(i => System.IO.File.Delete(i));

                // Reassigns only the local variable; the caller's list is not changed.
                images = images.Where(i => !currentImages.Any(c => c == i.FilePath)).ToList();

            }
            else
            {
                System.IO.Directory.CreateDirectory(path);
            }

            for (int i = 0; i < images.Count; i++)
            {
                // Missing source files are skipped without error.
                if (System.IO.File.Exists(images[i].FilePath))
                {
                    // The name is FileType, a timestamp to the minute and the index in the
                    // filtered list, plus the source extension, e.g. index 2 of a .png ends in
                    // "_2.png". File.Copy here does not overwrite, so an existing target name
                    // throws.
                    var nameFile = $"{images[i].FileType}_{DateTime.Now.ToString("yyyyMMdd_HHmm")}_{i}" + System.IO.Path.GetExtension(images[i].FilePath);
                    System.IO.File.Copy(images[i].FilePath, System.IO.Path.Combine(path, nameFile));
                }
            }
        }

        /// <summary>
        /// Does the same sync as CopyImagesTo for .ps1 files in the Scripts subfolder, but new
        /// copies get the first free name of the form OnEndSession_n.
        /// </summary>
        public void CopyScriptsTo(List<string> scripts, string path = "")
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                path = ConstantData.ConfigFolder;
            }

            path = System.IO.Path.Combine(path, "Scripts");

            if (System.IO.Directory.Exists(path))
            {
                // EndsWith without a comparison type is case-sensitive, so "X.PS1" is not listed
                // and never deleted.
                List<string> currentScripts = System.IO.Directory.GetFiles(path)
                   .Where(s => s.EndsWith(".ps1"))
                   .ToList();

                currentScripts.Where(f => !scripts.Any(i => i == f)).ToList().ForEach(i => System.IO.File.Delete(i));

                scripts = scripts.Where(i => !currentScripts.Any(c => c == i)).ToList();

            }
            else
            {
                System.IO.Directory.CreateDirectory(path);
            }

            // n is declared outside the per-script step, so numbering continues across scripts.
            // Example: with OnEndSession_0.ps1 kept, the first new script tries 0 (taken) and
            // lands on 1, and the next starts at 2.
            for (int i = 0, n = 0; i < scripts.Count; i++)
            {
                if (System.IO.File.Exists(scripts[i]))
                {
                    string nameFile;
                    do
                    {
                        nameFile = $"OnEndSession_{n++}" + System.IO.Path.GetExtension(scripts[i]);
                    }
                    while (System.IO.File.Exists(System.IO.Path.Combine(path, nameFile)));
                    System.IO.File.Copy(scripts[i], System.IO.Path.Combine(path, nameFile));
                }
            }
        }

        /// <summary>
        /// Lists jpg, jpeg and png files in the Images subfolder, matching extensions
        /// case-insensitively through ToLower, as WizardImageState(file name, full path). An absent
        /// folder or no matches give an empty list.
        /// </summary>
        public List<WizardImageState> LoadImagesFrom(string path = "")
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                path = ConstantData.ConfigFolder;
            }

            path = System.IO.Path.Combine(path, "Images");

            if (System.IO.Directory.Exists(path))
            {
                var files = System.IO.Directory.GetFiles(path)
                    .Select(f => new
                    {
                        FileName = System.IO.Path.GetFileName(f),
                        Path = f,
                        Extension = System.IO.Path.GetExtension(f)
                                        .ToLower()
                    })
                    .Where(s => s.Extension == ".jpg" ||
                    s.Extension == ".jpeg" ||
                    s.Extension == ".png")
                    .ToList();

                if (files.Any())
                {
                    return files.Select(i => new WizardImageState(i.FileName, i.Path)).ToList();
                }
            }

            return new List<WizardImageState>();
        }

        /// <summary>
        /// Loads the current file, sets key to username in ConfigurationValues, saves to the
        /// default path, then asks DataProvider to reload.
        /// </summary>
        public void ChangeRoomCalendarUsername(string key, string username)
        {
            var originalState = LoadConfigurationFromFile();
            var substate = originalState.With(configurationValues: originalState.ConfigurationValues.Set(key, username));
            SaveConfigurationToFile(substate);
            DataProvider.ReloadConfiguration();
        }

        /// <summary>
        /// Accepts only the first non-null callback; later calls do nothing, so the watcher
        /// handlers are never attached twice.
        /// </summary>
        public void SetupRefreshApps(Action<IEnumerable<ApplicationState>> appRefreshCommand)
        {
            if (_appRefreshCommand == null && appRefreshCommand != null)
            {
                _appRefreshCommand = appRefreshCommand;
                // Without a watcher the callback is stored but never invoked.
                if (ConfigWatcher != null)
                {
                    ConfigWatcher.Changed += OnConfigFileChanged;
                    ConfigWatcher.Error += OnConfigFileError;
                }
            }
        }

        /// <summary>
        /// Watcher errors are only logged; the watcher is not restarted.
        /// </summary>
        private void OnConfigFileError(object sender, ErrorEventArgs e)
        {
            Logger.Error(e.GetException(), "OnConfigFileError");
        }
    }


}
