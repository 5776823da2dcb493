/*
 * Backs the settings window. It exposes the entry assembly's version, whether a meeting is running
 * and the selected language. It also wires commands that leave a meeting, reopen the room setup
 * wizard, open whiteboard settings, restart the machine or relaunch the application. The meeting
 * flag and the language are derived from the main state stream, and each emits only when its input
 * changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using ReactiveObject = ReactiveUI.ReactiveObject;
using Reactive.Bindings;

using Galvitia.State;
using Galvitia.Service;
using Galvitia.Service.Interface;
using Galvitia.Core;

using GalbeLix.State;

namespace GalbeLix.ViewModel
{
    using System.Reactive.Linq;
    using System.Reflection;

    using Galvitia.Service.Actors.Interface;

    using GalbeLix.Service;

    public class SettingsWindowVM : ReactiveObject
    {
        public ReactiveProperty<LocalizationLanguageState> LanguageSelected { get; }

        public ReactiveProperty<bool> HasCurrentMeeting { get; }
        public ReactiveProperty<Version> Version { get; }
        public ReactiveCommand AskLeaveMeeting { get; }
        public ReactiveCommand OpenRoomSettingsCommand { get; }
        public ReactiveCommand OpenWhiteboardSettingsCommand { get; }
        public ReactiveCommand RestartPcCommand { get; }
        public ReactiveCommand RestartSoftwareCommand { get; }

        public string ProductName { get { return "Orbit Rooms"; } }

        /// <summary>
        /// Read from DataProvider on every get, not cached.
        /// </summary>
        public bool ShowRestartSoftware => DataProvider.ShowRestartSoftware;
        public bool ShowRestartDevice => DataProvider.ShowRestartDevice;
        public SettingsWindowVM(IMainCommandHandler mainCommandHandler, IObservable<MainState> mainStateStream, ISystemResourceService resourceService, IWhiteboardPipeServerCommandHandler whiteboardPipeServerCommandHandler)
        {
            Version = new ReactiveProperty<Version>();
            AskLeaveMeeting = new ReactiveCommand();
            OpenRoomSettingsCommand = new ReactiveCommand();
            OpenWhiteboardSettingsCommand = new ReactiveCommand();
            RestartPcCommand = new ReactiveCommand();
            RestartSoftwareCommand = new ReactiveCommand();

            // GetEntryAssembly reports the launching executable's version, which can differ from
            // this library's own version.
            Version.Value = Assembly.GetEntryAssembly().GetName().Version;
            AskLeaveMeeting.Subscribe(mainCommandHandler.AskLeaveMeeting);
            // True while either a scheduled meeting or an instant light meeting is active;
            // DistinctUntilChanged keeps the binding from firing on unrelated state changes.
            HasCurrentMeeting = mainStateStream.Select(c => c.ScreenState.HasCurrentMeeting || c.ScreenState.IsLightMeetingStarted).DistinctUntilChanged().ToReactiveProperty();
            // The distinct check is applied to the localization state, so the selected language is
            // looked up again only when that state changes by equality.
            LanguageSelected = mainStateStream.Select(c => c.LocalizationState).DistinctUntilChanged().Select(c => c.GetSelectedLanguage()).ToReactiveProperty();

            OpenRoomSettingsCommand.Subscribe(onNext: () =>
            {
                try
                {
                    // The path is built from the current working directory, unlike the restart
                    // command below, which uses this assembly's folder.
                    var path = Path.Combine(Environment.CurrentDirectory, "Wizard", "Wizard.exe");
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        Arguments = "-restartRoom"
                    });

                    // Whiteboard pipe clients are disconnected before side applications are killed
                    // and the app shuts down, with a one-second pause in between.
                    whiteboardPipeServerCommandHandler.DisconnectUser();
                    whiteboardPipeServerCommandHandler.DisconnectController();

                    Thread.Sleep(1000);

                    SystemResourceService.KillSideApplications();
                    // Shutdown comes after the wizard has already been started, so the wizard
                    // outlives this process.
                    System.Windows.Application.Current.Shutdown(737);
                }
                catch (Exception)
                {
                }
            });

            OpenWhiteboardSettingsCommand.Subscribe(() =>
            {
                try
                {
                    var path = Path.Combine(Environment.CurrentDirectory, "Whiteboard", "Settings.exe");
                    // Launched through the resource service rather than Process.Start, with the
                    // fixed argument -AddControl:a and the name Settings.
                    resourceService.LaunchSessionApplicationAsync(
                        null,
                        path,
                        "-AddControl:a",
                        "Settings",
                        true);
                }
                catch (Exception)
                {
                }
            });

            RestartPcCommand.Subscribe(() =>
            {
                try
                {
                    // Asks Windows to reboot immediately: -r requests a restart and -t 0 sets a
                    // zero-second delay.
                    resourceService.LaunchSessionApplicationAsync(null, "shutdown.exe", "-r -t 0");
                }
                catch (Exception)
                {
                }
            });

            RestartSoftwareCommand.Subscribe(() =>
            {
                try
                {
                    // Looks for GalbeLix.exe next to this assembly and does nothing if it is
                    // missing. The current process keeps running either way, because no shutdown
                    // follows the launch.
                    var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "GalbeLix.exe");
                    if(File.Exists(path))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = path,
                            Arguments = $"-restart",
                            WorkingDirectory = Path.GetDirectoryName(path)
                        });
                    }
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
