using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using Galvitia.Core;
using Galvitia.Google;
using Galvitia.Microsoft;
using Galvitia.Service;
using Galvitia.Service.Actors;
using Galvitia.Service.Automation;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using Galvitia.VC.Webex;
using Galvitia.VC.Zoom;
using GalbeLix.Actor;
using GalbeLix.Service;
using GalbeLix.State.Enum;
using GalbeLix.ViewModel;

namespace GalbeLix._V4.Windows
{
    /// <summary>
    ///  Interaction logic for MainWindow.xaml: the room's main screen, and the place where the
    ///  services, actors, view models and the other windows are created and joined.
    /// </summary>
    public partial class MainWindow : IScreenDefinition
    {
        #region Properties

        ScreenDefinitionType IScreenDefinition.ScreenType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ScreenDefinitionType.Main; }
        }

        #endregion

        #region Constructors

        /// <summary>
        ///  Initializes a new instance of the <see cref="MainWindow" /> class. Runs on the UI
        ///  thread, which the shared calendar actor needs for its synchronization context.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MainWindow()
        {
            InitializeComponent();

            LocalizationHelper.Initialize("Launcher", "Meeting Suite", "Meeting Suite");
            var screens = DataProvider.ScreenDefinitions;
            var avCustomPatterns = DataProvider.GetAvCustomPatterns();
            var translations = LocalizationHelper.GetLocalizationState();

            // Services
            var rmsService = new RMSService(DataProvider.RMSServerUrl);
            var whiteboardInteractionService = new WhiteboardInteractionService(rmsService);
            var systemResourceService = new SystemResourceService(whiteboardInteractionService, DataProvider.CleanUpWhitelist, DataProvider.CleanUpProcesses,
                DataProvider.UseTeamsDesktopClient, DataProvider.ForcefullyCleanUpTimeout, screens, () => TaskSwitcherWindow.Default.OpenTaskSwitcherOnCosoleScreen());
            var galbeLixResourceService = new GalbeLixResourceService();
            var calendarSharingService = new CalendarSharingService(avCustomPatterns);

            // Actors, each after the streams it follows
            var systemResourceActor = new SystemResourceActor(systemResourceService, galbeLixResourceService);
            systemResourceActor.LoadConfigurationFromFile();
            var applicationManagerActor = new ApplicationManagerActor(systemResourceActor.InitialConfigurationStream, systemResourceService, galbeLixResourceService);
            var conferenceManagerActor = new ConferenceManagerActor(systemResourceActor.InitialConfigurationStream);
            var toastActor = new ToastActor();
            var popupActor = new PopupActor();
            var localizationActor = new LocalizationActor();
            localizationActor.LoadLocalization();
            var whiteboardPipeServerActor = new WhiteboardPipeServerActor(whiteboardInteractionService, rmsService);

            var calendarActor = new CalendarActor(whiteboardPipeServerActor.WhiteboardPipeStateStream, avCustomPatterns, galbeLixResourceService,
                conferenceManagerActor.ManagerStream, rmsService, toastActor);
            // Only the provider the settings name gets a manager (Office before Google, as RoomEmail reads them); Exchange
            // and no-provider rooms get none and take their own branches.
            var isOfficeCalendar = DataProvider.CalendarProvider.Contains("Office");
            var isGoogleCalendar = !isOfficeCalendar && DataProvider.CalendarProvider.Contains("Google");
            var roomOfficeManager = isOfficeCalendar
                ? new MicrosoftManager(Path.Combine(ConstantData.CacheFolder, "MicrosoftCalendar.Room"), 8040,
                    "YOUR_MICROSOFT_CLIENT_ID", "YOUR_MICROSOFT_CLIENT_SECRET", "common", "http://localhost:8040/microsoft_oauth",
                    translations, DataProvider.MicrosoftGraphEndpoint, DataProvider.GraphLoginEndpoint)
                : null;
            var roomGoogleManager = isGoogleCalendar
                ? new GoogleManager(Path.Combine(ConstantData.CacheFolder, "GoogleCalendar.Room"), 8040,
                    "YOUR_GOOGLE_CLIENT_ID", "YOUR_GOOGLE_CLIENT_SECRET", "http://localhost:8040/google_oauth", translations)
                : null;
            calendarActor.SetupCalendarManager(roomOfficeManager, roomGoogleManager);
            var sharedCalendarActor = new SharedCalendarActor(whiteboardPipeServerActor.WhiteboardPipeStateStream, calendarSharingService, rmsService,
                whiteboardInteractionService, conferenceManagerActor.ManagerStream);

            var mainActor = new MainActor(calendarActor.TodayRoomAppointmentStream, localizationActor.LocalizationStream,
                applicationManagerActor.ApplicationManagerStream, conferenceManagerActor.ManagerStream, systemResourceActor.InitialConfigurationStream,
                sharedCalendarActor.SharedStateStream, whiteboardPipeServerActor.WhiteboardPipeStateStream, whiteboardPipeServerActor.WhiteboardEventStream,
                calendarActor, systemResourceActor, sharedCalendarActor, applicationManagerActor, conferenceManagerActor, popupActor, toastActor,
                whiteboardPipeServerActor, whiteboardInteractionService, rmsService, systemResourceService, calendarSharingService);

            // Video conference managers
            var zoomManager = new ZoomManager(Path.Combine(ConstantData.CacheFolder, "Zoom"), 8040,
                "YOUR_ZOOM_CLIENT_ID", "YOUR_ZOOM_CLIENT_SECRET", "http://localhost:8040/zoom_oauth", translations);
            var webexManager = new WebexManager(Path.Combine(ConstantData.CacheFolder, "Webex"), 8040,
                "YOUR_WEBEX_CLIENT_ID", "YOUR_WEBEX_CLIENT_SECRET", translations, DataProvider.UseWebExDesktopClient);
            systemResourceService.SetupZoomManager(zoomManager);
            calendarSharingService.SetupZoomManager(zoomManager);
            // Teams and Meet instant meetings and the participant search go through the room's own calendar account.
            calendarSharingService.SetupTeamsManager(roomOfficeManager);
            calendarSharingService.SetupWebexManager(webexManager);
            calendarSharingService.SetupGoogleMeetManager(roomGoogleManager, DataProvider.GoogleCalendarId);
            SearchSuggestionProvider.Default.SetupCalendarSearch(
                isOfficeCalendar ? calendarSharingService.SearchTeamsParticipant : isGoogleCalendar ? calendarSharingService.SearchGoogleMeetParticipant : null,
                isOfficeCalendar ? CalendarProviderType.Office365 : isGoogleCalendar ? CalendarProviderType.Google
                    : DataProvider.CalendarProvider.Contains("Exchange") ? CalendarProviderType.Exchange : CalendarProviderType.Undefined);
            systemResourceService.SetupWebexManager(webexManager);
            mainActor.SetupWebexManager(webexManager);
            whiteboardPipeServerActor.LateInitialization(mainActor);

            // The conference windows each automation watches report to the main actor.
            // Teams and Webex read their configuration; the others take none.
            var automations = new Dictionary<IConferenceAutomationService, object>
            {
                { ZoomAutomation.Default, null },
                { TeamsAutomation.Default, new TeamsAutomationConfiguration { UseDesktopClient = DataProvider.UseTeamsDesktopClient } },
                { WebexAutomation.Default, new WebexAutomationConfiguration { UseDesktopClient = DataProvider.UseWebExDesktopClient } },
                { GoogleMeetAutomation.Default, null }, { GoToMeetingAutomation.Default, null }, { DialpadAutomation.Default, null },
                { RingCentralAutomation.Default, null }, { AmazonChimeAutomation.Default, null }, { SkypeAutomation.Default, null },
                { ZohoAutomation.Default, null }, { WherebyAutomation.Default, null }, { TrueConfAutomation.Default, null },
            };
            foreach (var automation in automations)
            {
                automation.Key.AttachWindowsEvents(screens, whiteboardInteractionService, mainActor.OnVideoMeetingLaunched, mainActor.OnVideoMeetingClosed, automation.Value);
            }

            // What the view models read
            // The main state carries the other actors' states and the events the room screen reads.
            GalbeLixMainStateStream.MainStateStream = new MainStateStream(mainActor.StateStream.CombineLatest(
                sharedCalendarActor.SharedStateStream, whiteboardPipeServerActor.WhiteboardPipeStateStream, systemResourceActor.WindowsManagementStream,
                whiteboardPipeServerActor.WhiteboardEventStream,
                Observable.FromEventPattern(h => mainActor.ExtendTimeElapsed += h, h => mainActor.ExtendTimeElapsed -= h).Select(e => (EventArgs)e.EventArgs).StartWith((EventArgs)null),
                (main, shared, pipe, windows, whiteboard, countdown) => main.With(sharedCalendarState: shared, whiteboardPipeState: pipe,
                    windowsManagementState: windows, whiteboardState: whiteboard, extendCurrentMeetingCountdownEvent: countdown)));
            GalbeLixMainCommandHandler.Instance = mainActor;
            GalbeLixApplicationManagerCommandHandler.Instance = applicationManagerActor;
            GalbeLixToastCommandHandler.Instance = toastActor;
            GalbeLixPopupCommandHandler.Instance = popupActor;
            WhiteboardPipeServerActor.Instance = whiteboardPipeServerActor;
            WhiteboardPipeServerCommandHandler.Instance = whiteboardPipeServerActor;
            WhiteboardInteractionService.Instance = whiteboardInteractionService;

            var mainScreenVM = new MainScreenVM();
            DataContext = mainScreenVM;

            // Windows: the console and extended screens, then a taskbar on the main and console screens
            var appWindows = new List<Window> { this };
            if (screens.Any(s => s.ScreenType == ScreenDefinitionType.Console))
            {
                appWindows.Add(new ConsoleMainWindow(mainScreenVM));
            }
            else
            {
                // Without a console screen the main screen's share still gets the screens listed.
                _ = new ConsoleVM(mainScreenVM);
            }
            if (screens.Any(s => s.ScreenType == ScreenDefinitionType.Extended))
            {
                appWindows.Add(new ExtendedWindow(mainScreenVM));
            }
            var appWindowsHandles = appWindows.Select(w => new WindowInteropHelper(w).EnsureHandle()).ToList();

            // What AirServer and the HDMI camera broadcast to the room program; the sender waits, so each is handled later.
            Interop.AttachPodMessage(appWindowsHandles[0], message => Dispatcher.InvokeAsync(() =>
            {
                switch (message)
                {
                    case "ensuremeeting":
                    case "ScreenMirroring=True":
                        mainActor.StartLightCurrentMeeting();
                        break;
                    case "openmeetingrequiredpopup":
                        popupActor.OpenPopup(PopupEnum.MeetingRequired);
                        break;
                    case "CameraWindowInitialized":
                        Interop.SendMessageToPodCamera("CanStartInstantMeeting=" + mainScreenVM.CanStartInstantMeeting.Value);
                        break;
                }
            }));

            // The taskbar's volume and microphone controls, the whiteboard's audio commands and the
            // health check read the devices once their watchers are up.
            HealthCheckWindows.AudioVideoHealth.Default.EnsureInitialized();
            var taskbarWindowVM = new TaskbarWindowVM(mainScreenVM, whiteboardInteractionService, systemResourceActor, owner => TaskSwitcherWindow.Default.Show(owner));
            var taskbarWindows = screens.Where(s => s.ScreenType == ScreenDefinitionType.Main || s.ScreenType == ScreenDefinitionType.Console)
                                        .Select(s => new TaskbarWindow(taskbarWindowVM, appWindowsHandles, s))
                                        .ToList();

            SettingsWindow.Default.Setup(mainActor, systemResourceService, whiteboardPipeServerActor);
            TaskSwitcherWindow.Default.Setup(appWindowsHandles.Concat(taskbarWindows.Select(t => t.WindowHandle)), mainActor, mainScreenVM, popupActor);

            Loaded += (s, e) =>
            {
                foreach (var window in appWindows)
                {
                    var screen = screens.FirstOrDefault(d => d.ScreenType == ((IScreenDefinition)window).ScreenType);
                    if (screen != null)
                    {
                        ScreenHelper.SetupBottomMostAndMoveToScreen(window, screen);
                    }
                    window.Show();
                }
                taskbarWindows.ForEach(t => t.Show());

                // Side applications the room runs beside the screens
                systemResourceService.FirstLaunchWhiteboard();
                AirServerHelper.Instance.Setup(screens);
                if (DataProvider.PeopleCountEnabled)
                {
                    PeopleCountHelper.Instance.Start();
                }
                // With the wired HDMI monitor on, the camera waits hidden in the background for the HDMI input.
                if (DataProvider.WiredHdmiMonitorEnabled)
                {
                    systemResourceService.LaunchHdmiCamera(true, DataProvider.WiredHdmiVideoModel, DataProvider.WiredHdmiAudioModel, false, DataProvider.WiredHdmiFullscreenEnabled);
                }
            };

            // Closing is always cancelled, so this window stays for the app's lifetime.
            Closing += (s, e) => e.Cancel = true;
        }

        #endregion
    }
}
