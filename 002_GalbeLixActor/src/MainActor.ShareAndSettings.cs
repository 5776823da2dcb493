/*
 * Holds the actor's default state and handles screen sharing, configuration export, the settings
 * wizard, taskbar stacking and periodic health checks. For screen sharing, the caller supplies a
 * share delegate. It runs on a thread-pool task and gets OnShareScrenComplete as its completion
 * callback, which opens the task switcher. The health check keeps the time of its last mail in
 * _healthCheckMailSentDate, so mails are throttled across calls. Most methods catch and log
 * exceptions instead of rethrowing them.
 */
using Optional;
using Optional.Linq;
using Optional.Unsafe;
using Optional.Collections;
using Galvitia.Core;
using Galvitia.Core.Helpers;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Galvitia.State;
using Galvitia.Service.Actors.Interface;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;

namespace GalbeLix.Actor
{
    public partial class MainActor : IMainCommandHandler
    {
        /// <summary>
        /// Initial state: the room name and passive monitor usage come from DataProvider, meeting
        /// and user lists are empty, no meeting is selected and localization is "en-US". The
        /// DateTime.Now inside ScreenState is captured once, when the class is initialized.
        /// </summary>
        public static MainState DefaultStateValue =
            new MainState(
                DataProvider.RoomName,
                Enumerable.Empty<MeetingState>(),
                Enumerable.Empty<MeetingState>(),
                Enumerable.Empty<SearchUserData>(),
                new ScreenState(
                    Option.None<MeetingState>(),
                    Option.None<MeetingState>(),
                    Option.None<MeetingState>(),
                    false,
                    false,
                    false,
                    DateTime.Now,
                    String.Empty,
                    ConferenceSystemType.None,
                    false,
                    false),
                new LocalizationState(
                    "en-US",
                    null),
                new ImmutableDictionary<string, string>(),
                new ApplicationManagerState(Enumerable.Empty<ApplicationState>()),
                new ConferenceSystemState(Enumerable.Empty<ConferenceApplicationState>()),
                false,
                false,
                false,
                false,
                false,
                DataProvider.PassiveMonitorUsage
            );

        /// <summary>
        /// NextBackground is called once, at type initialization, so this value stays the same
        /// until the field is reassigned.
        /// </summary>
        public static Uri DefaultImageUriValue = DataProvider.NextBackground();
        private static readonly GalbeLixResourceService _resourceService = new GalbeLixResourceService();

        #region Data

        /// <summary>
        /// Being async void, callers cannot await this or see its exceptions, so failures are only
        /// logged below. Example: with screens [taskbar, display 1, display 2] and idx 0, two
        /// non-taskbar screens exist, so the select-screen popup opens and nothing is shared here.
        /// With [taskbar 0, display 1] and idx 0, idx becomes 1 and sharing starts.
        /// </summary>
        private async void VideoConferenceToggleShareInternal(bool isSharing, Action<bool, int, Action> shareAction, int idx)
        {
            try
            {
                // isSharing means sharing is already on, so this branch stops it by calling the
                // delegate with false.
                if (isSharing)
                {
                    await Task.Run(() => { shareAction(false, idx, OnShareScrenComplete); }).ConfigureAwait(false);
                    return;
                }

                // Only non-taskbar screens are counted, because the taskbar is never a share
                // target.
                var customScreenCount = DataProvider.ScreenDefinitions.Where(sd => sd.ScreenType != ScreenDefinitionType.Taskbar).Count();
                if (idx <= 0 && customScreenCount > 1)
                {
                    _popupCommandHandler.OpenPopup(PopupEnum.SelectScreen);
                }
                else
                {
                    // An index of zero or less or the taskbar screen's index is replaced with the first non-taskbar
                    // screen, so the taskbar is never shared. FirstOrDefault followed by .Index
                    // throws when every definition is a taskbar; the catch below logs it.
                    if (idx <= 0 || DataProvider.ScreenDefinitions.FirstOrDefault(s => s.ScreenType == ScreenDefinitionType.Taskbar)?.Index == idx)
                        idx = DataProvider.ScreenDefinitions.FirstOrDefault(s => s.ScreenType != ScreenDefinitionType.Taskbar).Index;

                    // The sharing popup is opened before the share delegate starts on the
                    // background task.
                    _popupCommandHandler.OpenPopup(PopupEnum.ScreenSharing);
                    await Task.Run(() => { shareAction(true, idx, OnShareScrenComplete); }).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(VideoConferenceToggleShareInternal));
            }
        }

