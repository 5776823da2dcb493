/*
 * Exposes the service's settings as static properties read from a string-keyed configuration
 * dictionary, and loads the branding images and background rotation. The static constructor makes
 * sure the config folder exists and seeds the config file from a start file when it is absent. It
 * then loads the configuration and the screen list and passes the configured version and vendor
 * on, all before any member is used. Most properties re-read the current dictionary on every
 * access and turn its strings into typed values through the TryConvert helpers, so a later
 * ReloadConfiguration takes effect at once. A few values are cached instead: the room name, the
 * Teams-client choice, and the logo and background state that LoadTheme sets and NextBackground
 * rotates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using Newtonsoft.Json;
using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.State;
using Galvitia.State.Data;
using GalbeLix.State.Enum;
using Galvitia.State.Enum;
using GalbeLix.State.Wizard;
using Windows.System;

namespace GalbeLix.Service
{
    public static class DataProvider
    {
        /// <summary>
        /// Providers shared by the actors.
        /// </summary>
        public static class Shared
        {
            /// <summary>
            /// Created once during type initialization and handed to every caller for the life of
            /// the process.
            /// </summary>
            public static SharedCalendarProvider CalendarProvider { get; } = new SharedCalendarProvider();
        }

        private static readonly GalbeLixResourceService _resourceService = new GalbeLixResourceService();
        /// <summary>
        /// Secrets are decrypted at the moment a property is read, so no decrypted value is kept in
        /// a field.
        /// </summary>
        private static readonly CryptographicService _cryptographicService = new CryptographicService();
        /// <summary>
        /// Replaced as a whole by ReloadConfiguration. Since the properties read through this field
        /// on each access, a reload reaches all of them at once, except the cached values below.
        /// </summary>
        private static ImmutableDictionary<string, string> configurationContent;
        /// <summary>
        /// Filled by ReloadScreensDefinitions; ScreenDefinitions turns a null here into an empty
        /// list.
        /// </summary>
        private static List<ScreenDefinition> _screenDefinitions;
        /// <summary>
        /// Cache for RoomName, refilled only while it is empty or whitespace.
        /// </summary>
        private static string _roomName;
        /// <summary>
        /// Null means not yet worked out. UseTeamsDesktopClient fills it on first read, and
        /// ReloadConfiguration does not reset it.
        /// </summary>
        private static bool? _UseTeamsDesktopClient;

        /// <summary>
        /// LoadTheme appends to this queue without clearing it first. NextBackground takes from the
        /// head and puts usable entries back at the tail.
        /// </summary>
        public static Queue<Uri> BackgroundImages { get; private set; } = new Queue<Uri>();

        /// <summary>
        /// Constructs the instance of the data provider.
        /// </summary>
        static DataProvider()
        {
            // ensure that the configuration directory exists
            Directory.CreateDirectory(ConstantData.ConfigFolder);

            // try to move the default config file to its configured config location
            if (!File.Exists(ConstantData.ConfigFilePath) && File.Exists("config-start.json"))
            {
                // Copies only when no config exists yet, so an existing config is never
                // overwritten. The start file is a relative path, resolved against the current
                // working directory.
                File.Copy("config-start.json", ConstantData.ConfigFilePath);
            }

            // The configuration must be loaded first, because the version and vendor below are
            // read from it.
            ReloadConfiguration();
            ReloadScreensDefinitions();
            // LoadTheme later builds its resource paths from
            // VersionPropertiesDefinition.Instance.Version and Vendor, so theme loading depends on
            // this step having run.
            VersionPropertiesDefinition.Instance.SetVersion(ProductVersion);
            VersionPropertiesDefinition.Instance.SetVendor(ProductVendor);
        }

        public static string ProductVersion => configurationContent.TryGetValueOrDefault("ProductVersion");

        public static string ProductVendor => configurationContent.TryGetValueOrDefault("ProductVendor");

        /// <summary>
        /// Decrypted on every read with an empty string as the second argument; the result is not
        /// cached.
        /// </summary>
        public static string LicenseKey => _cryptographicService.Decrypt(configurationContent.TryGetValueOrDefault("LicenseKey"), "");

        /// <summary>
        /// Enum.TryParse here is case-sensitive and also accepts a numeric string. A missing,
        /// misspelt or differently cased name falls back to Exchange2016.
        /// </summary>
        public static ExchangeVersion ExchangeVersion => TryConvertToEnum(configurationContent.TryGetValueOrDefault("ExchangeVersion"), ExchangeVersion.Exchange2016);

        public static string ExchangeAccountName => configurationContent.TryGetValueOrDefault("AccountName");

        public static string ExchangeAccountPassword => _cryptographicService.Decrypt(configurationContent.TryGetValueOrDefault("AccountPassword"), "");

        public static string ExchangeUrl => configurationContent.TryGetValueOrDefault("Office365URL");

        public static string ExchangeAccountRoomName => configurationContent.TryGetValueOrDefault("AccountRoomName");

        public static string ExchangeAccountDomainName => configurationContent.TryGetValueOrDefault("AccountDomainName");

        public static string CalendarProvider
        {
            // Yields empty rather than null when the license has no online calendar or the key is
            // missing, so callers can call Contains on it without a null check. The provider is
            // recognised by substring, e.g. "Office365" contains "Office".
            get
            {
                if (!VersionPropertiesDefinition.Instance.HasOnlineCalendar)
                {
                    return string.Empty;
                }

                return configurationContent.TryGetValueOrDefault("CalendarProvider") ?? string.Empty;
            }
        }


        public static string MicrosoftGraphEndpoint
        {
            get
            {
                // Both substrings must appear before gcc_endpoint.txt beside the assembly is
                // consulted; the first line of that file holds the Graph host.
                if (CalendarProvider.Contains("Office") && CalendarProvider.Contains("GCC"))
                {
                    string endpointFilePath = Path.Combine(SystemResourceService.GetAssemblyDirectory(),
                        "gcc_endpoint.txt");

                    // The file is read once for the line count and again for the value. With no
                    // file or an empty file, the public host below is returned.
                    if (File.Exists(endpointFilePath) && File.ReadAllLines(endpointFilePath).Length >= 1)
                    {
                        return File.ReadAllLines(endpointFilePath)[0]
                            .Trim();
                    }
                }

                return "graph.microsoft.com";
            }
        }

        public static string GraphLoginEndpoint
        {
            get
            {
                // Same rule as MicrosoftGraphEndpoint, but takes the second line of
                // gcc_endpoint.txt, so a one-line file yields the public login host.
                if (CalendarProvider.Contains("Office") && CalendarProvider.Contains("GCC"))
                {
                    string endpointFilePath = Path.Combine(SystemResourceService.GetAssemblyDirectory(),
                        "gcc_endpoint.txt");

                    if (File.Exists(endpointFilePath) && File.ReadAllLines(endpointFilePath).Length >= 2)
                    {
                        return File.ReadAllLines(endpointFilePath)[1]
                            .Trim();
                    }
                }

                return "login.microsoftonline.com";
            }
        }

        public static string MicrosoftOfficeUsername => configurationContent.TryGetValueOrDefault("MsGraphUsername");

        public static string GoogleCalendarUsername => configurationContent.TryGetValueOrDefault("GoogleCalendarUsername");

        /// <summary>
        /// Unlike GoogleCalendarUsername, this and GoogleCalendarName never return null.
        /// </summary>
        public static string GoogleCalendarId => configurationContent.TryGetValueOrDefault("GoogleCalendarId") ?? string.Empty;

        public static string GoogleCalendarName => configurationContent.TryGetValueOrDefault("GoogleCalendarName") ?? string.Empty;

        public static string ZoomEmail => configurationContent.TryGetValueOrDefault("ZoomEmail");

        public static string WebexEmail => configurationContent.TryGetValueOrDefault("CiscoWebExEmail");

        public static bool SmtpSendHealthCheck => TryConvertToBool(configurationContent.TryGetValueOrDefault("SmtpSendHealthCheck"), false);

        /// <summary>
        /// Returns 15 when the value is missing or not a whole number.
        /// </summary>
        public static int SmtpSendHealthCheckTime => TryConvertToInt(configurationContent.TryGetValueOrDefault("SmtpSendHealthCheckTime"), 15);

        public static string SmtpSendHealthCheckReceiver => configurationContent.TryGetValueOrDefault("SmtpSendHealthCheckReceiver");

        /// <summary>
        /// A new MailData is built on every read, so it reflects the configuration at that moment
        /// and decrypts both passwords again each time. SSL defaults to on, while the port is
        /// passed on as the raw, unparsed string.
        /// </summary>
        public static MailData MailData =>
            new MailData
            {
                UseSmtpToSendMail = TryConvertToBool(configurationContent.TryGetValueOrDefault("UseSmtpToSendMail"), false),
                SupportSmtpServer = configurationContent.TryGetValueOrDefault("WhiteboardSMTPServer"),
                SupportSmtpUsername = configurationContent.TryGetValueOrDefault("WhiteboardEmailSender"),
                SupportSmtpPassword = _cryptographicService.Decrypt(configurationContent.TryGetValueOrDefault("WhiteboardSMTPPassword"), ""),
                SupportSmtpServerPort = configurationContent.TryGetValueOrDefault("WhiteboardSMTPPort"),
                SupportSmtpEnableSsl = TryConvertToBool(configurationContent.TryGetValueOrDefault("WhiteboardSMTPSSL"), true),
                ExchangeVersion = ExchangeVersion,
                ExchangeAccountName = ExchangeAccountName,
                ExchangeAccountPassword = ExchangeAccountPassword,
                ExchangeUrl = ExchangeUrl,
                ExchangeAccountRoomName = ExchangeAccountRoomName,
                ExchangeAccountDomainName = ExchangeAccountDomainName
            };

        public static string RoomName
        {
            get
            {
                // The computer name is looked up once and kept; only an empty or whitespace cache
                // triggers another lookup.
                if (string.IsNullOrWhiteSpace(_roomName))
                {
                    _roomName = ComputerHelper.ExtractComputerName();
                }

                return _roomName;
            }
        }

        public static string RoomEmail
        {
            get
            {
                // The order of the checks below decides overlaps: a value containing both "Office"
                // and "Google" yields the Graph username. When CalendarProvider is empty because
                // there is no online calendar, nothing matches and the result is empty.
                var hasOffice365 = CalendarProvider.Contains("Office");
                var hasGoogle = CalendarProvider.Contains("Google");
                var hasExchange = CalendarProvider.Contains("Exchange");

                if (hasOffice365)
                {
                    return MicrosoftOfficeUsername;
                }

                if (hasGoogle)
                {
                    return GoogleCalendarUsername;
                }

                if (hasExchange)
                {
                    return ExchangeAccountName;
                }

                return string.Empty;
            }
        }

        public static bool RMSServerUrlOverwrite => TryConvertToBool(configurationContent.TryGetValueOrDefault("RMSServerUrlToggle"), false);

        public static string RMSServerUrl => configurationContent.TryGetValueOrDefault("RMSServerUrl");

        public static int ReloadUiTime => TryConvertToInt(configurationContent.TryGetValueOrDefault("ReloadUiTime"), 4);

        public static string VelvevoEmail => configurationContent.TryGetValueOrDefault("VelvevoEmail");

        public static string VelvevoPassword => _cryptographicService.Decrypt(configurationContent.TryGetValueOrDefault("VelvevoPassword"), "");


        /// <summary>
        /// Compared below against the current Windows user's SID.
        /// </summary>
        public static string KioskUserSid => configurationContent.TryGetValueOrDefault("KioskUserSid");

        /// <summary>
        /// True only when the flag parses as true and the configured SID equals the current user's
        /// SID, ignoring case. A missing SID never matches. The Windows identity is queried on
        /// every read.
        /// </summary>
        public static bool KioskModeEnabled => TryConvertToBool(configurationContent.TryGetValueOrDefault("KioskModeSelection"), false) && 
                                               string.Equals(KioskUserSid, WindowsIdentity.GetCurrent().User.ToString(), StringComparison.OrdinalIgnoreCase);


        public static bool WiredHdmiMonitorEnabled => TryConvertToBool(configurationContent.TryGetValueOrDefault("WiredHdmiMonitorEnabled"), false);

        public static bool WiredHdmiFullscreenEnabled => TryConvertToBool(configurationContent.TryGetValueOrDefault("WiredHdmiFullscreenEnabled"), false);

        public static bool WiredHdmiWithBarco => TryConvertToBool(configurationContent.TryGetValueOrDefault("WiredHdmiWithBarco"), false);

        public static bool PerformScreenSharingOnVideoSource => TryConvertToBool(configurationContent.TryGetValueOrDefault("PerformScreenSharingOnVideoSource"), false);

        public static bool RequestPinForProjection => TryConvertToBool(configurationContent.TryGetValueOrDefault("RequestProjectionActive"), false);

        public static string WiredHdmiVideoModel => configurationContent.TryGetValueOrDefault("WiredHdmiVideoModel");

        public static string WiredHdmiAudioModel => configurationContent.TryGetValueOrDefault("WiredHdmiAudioModel");

        /// <summary>
        /// Gets the time span in minutes, when the room is automatically free if it is not occupied by a participant. When the value is <c>zero</c> 
        /// the room is free after the meeting ends. The default value is: <c>5</c>.
        /// </summary>
        public static int FreeRoomDelay => TryConvertToInt(configurationContent.TryGetValueOrDefault("FreeRoomDelay"), 5);

        /// <summary>
        /// Gets the time span in minutes, when the room is automatically freed if no session is active. A value of <c>zero</c> 
        /// deactivates the auto room free function. The default value is: <c>0</c> (deactivated).
        /// </summary>
        public static int RoomAutoFreedTime => TryConvertToInt(configurationContent.TryGetValueOrDefault("RoomAutoFreedTime"), 0);

        public static int CanJoinDelay => TryConvertToInt(configurationContent.TryGetValueOrDefault("CanJoinDelay"), 15);

        /// <summary>
        /// Milliseconds between two reads of the room calendar.
        /// </summary>
        public static int CalendarRefreshInterval => TryConvertToInt(configurationContent.TryGetValueOrDefault("CalendarRefreshInterval"), 60000);

        /// <summary>
        /// Milliseconds without input after which the screensaver check runs.
        /// </summary>
        public static int ScreensaverTime => TryConvertToInt(configurationContent.TryGetValueOrDefault("ScreensaverTime"), 120000);

        /// <summary>
        /// Milliseconds between a check-in and the check-in end message to the occupation light.
        /// </summary>
        public static int WaitingTimeAfterCheckIn => TryConvertToInt(configurationContent.TryGetValueOrDefault("WaitingTimeAfterCheckIn"), 0);

        public static string CheckInStartLightWithServerMessageDeviceSn => configurationContent.TryGetValueOrDefault("CheckInStartLightWithServerMessageDeviceSn");

        public static string CheckInEndLightWithServerMessageDeviceSn => configurationContent.TryGetValueOrDefault("CheckInEndLightWithServerMessageDeviceSn");

        /// <summary>
        /// Same parsing rules as ExchangeVersion, so a differently cased or unknown name means
        /// None.
        /// </summary>
        public static StartInstantMode StartInstantMode => TryConvertToEnum<StartInstantMode>(configurationContent.TryGetValueOrDefault("StartInstantMode"), StartInstantMode.None);

        public static int MaxMeetingsInList => TryConvertToInt(configurationContent.TryGetValueOrDefault("MaxMeetingsInList"), 0);

        public static string WifiSSID => configurationContent.TryGetValueOrDefault("WifiSSID");

        /// <summary>
        /// Returned exactly as stored, unlike the other passwords, which are decrypted.
        /// </summary>
        public static string WifiPassword => configurationContent.TryGetValueOrDefault("WifiPassword");

        public static bool ShowWifiData => TryConvertToBool(configurationContent.TryGetValueOrDefault("ShowWifiData"), false);

        public static string DigitalSignageUrl => configurationContent.TryGetValueOrDefault("WebUrlBackground");

        public static bool DigitalSignageActive => TryConvertToBool(configurationContent.TryGetValueOrDefault("DigitalSignageActive"), false);

        public static int InstantMeetingDefaultDuration => TryConvertToInt(configurationContent.TryGetValueOrDefault("InstantMeetingDefaultDuration"), 30);

        public static CalendarPresentationEnum DisplayMeetingInfo
        {
            get
            {
                // Spaces are removed and the text is lowercased before matching, so "Title And
                // Organizer" becomes "titleandorganizer". A missing key becomes empty and, like
                // any unknown value, falls to the default case.
                var displayMeetingInfo = configurationContent.TryGetValueOrDefault("DisplayMeetingInfo")?.Replace(" ", "").ToLower() ?? string.Empty;
                switch (displayMeetingInfo)
                {
                    case "title":
                        return CalendarPresentationEnum.Title;
                    case "titleandorganizer":
                        return CalendarPresentationEnum.TitleAndOrganizer;
                    case "organizer":
                        return CalendarPresentationEnum.Organizer;
                    case "blank":
                        return CalendarPresentationEnum.Blank;
                    default:
                        return CalendarPresentationEnum.Title;
                }
            }
        }

        /// <summary>
        /// Set only by LoadTheme. It stays false until LoadTheme runs and finds a resource
        /// assembly.
        /// </summary>
        public static bool DisplayPoweredByLogo { get; private set; }

        /// <summary>
        /// True only when LoadTheme found both a served logo and a vendor logo resource.
        /// </summary>
        public static bool DisplayVendorLogoOverPowered { get; private set; }

        /// <summary>
        /// Stays Close unless the value is an exact, case-sensitive CountdownAction name or a
        /// number.
        /// </summary>
        public static CountdownAction DefaultExtendCountdownAction => TryConvertToEnum(configurationContent.TryGetValueOrDefault("DefaultExtendCountdownAction"), CountdownAction.Close);

        public static bool AllowMeetingExtension => TryConvertToBool(configurationContent.TryGetValueOrDefault("NotifyEndMeetingTimeoutEnabled"), false);

        /// <summary>
        /// Auto close when a meeting ends, will be closed in the specified time (seconds)
        /// </summary>
        public static int NotifyEndMeetingTimeout => TryConvertToInt(configurationContent.TryGetValueOrDefault("NotifyEndMeetingTimeout"), 30);

        /// <summary>
        /// Auto expand the meeting, for the specified time (minutes)
        /// </summary>
        public static int MeetingExtensionTime => TryConvertToInt(configurationContent.TryGetValueOrDefault("MeetingExtensionTime"), 15);

        public static bool IsHealthCheckEnabled => TryConvertToBool(configurationContent.TryGetValueOrDefault("IsHealthCheckEnabled"), false);

        public static bool HealthCheckSpeakerMute => TryConvertToBool(configurationContent.TryGetValueOrDefault("HealthCheckSpeakerMute"), false);

        public static bool HealthCheckSpeakerLowLevel => TryConvertToBool(configurationContent.TryGetValueOrDefault("HealthCheckSpeakerLowLevel"), false);

        public static bool HealthCheckMicrophoneMute => TryConvertToBool(configurationContent.TryGetValueOrDefault("HealthCheckMicrophoneMute"), false);

        public static bool HealthCheckMicrophoneLowLevel => TryConvertToBool(configurationContent.TryGetValueOrDefault("HealthCheckMicrophoneLowLevel"), false);

        /// <summary>
        /// This check and the two below default to true when unset, unlike the other health-check
        /// flags.
        /// </summary>
        public static bool HealthCheckHasCamera => TryConvertToBool(configurationContent.TryGetValueOrDefault("HealthCheckHasCamera"), true);

        public static bool HealthCheckHasInternetConnection => TryConvertToBool(configurationContent.TryGetValueOrDefault("HealthCheckHasInternetConnection"), true);

        public static bool HealthCheckHasVelvevoConnection => TryConvertToBool(configurationContent.TryGetValueOrDefault("HealthCheckHasVelvevoConnection"), true);

        public static bool KeepMobileSessionAlive => TryConvertToBool(configurationContent.TryGetValueOrDefault("KeepMobileSessionAlive"), false);

        public static bool StartVcAfterJoin => TryConvertToBool(configurationContent.TryGetValueOrDefault("StartVcAfterJoin"), false);

        public static string CleanUpWhitelist => configurationContent.TryGetValueOrDefault("CleanUpWhitelist");

        /// <summary>
        /// Defaults to true when the value is missing or does not parse.
        /// </summary>
        public static bool CleanUpProcesses => TryConvertToBool(configurationContent.TryGetValueOrDefault("CleanUpProcesses"), true);

        public static int ForcefullyCleanUpTimeout => TryConvertToInt(configurationContent.TryGetValueOrDefault("ForcefullyCleanUpTimeout"), 30);

        public static bool CustomBackgroundActive => TryConvertToBool(configurationContent.TryGetValueOrDefault("CustomBackgroundActive"), false);

        /// <summary>
        /// Set by LoadTheme from the vendor splash resource, else the version one; stays null if
        /// neither exists.
        /// </summary>
        public static ImageSource SplashLogoImageSource { get; private set; }

        /// <summary>
        /// General logo which overlays the splash screen image
        /// </summary>
        public static ImageSource DefaultLogoImageSource { get; private set; }

        /// <summary>
        /// Branded Vendor logo for white labeled pods
        /// </summary>
        public static ImageSource VendorLogoImageSource { get; private set; }

        public static bool BleProximityEnabled => TryConvertToBool(configurationContent.TryGetValueOrDefault("BleProximityEnabled"), false);

        /// <summary>
        /// With the defaults, -85 is the in-range threshold and -95 the out-of-range one, 10 apart.
        /// </summary>
        public static int BleProximityDbInRange => TryConvertToInt(configurationContent.TryGetValueOrDefault("BleProximityDbInRange"), -85);

        public static int BleProximityDbOutRange => TryConvertToInt(configurationContent.TryGetValueOrDefault("BleProximityDbOutRange"), -95);

        public static int BleProximityDelay => TryConvertToInt(configurationContent.TryGetValueOrDefault("BleProximityDelay"), 10);

        /// <summary>
        /// Configures the 'standalone' mode.
        /// </summary>
        public static bool IsStandaloneCalendar
        {
            get
            {
                // Without an online calendar the device always counts as standalone, whatever
                // accounts are configured.
                if (!VersionPropertiesDefinition.Instance.HasOnlineCalendar)
                {
                    return true;
                }

                // Any provider value containing neither "Office" nor "Google" is judged by
                // ExchangeAccountName below. This covers Exchange, an empty value and an unknown
                // value alike.
                var isOffice365 = CalendarProvider.Contains("Office");
                var isGoogle = CalendarProvider.Contains("Google");

                if (isOffice365)
                {
                    return string.IsNullOrWhiteSpace(MicrosoftOfficeUsername);
                }

                if (isGoogle)
                {
                    return string.IsNullOrWhiteSpace(GoogleCalendarUsername);
                }

                return string.IsNullOrWhiteSpace(ExchangeAccountName);
            }
        }

        #region PeopleCount

        /// <summary>
        /// Activates the personnel counter display 
        /// </summary>
        public static bool PeopleCountEnabled => TryConvertToBool(configurationContent.TryGetValueOrDefault("PeopleCountEnabled"), false);

        /// <summary>
        /// The room capacity for the personnel counter display
        /// </summary>
        public static int PeopleCountRoomCapacity => TryConvertToInt(configurationContent.TryGetValueOrDefault("PeopleCountRoomCapacity"), 0);

        #endregion

        #region Crestron API

        public static bool CrestronEnabled => TryConvertToBool(configurationContent.TryGetValueOrDefault("CrestronEnabled"), false);

        public static string CrestronUrl => configurationContent.TryGetValueOrDefault("CrestronUrl");

        public static string CrestronUsername => configurationContent.TryGetValueOrDefault("CrestronUsername");

        /// <summary>
        /// Decrypted on each read, like the other stored passwords.
        /// </summary>
        public static string CrestronPassword => _cryptographicService.Decrypt(configurationContent.TryGetValueOrDefault("CrestronPassword"), "");

        #endregion

        public static bool PassiveMonitorUsage => TryConvertToBool(configurationContent.TryGetValueOrDefault("PassiveMonitorUsage"), false);

        public static bool SendMailNoShowMeetings => TryConvertToBool(configurationContent.TryGetValueOrDefault("SendMailNoShowMeetings"), false);

        /// <summary>
        /// A null backing list yields a fresh empty list on every read, so anything added to that
        /// list is lost.
        /// </summary>
        public static List<ScreenDefinition> ScreenDefinitions => _screenDefinitions ?? new List<ScreenDefinition>();

        /// <inheritdoc cref="IConfiguration.UseWebExDesktopClient"/>
        public static bool UseWebExDesktopClient => TryConvertToBool(configurationContent.TryGetValueOrDefault("UseWebExDesktopClient"), false);

        /// <inheritdoc cref="IConfiguration.UseTeamsDesktopClient"/>
        public static bool UseTeamsDesktopClient
        {
            get
            {
                if (!_UseTeamsDesktopClient.HasValue)
                {
                    // Asks Windows whether any app handles the "msteams:" URI scheme. The calling
                    // thread blocks on .Result until the answer arrives.
                    bool teamsClientAvailable = Windows.System.Launcher.QueryUriSupportAsync(new Uri("msteams:"), LaunchQuerySupportType.Uri).AsTask().Result == LaunchQuerySupportStatus.Available;

                    // A value that parses wins; when the key is missing or invalid, the
                    // availability found above is used instead.
                    _UseTeamsDesktopClient = TryConvertToBool(configurationContent.TryGetValueOrDefault("UseTeamsDesktopClient"), teamsClientAvailable);

                    // A configured true is overridden when no handler exists, so a cached true
                    // means the client is both wanted and available.
                    if (_UseTeamsDesktopClient == true && !teamsClientAvailable)
                    {
                        _UseTeamsDesktopClient = false;
                    }
                }

                return _UseTeamsDesktopClient.Value;
            }
        }

        /// <summary>
        /// Shows the 'Restart software' button within the configuration menu.
        /// </summary>
        public static bool ShowRestartSoftware => TryConvertToBool(configurationContent.TryGetValueOrDefault("ShowRestartSoftware"), true);

        /// <summary>
        /// Shows the 'Restart device' button within the configuration menu.
        /// </summary>
        public static bool ShowRestartDevice => TryConvertToBool(configurationContent.TryGetValueOrDefault("ShowRestartDevice"), true);

        /// <summary>
        /// Activates the 24-hour time display of the clock.
        /// </summary>
        public static bool Use24TimeFormat => TryConvertToBool(configurationContent.TryGetValueOrDefault("Use24TimeFormat"), false);


        public static void ReloadConfiguration(string filePath = null)
        {
            // filePath is passed on unchanged, null included, and the resource service decides
            // what null means. The cached RoomName, the Teams choice and the theme images are not
            // refreshed by this call.
            configurationContent = _resourceService.LoadConfigurationFromFile(filePath).ConfigurationValues;
        }

        public static void LoadTheme(Action<string> callbackVersion)
        {
            // Leads to one of two outcomes. If an assembly is found, the splash image, the default
            // and vendor logo images, the logo flags and the background queue are set, and the
            // version is reported. If none is found, nothing is set and the callback is not
            // called.
            var entryAssembly = Assembly.GetEntryAssembly();
            // When the host is not DravoVo, the branding resources are taken from DravoVo.exe,
            // looked up in this folder and its parent folders.
            if (((AssemblyProductAttribute)Attribute.GetCustomAttribute(entryAssembly, typeof(AssemblyProductAttribute), false))
                .Product != "DravoVo")
            {
                // The search starts at the entry assembly's folder and moves up one parent folder
                // per pass.
                var smtwDirectory = Path.GetDirectoryName(entryAssembly.Location);
                var exeLocation = string.Empty;

                // Cleared so that no theme is loaded unless DravoVo.exe is actually found.
                entryAssembly = null;

                while (Directory.Exists(smtwDirectory))
                {
                    exeLocation = Path.Combine(smtwDirectory, "DravoVo.exe");
                    if (File.Exists(exeLocation))
                    {
                        break;
                    }
                    try
                    {
                        // At a drive root GetParent returns null, so .FullName throws and the
                        // catch ends the walk.
                        smtwDirectory = Directory.GetParent(smtwDirectory).FullName;
                    }
                    catch
                    {
                        // Try to find exe in parent folders 
                        break;
                    }
                }

                // Checked again because the loop can end on a folder without the executable. In
                // that case exeLocation points at a missing file and entryAssembly stays null.
                if (File.Exists(exeLocation))
                {
                    entryAssembly = Assembly.LoadFile(exeLocation);
                }
            }

            if (entryAssembly != null)
            {
                // Maps every resource key to its value, and returns the assembly's simple name for
                // use in the component URIs below.
                var resourceNames = GetResourceNames(entryAssembly, out var assemblyName);

                // Search for splash image (Vendor and SMTW version)
                var imageResource = VersionPropertiesDefinition.Instance.Vendor == null
                    ? null
                    : resourceNames
                        .FirstOrDefault(r => r.Key.Contains($"{VersionPropertiesDefinition.Instance.Vendor}/Splash.png", StringComparison.OrdinalIgnoreCase))
                        .Value;

                if (imageResource == null)
                {
                    imageResource = resourceNames
                        .FirstOrDefault(r => r.Key.Contains($"{VersionPropertiesDefinition.Instance.Version}/Splash.png", StringComparison.OrdinalIgnoreCase))
                        .Value;
                }

                if (imageResource != null)
                {
                    SplashLogoImageSource = GetImageFromStream(imageResource);
                    // Frozen so the image can be used from other threads. OnLoad caching in
                    // GetImageFromStream has already read the stream by this point.
                    SplashLogoImageSource.Freeze();
                }

                // Served files
                List<WizardImageState> servedFileList = _resourceService.LoadImagesFrom(string.Empty);

                // If several served logos exist, the first one wins.
                var servedLogo = servedFileList.FirstOrDefault(i => i.FileType == WizardImageState.FileTypeEnum.Logo);

                // Search for logo image (Vendor and SMTW version)
                var logoResource = resourceNames
                    .FirstOrDefault(r => r.Key.Contains($"{VersionPropertiesDefinition.Instance.Vendor}/Logo.png", StringComparison.OrdinalIgnoreCase))
                    .Value;

                // There are three outcomes. A served logo becomes the default and turns on the
                // powered-by flag; otherwise a vendor logo resource does the same; otherwise the
                // version logo is used with the flag off. The vendor image itself is set whenever
                // its resource exists.
                if (servedLogo != null)
                {
                    DisplayPoweredByLogo = true;
                    DefaultLogoImageSource = new BitmapImage(new Uri(servedLogo.FilePath));
                }

                if (logoResource != null)
                {
                    VendorLogoImageSource = GetImageFromStream(logoResource);
                    VendorLogoImageSource.Freeze();
                }

                if (servedLogo == null)
                {
                    if (logoResource != null)
                    {
                        DefaultLogoImageSource = VendorLogoImageSource;
                        DisplayPoweredByLogo = true;
                    }
                    else
                    {
                        DefaultLogoImageSource = GetImageFromStream(
                            resourceNames
                                .FirstOrDefault(r => r.Key.Contains($"{VersionPropertiesDefinition.Instance.Version}/Logo.png", StringComparison.OrdinalIgnoreCase))
                                .Value);

                        DisplayPoweredByLogo = false;
                    }
                }

                DisplayVendorLogoOverPowered = (servedLogo != null && logoResource != null);
                // This call also covers the served-logo case, whose BitmapImage was built from a
                // file URI instead of through GetImageFromStream.
                DefaultLogoImageSource.Freeze();

                // Search for background image (RSTW server, Vendor and SMTW versions)
                var servedBackgroundImages = servedFileList.Where(i => i.FileType == WizardImageState.FileTypeEnum.Background);

                if (CustomBackgroundActive && servedBackgroundImages.Any())
                {
                    var random = new Random();
                    // Shuffles by giving each served image a random key and sorting by it, e.g.
                    // keys 7, 2, 5 for images A, B, C queue B, C, A. Select and Zip both enumerate
                    // the same filtered list, so each key lines up with its image.
                    var keys = servedBackgroundImages.Select(r => random.Next()).ToArray();

                    foreach (var image in servedBackgroundImages.Zip(
                        keys,
                        (r, o) => new { Result = r, Order = o })
                        .OrderBy(o => o.Order)
                        .Select(o => o.Result))
                    {
                        BackgroundImages.Enqueue(new Uri(image.FilePath));
                    }
                }
                else
                {
                    // Without custom backgrounds, or with none served, a single embedded image is
                    // queued. The vendor Background.jpg comes first; otherwise a version match is
                    // used, preferring a key containing "_v4/".
                    var backgroundImageKey = resourceNames.FirstOrDefault(r => r.Key.Contains($"{VersionPropertiesDefinition.Instance.Vendor}/Background.jpg", StringComparison.OrdinalIgnoreCase)).Key;

                    if (backgroundImageKey == null)
                    {
                        var backgroundImageKeys = resourceNames
                            .Where(r => r.Key.Contains($"{VersionPropertiesDefinition.Instance.Version}/Background.jpg", StringComparison.OrdinalIgnoreCase))
                            .Select(r => r.Key);

                        // Get first found background image
                        backgroundImageKey = backgroundImageKeys.FirstOrDefault();

                        // Preferred using _v4 background image
                        backgroundImageKeys = backgroundImageKeys.Where(key => key.Contains("_v4/"));

                        // Switches to the first "_v4/" key when there is one; otherwise the first
                        // version match found above stays.
                        if (backgroundImageKeys.Any())
                        {
                            backgroundImageKey = backgroundImageKeys.FirstOrDefault();
                        }
                    }

                    // A relative component URI inside the resource assembly; NextBackground treats
                    // relative URIs as always usable.
                    BackgroundImages.Enqueue(new Uri($"/{assemblyName};component/{backgroundImageKey}", UriKind.RelativeOrAbsolute));
                }

                // Reached only when a resource assembly was found, and only after all images have
                // been set.
                if (callbackVersion != null)
                {
                    // Update UI version
                    callbackVersion.Invoke(VersionPropertiesDefinition.Instance.Version.ToString());
                }
            }
        }

        private static Dictionary<string, object> GetResourceNames(Assembly assembly, out string assemblyName)
        {
            // WPF stores compiled resources in the "{name}.g.resources" manifest stream read
            // below.
            assemblyName = assembly.GetName().Name;

            using (var stream = assembly.GetManifestResourceStream($"{assemblyName}.g.resources"))
            {
                using (var reader = new ResourceReader(stream))
                {
                    // ReSharper disable once AccessToDisposedClosure
                    return reader.Cast<DictionaryEntry>().ToDictionary(
                        e => e.Key.ToString(),
                        e => e.Value);
                }
            }
        }

        private static BitmapSource GetImageFromStream(object streamObject)
        {
            var wpfBitmapParams = new BitmapImage();

            wpfBitmapParams.BeginInit();

            // A value that is not an UnmanagedMemoryStream leaves StreamSource null.
            wpfBitmapParams.StreamSource = streamObject as UnmanagedMemoryStream;

            // OnLoad makes EndInit decode the whole image at once, so the image no longer needs
            // the stream afterwards.
            wpfBitmapParams.CacheOption = BitmapCacheOption.OnLoad;

            wpfBitmapParams.EndInit();

            return wpfBitmapParams;
        }

        /// <summary>
        /// Get next background image from queue
        /// </summary>
        public static Uri NextBackground()
        {
            // Works as a round robin: the head is dequeued and put back at the tail when usable,
            // so repeated calls cycle through the queue. A file URI whose file is gone is dropped
            // for good, and that call returns null without trying the next entry; e.g. a queue of
            // a missing file then B yields null, then B.
            if (BackgroundImages.Any())
            {
                var backgroundUri = BackgroundImages.Dequeue();
                // Relative URIs point into the resource assembly, so they are kept without a file
                // check.
                if (!backgroundUri.IsAbsoluteUri)
                {
                    BackgroundImages.Enqueue(backgroundUri);
                    return backgroundUri;
                }

                if (File.Exists(backgroundUri.LocalPath))
                {
                    BackgroundImages.Enqueue(backgroundUri);
                    return backgroundUri;
                }
            }

            return null;
        }

        public static List<AvCustomPattern> GetAvCustomPatterns()
        {
            var items = new List<AvCustomPattern>();
            // Any exception is logged and the patterns gathered so far are returned, e.g. with
            // malformed JSON only the RMS entry remains.
            try
            {
                // The RMS server host is added first as a "contains" pattern, so meetings on it
                // are recognised as Galvitia Mobile.
                if (RMSServerUrl != null && Uri.IsWellFormedUriString(RMSServerUrl, UriKind.Absolute))
                {
                    // Only the host is matched, so the scheme, port and path of RMSServerUrl are
                    // dropped.
                    items.Add(new AvCustomPattern
                    {
                        Mode = "contains",
                        Value = new Uri(RMSServerUrl).Host,
                        Type = ConferenceSystemType.Velvevo.ToString()
                    });
                }

                var fileName = Path.Combine(ConstantData.ConfigFolder, "custom_conferences.json");

                // Custom entries from the config folder are appended after the RMS entry, which
                // therefore always comes first.
                if (File.Exists(fileName))
                {
                    var customItems = JsonConvert.DeserializeObject<List<AvCustomPattern>>(File.ReadAllText(fileName));

                    // A null result or an empty list adds nothing.
                    if (customItems?.Count > 0)
                    {
                        items.AddRange(customItems);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetAvCustomPatterns");
            }

            return items;
        }

        /// <summary>
        /// Updating the <see cref="ScreenDefinitions"/> list 
        /// </summary>
        public static void ReloadScreensDefinitions()
        {
            // Replaces the list with the screens found now, before the cache file is written. A
            // failure to write the file or to set its rights is only logged as a warning, and the
            // new list is still kept.
            _screenDefinitions = ScreenHelper.EnumScreenDefinitions();

            Console.WriteLine("\nSystem current displays");
            _screenDefinitions.ForEach(s => Console.WriteLine(s));

            try
            {
                var filePath = Path.Combine(ConstantData.CacheFolder, "displays.json");
                if (!Directory.Exists(ConstantData.CacheFolder))
                {
                    Directory.CreateDirectory(ConstantData.CacheFolder);
                }

                // Written as indented JSON to displays.json in the cache folder, overwriting the
                // previous copy.
                File.WriteAllText(filePath, JsonConvert.SerializeObject(_screenDefinitions, Newtonsoft.Json.Formatting.Indented));
                // After each write, grants full control on the cache file to the SID given here.
                PermissionHelper.AddRightToFile(filePath, "S-1-5-32-545", FileSystemRights.FullControl, AccessControlType.Allow);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Display configurations: {ex.Message}");
            }
        }

        #region String value to parse functions

        private static int TryConvertToInt(string value, int fallback)
        {
            // int.TryParse fails on null, on decimals such as "15.5" and on out-of-range values
            // such as "3000000000"; all of these return the fallback.
            if (int.TryParse(value, out var intValue))
            {
                return intValue;
            }

            return fallback;
        }

        private static ConferenceSystemType TryConvertToOnlineMeetingType(string value)
        {
            // Tries a name in any casing first, then a number, which must be a defined member.
            // Anything else, including null or an undefined number, gives Auto.
            if (Enum.TryParse(value, true, out ConferenceSystemType meetingType))
            {
                return meetingType;
            }

            if (int.TryParse(value, out int dialTypeId) && Enum.IsDefined(typeof(ConferenceSystemType), dialTypeId))
            {
                return (ConferenceSystemType)dialTypeId;
            }

            return ConferenceSystemType.Auto;
        }


        private static T TryConvertToEnum<T>(string value, T fallback) where T : struct
        {
            // Case-sensitive. Numeric strings parse even when no member has that value, e.g. "99"
            // yields (T)99 rather than the fallback. Null and unknown names return the fallback.
            if (Enum.TryParse(value, out T enumValue))
            {
                return enumValue;
            }

            return fallback;
        }

        private static bool TryConvertToBool(string value, bool fallback)
        {
            // bool.TryParse accepts "true" or "false" in any casing, with surrounding spaces, but
            // not "1" or "yes"; those return the fallback.
            if (bool.TryParse(value, out var boolValue))
            {
                return boolValue;
            }

            return fallback;
        }

        #endregion
    }
}