        /// <summary>
        /// Builds an anonymous object tree. Sections that are disabled are left as null members
        /// rather than removed.
        /// </summary>
        private object GetConfiguration()
        {
            object confSystems = null;
            object crestron = null;
            object videoModel = null;

            // Subscribe is disposed at once, so confSystems is set only if the stream emits while
            // subscribing; otherwise it stays null. Only allowed systems are kept, sorted by
            // OrderInList, as key/value pairs of type and name.
            _conferenceSystemStream
                .Select(a => a.Applications)
                .Subscribe(s => confSystems = s
                    .Where(ss => ss.Allowed)
                    .OrderBy(ss => ss.OrderInList)
                    .Select(ss => new { key = ss.Type.ToString(), value = ss.Name }).ToList())
                .Dispose();

            // Crestron credentials are included only when Crestron is enabled.
            if (DataProvider.CrestronEnabled)
            {
                crestron = new
                {
                    url = DataProvider.CrestronUrl,
                    username = DataProvider.CrestronUsername,
                    password = DataProvider.CrestronPassword
                };
            }

            // A video model is exported only when a wired HDMI model is configured and the wired
            // HDMI monitor is off. Its mode is Barco when WiredHdmiWithBarco is set, otherwise
            // Default.
            if (!string.IsNullOrWhiteSpace(DataProvider.WiredHdmiVideoModel) && !DataProvider.WiredHdmiMonitorEnabled)
            {
                var mode = HdmiMode.Default;
                if (DataProvider.WiredHdmiWithBarco)
                {
                    mode = HdmiMode.Barco;
                }
                videoModel = new { mode = mode };
            }

            return new
            {
                guideMessage = new
                {
                    message = new { type = "full" }
                },
                bannerAudio = new
                {
                    mode = new { defaultValue = new[] { "CiscoWebEx" } }
                },
                autoCloseScreen = new
                {
                    defaultValue = 3,
                    types = new { },
                    screenDefinitions = new
                    {
                        keepDefinition = new { },
                        modifiedDefinitionTypes = new { }
                    }
                },
                conferenceSystem = new
                {
                    defaultValue = confSystems
                },
                crestron = crestron,
                power = new
                {
                    restartSoftware = (DataProvider.ShowRestartSoftware ? new { } : null),
                    restartDevice = (DataProvider.ShowRestartDevice ? new { } : null)
                },
                showHostOnlyOptions = new
                {
                    hostUser = (string.IsNullOrEmpty(DataProvider.CalendarProvider) ? null : new { }),
                    contactSupport = new { }
                },
                forceHdmiSettings = new { },
                forceHdmiSettingsRoom = new { },
                videoModel = videoModel,
                releaseControl = 3
            };
        }

        /// <summary>
        /// Runs on the UI thread and launches the Wizard.exe found under the working directory with
        /// -restartRoom. It then disconnects whiteboard clients, kills side applications and exits
        /// with code 737. If Process.Start throws, the remaining steps are skipped and the app
        /// keeps running.
        /// </summary>
        private void ShowSettings()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var wizardLocation = Path.Combine(Environment.CurrentDirectory, "Wizard", "Wizard.exe");
                    Process.Start(new ProcessStartInfo { FileName = wizardLocation, Arguments = "-restartRoom" });

                    _whiteboardPipeServerCommandHandler.DisconnectUser();
                    _whiteboardPipeServerCommandHandler.DisconnectController();

                    // This blocks the dispatcher thread for one second, between disconnecting the
                    // whiteboard clients and killing the side applications.
                    System.Threading.Thread.Sleep(1000);
                    SystemResourceService.KillSideApplications();

                    Application.Current.Shutdown(737);
                }
                catch (Exception e)
                {
                    Logger.Error(e, nameof(ShowSettings));
                }
            });
        }

        private void SetTaskbarAfterWhiteboard()
        {
            try
            {
                // Invoke is synchronous, so every open ITaskbarWindow has moved before this method
                // returns.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var window in Application.Current.Windows.OfType<ITaskbarWindow>())
                    {
                        window.MoveAfterWhiteboard();
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, nameof(SetTaskbarAfterWhiteboard));
            }
        }

        private void PerformHealthCheck()
        {
            try
            {
                // A check runs only when its DataProvider flag is on. A disabled mute or low-level
                // check passes false; a disabled camera or connection check passes true. Low level
                // counts only when the device is unmuted and at 20 or below: an unmuted speaker at
                // 15 gives low-level true, while a muted one at 15 gives mute true and low-level
                // false.
                var hc = new HealthCheckState(
                    DataProvider.HealthCheckSpeakerMute ? HealthCheckWindows.AudioVideoHealth.Default.GetSpeakerMute() : false,
                    DataProvider.HealthCheckSpeakerLowLevel ? (!HealthCheckWindows.AudioVideoHealth.Default.GetSpeakerMute() && HealthCheckWindows.AudioVideoHealth.Default.GetSpeakerLevel() <= 20F) : false,
                    DataProvider.HealthCheckMicrophoneMute ? HealthCheckWindows.AudioVideoHealth.Default.GetMicrophoneMute() : false,
                    DataProvider.HealthCheckMicrophoneLowLevel ? (!HealthCheckWindows.AudioVideoHealth.Default.GetMicrophoneMute() && HealthCheckWindows.AudioVideoHealth.Default.GetMicrophoneLevel() <= 20F) : false,
                    DataProvider.HealthCheckHasCamera ? HealthCheckWindows.AudioVideoHealth.Default.GetHasCamera() : true,
                    DataProvider.HealthCheckHasInternetConnection ? HealthCheckWindows.ConnectionHealth.HasInternetConnection : true,
                    DataProvider.HealthCheckHasVelvevoConnection ? HealthCheckWindows.ConnectionHealth.HasVelvevoConnection : true
                );

                if (hc.HasFailure() && DataProvider.SmtpSendHealthCheck)
                {
                    // The cast truncates, so a meeting starting in 10.9 minutes counts as 10. With
                    // SmtpSendHealthCheckTime 10, only meetings 10 whole minutes away trigger a
                    // mail.
                    if (_stateStream.Value.ScreenState.ExtractMeetings().Any(m => (int)(m.TimeSlot.StartDate - DateTime.Now).TotalMinutes == DataProvider.SmtpSendHealthCheckTime))
                    {
                        // Mails at most once per SmtpSendHealthCheckTime minutes. MinValue means
                        // nothing has been sent yet.
                        if (_healthCheckMailSentDate == DateTime.MinValue || (DateTime.Now - _healthCheckMailSentDate).TotalMinutes > DataProvider.SmtpSendHealthCheckTime)
                        {
                            var items = hc.GetFailureSummary().Where(c => c.HasError).Select(c => c.Title);
                            // Failing titles A and B become "<li>A</li><li>B</li>" for the
                            // template.
                            var data = new Dictionary<string, string>
                            {
                                { "Items", "<li>" + string.Join("</li><li>", items) + "</li>" }
                            };
                            // The returned task is not awaited, so the sent time is recorded right
                            // after the send starts, whatever its outcome.
                            _mailService.TrySendEmailTemplateAsync("Pod.HealthCheck", data, null, new[] { DataProvider.SmtpSendHealthCheckReceiver });
                            _healthCheckMailSentDate = DateTime.Now;
                        }
                    }
                }

                // A failing entry pushes a toast keyed by its PropertyName, and a passing entry
                // pops that key, so toasts clear once a problem resolves.
                foreach (var c in hc.GetFailureSummary().ToList())
                {
                    if (c.HasError)
                    {
                        _toastCommandHandler.Push(new ToastMessageState(c.PropertyName, c.Title, c.Description, true, 10.00, true, false, false));
                    }
                    else
                    {
                        _toastCommandHandler.Pop(c.PropertyName);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, as a warning, so the stack trace is lost.
                Logger.Warn("HealthCheckState: " + e.Message);
            }
        }

        #endregion Data

        #region ScreenSharing

        /// <summary>
        /// This is passed to the share delegate, for both starting and stopping, as its completion
        /// callback.
        /// </summary>
        private void OnShareScrenComplete()
        {
            _systemResourceService.OpenTaskSwitcherAfterScreenShare();
        }

        #endregion ScreenSharing
    }
}
