/*
 * Customizes the whiteboard host for a room deployment and wires its pod servers into the rest of
 * the app. Initialize writes fixed service endpoints, cloud accounts and UI switches onto the
 * shared OwnerCustomizations, merges two theme dictionaries and subscribes Messenger handlers.
 * When application services report ready, the room signs in a service user if needed and starts
 * one or two pod servers through InitializePodServerAsync. That method turns server events into
 * AppPipeEvents strings, Messenger calls and UI-thread input. The server started in User mode also
 * handles cloud and RMS tokens, Bluetooth proximity, and a room pin that rotates on a timer while
 * no non-console user is connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Newtonsoft.Json;
using WhiteboardBase;

namespace GarlaNix
{
    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once InconsistentNaming
    public class Plugin: IPlugin
    {
        /// <summary>
        /// Fixed value handed to the IPlugin host.
        /// </summary>
        public int Order => 1;

        // ReSharper disable once InconsistentNaming
        public void Initialize()
        {
            // Every customization is written onto the shared AppBase.Current.OwnerCustomizations
            // object before the theme dictionaries are merged and before any Messenger handler
            // exists. Values the handlers read later, such as IsRoom, are therefore already set
            // when those handlers run.
            AppBase.Current.OwnerCustomizations.RmsServerUrl = "https://rms.example/";
            // The proximity server gets its own configuration object carrying both the server
            // address and a secret, unlike the plain URL settings around it.
            AppBase.Current.OwnerCustomizations.ProximityServerConfiguration = new ProximityServerConfiguration
            {
                ServerUrl = "https://proximity.example/",
                Secret = "<PROXIMITY_SERVER_SECRET>"
            };
            AppBase.Current.OwnerCustomizations.WebAppServerUrl = "https://app.example";
            AppBase.Current.OwnerCustomizations.WebPdfServerUrl = "https://documents.example/";
            // Settings, the notify icon and the splash screen are all switched off for this
            // deployment, alongside the whiteboard exit button, the PC description and the magic
            // tools below.
            AppBase.Current.OwnerCustomizations.ShowSettings = false;
            AppBase.Current.OwnerCustomizations.ShowNotifyIcon = false;
            AppBase.Current.OwnerCustomizations.ShowSplash = false;
            AppBase.Current.OwnerCustomizations.AppName = "Whiteboard";
            AppBase.Current.OwnerCustomizations.DisplayAppName = "Dorterix Room";
            AppBase.Current.OwnerCustomizations.LauncherAppName = "GalbeLix";
            // IsRoom is read again in the AppApplicationServicesInitialized handler, where it
            // decides whether a service user is created for RMS.
            AppBase.Current.OwnerCustomizations.IsRoom = true;
            AppBase.Current.OwnerCustomizations.ShowWhiteboardExitButton = false;
            AppBase.Current.OwnerCustomizations.CanChangePCDescription = false;
            AppBase.Current.OwnerCustomizations.ShowMagicTools = false;
            AppBase.Current.OwnerCustomizations.ClientType = ClientType.Seschat;
            AppBase.Current.OwnerCustomizations.NotificationService = new NotificationServiceModel
            {
                Server = "https://notifications.example",
                User = "service@mail.example",
                Password = "<NOTIFICATION_SERVICE_PASSWORD>",
                ClientId = "<NOTIFICATION_SERVICE_CLIENT_ID>",
                ClientSecret = "<NOTIFICATION_SERVICE_CLIENT_SECRET>"
            };
            // Of the four cloud accounts, only the Google account sets a Secret; the others carry
            // a key, and the Dropbox account also leaves Scopes null.
            AppBase.Current.OwnerCustomizations.DropBoxAccount = new CloudAccount
            {
                Key = "<DROPBOX_APP_KEY>",
                Secret = null,
                Scopes = null
            };
            AppBase.Current.OwnerCustomizations.GoogleAccount = new CloudAccount
            {
                Key = "<GOOGLE_CLIENT_ID>",
                Secret = "<GOOGLE_CLIENT_SECRET>",
                Scopes = new[] 
                {
                    "https://www.googleapis.com/auth/drive" 
                }
            };
            AppBase.Current.OwnerCustomizations.O365Account = new CloudAccount
            {
                Key = "<O365_CLIENT_ID>",
                Secret = null,
                Scopes = new[]
                {
                    "Files.ReadWrite.All",
                    "User.Read"
                }
            };
            AppBase.Current.OwnerCustomizations.AppleAccount = new CloudAccount
            {
                Key = "<APPLE_SERVICE_ID>",
                Secret = null,
                Scopes = new[]
                {
                    "openid",
                    "email",
                    "name"
                }
            };
            // Merged dictionaries are appended in order, so GrayStyle is added after
            // Customizations and wins for any resource key both define.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/Pod;component/Themes/Customizations.xaml", UriKind.Relative)
            });
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/Pod;component/Themes/GrayStyle.xaml", UriKind.Relative)
            });

            // Handlers are registered last, after the customizations they depend on are in place.
            RegisterApplicationEvents();
        }

        private void RegisterApplicationEvents()
        {
            // Only LayerWindow instances get the hotkey; any other window sent with the same
            // message is ignored.
            Messenger.Default.RegisterAction(this, "AppWindowOpened", (Window win) =>
            {
                if (win is LayerWindow lw)
                {
                    RegisterHotKeys(lw);
                }
            });

            Messenger.Default.RegisterAction(this, "AppToolbarLoaded", (FrameworkElement toolBar) =>
            {
                // Only the compact toolbar is changed. Each element is looked up by name and a
                // missing one is skipped, so a template without these names is left as it is.
                if (toolBar is CompactLayerBars)
                {
                    // ReSharper disable once UnusedVariable
                    var centerBar = toolBar.FindRecursiveChildByName<Grid>("centerBar");
                    var endSessionButton = toolBar.FindRecursiveChildByName<FrameworkElement>("endSessionButton");
                    // The Border around the end-session button is collapsed rather than the
                    // button, so the frame disappears together with it.
                    var endSessionBorder = endSessionButton?.FindRecursiveParent<Border>();
                    if (endSessionBorder != null)
                    {
                        endSessionBorder.Visibility = Visibility.Collapsed;
                    }

                    var rightBar = toolBar.FindRecursiveChildByName<StackPanel>("bottomRightBar");
                    if (rightBar != null)
                    {
                        rightBar.Visibility = Visibility.Collapsed;
                    }
                }
            });

            // Ending a meeting from the user side clears the web conference window.
            Messenger.Default.RegisterAction(this, "AppUserEndMeeting", () => { WebConferenceWindow.Clear(); });

            Messenger.Default.RegisterAction(this, "AppApplicationServicesInitialized", async () =>
            {
                // These ApplicationManager switches are applied when the services report they are
                // initialized, which is after Initialize has already run.
                ApplicationManager.Default.SetWhiteboardInBottom = true;
                ApplicationManager.Default.ShowTaskSwitcher = false;
                ApplicationManager.Default.ShowSkypeButton = false;
                ApplicationManager.Default.CreateNewMeetingOnLine = false;
                ApplicationManager.Default.ShowExportRmgButton = false;
                ApplicationManager.Default.ShowImportRmgButton = false;
                ApplicationManager.Default.ShowRecapButton = false;
                ApplicationManager.Default.ShowScreencastButton = false;
                ApplicationManager.Default.EnableGuestAccess = true;

                // A service user is created only for a room with no RMS user signed in. When
                // creation returns credentials, they are stored on ApplicationManager first. Then
                // the current session is logged out and a new login is tried, in that order.
                if (AppBase.Current.OwnerCustomizations.IsRoom &&
                    RmsService.Default.User == null)
                {
                    var credential = await RmsService.Default.TryCreateServiceUserAsync();
                    if (credential != null)
                    {
                        ApplicationManager.Default.RmsUserName = credential.UserName;
                        ApplicationManager.Default.RmsUserPassword = credential.Password;

                        await RmsService.Default.LogoutAsync();

                        await RmsService.Default.TryLoginAsync();
                    }
                }

                // With the external server in use, it is started first as User and awaited, and
                // the internal server then runs as Master only. Without it, the internal server
                // carries both flags. Example: UsePodExternalServer false gives the internal
                // server User | Master, so it alone gets the user handlers and the pin timer.
                var usePodExternalServer =  ApplicationManager.Default.UsePodExternalServer;
                if (usePodExternalServer)
                {
                    await InitializePodServerAsync(PodExternalServer.Default, PodServerMode.User);
                }
                
                // The internal server's task is kept in a local and not awaited, so this handler
                // finishes while that server may still be starting.
                var t = InitializePodServerAsync(PodInternalServer.Default, 
                    usePodExternalServer ? PodServerMode.Master : PodServerMode.User | PodServerMode.Master);
          
            });
        }

        // ReSharper disable once TooManyDeclarations
        // ReSharper disable once TooManyStatements
        // ReSharper disable once CyclomaticComplexity
        // ReSharper disable once BlockBodyRestriction
        private async Task InitializePodServerAsync(IPodServer podServer, PodServerMode serverMode = PodServerMode.None)
        {
            // A null server or PodServerMode.None returns before any handler is attached or the
            // server is started.
            if (podServer == null)
            {
                return;
            }

            if (serverMode == PodServerMode.None)
            {
                return;
            }

            // User mode is a flag test, so User | Master counts as user mode. Only the first
            // server to be registered under the UserServer key gets the user-side handlers. A
            // later user-mode call finds the key and returns without attaching anything or
            // starting the server.
            var userMode = serverMode.HasFlag(PodServerMode.User);
            if (userMode)
            {
                if (ServiceLocator.Default.ResolveKey<IPodServer>("UserServer") != null)
                {
                    return;
                }
            }

            #region Others

            podServer.OpenWebConferenceReceived += delegate
            {
            };

            // The planned meeting request is forwarded through the Messenger with a callback, and
            // the returned task is not awaited. An error in the result marks the whiteboard
            // inactive.
            podServer.PlannedMeetingReceived += (sx, ex) =>
            {
                void OnResult(ActionResult<Meeting> result)
                {
                    if (result.Error != null)
                    {
                        AppBase.Current.IsWhiteboardActive = false;
                    }
                }

                Messenger.Default.NotifyAsync("AppJoinPlannedMeeting", ex.Parameter, true, (Action<ActionResult<Meeting>>)OnResult).Forget();
            };

            #region Disconnection

            // Only the meeting whose shared connection id matches the parameter, compared without
            // case, is closed. For example, MeetingId "ab12" matches parameter "AB12". Recap
            // creation is switched off before the close is requested.
            podServer.DisconnectionReceived += (sx, ex) =>
            {
                var sharedConnection = ApplicationManager.Default.CurrentMeeting.SharedConnection;
                if (sharedConnection != null && string.Equals(sharedConnection.MeetingId, ex.Parameter, StringComparison.OrdinalIgnoreCase))
                {
                    ApplicationManager.Default.CurrentMeeting.CreateRecap = false;
                    Messenger.Default.NotifyAsync("AppCloseCurrentMeeting").Forget();
                }
            };

            #endregion

            
            // Same handling as a planned meeting, but sent under the JoinToMeeting message.
            podServer.ServerConnectionReceived += (sx, ex) =>
            {
                void OnResult(ActionResult<Meeting> result)
                {
                    if (result.Error != null)
                    {
                        AppBase.Current.IsWhiteboardActive = false;
                    }

                }

                Messenger.Default.NotifyAsync("JoinToMeeting", ex.Parameter, true, (Action<ActionResult<Meeting>>)OnResult).Forget();
            };

            #region Send data

            // Each remote input call is run through the application Dispatcher so InputInteractor
            // executes on the UI thread. Mouse calls use Normal priority and pass the event's
            // tuple items straight through.
            podServer.SendMouseReceived += async (sx, ex) =>
            {
                await Application.Current.Dispatcher.InvokeAsync(() => InputInteractor.SendMouseIncremental(
                    ex.Parameter.Item1, ex.Parameter.Item2, ex.Parameter.Item3, ex.Parameter.Item4), DispatcherPriority.Normal);
            };

            podServer.SendAbsoluteMouseReceived += async (sx, ex) =>
            {
                await Application.Current.Dispatcher.InvokeAsync(() => InputInteractor.SendAbsoluteMouse(
                    ex.Parameter.Item1, ex.Parameter.Item2, ex.Parameter.Item3, ex.Parameter.Item4), DispatcherPriority.Normal);
            };

            podServer.SendMouseScrollReceived += async (sx, ex) =>
            {
                await Application.Current.Dispatcher.InvokeAsync(
                    () => InputInteractor.SendMouseScroll(ex.Parameter.Item1, ex.Parameter.Item2),
                    DispatcherPriority.Normal);
            };

            podServer.SendMouseZoomReceived += async (sx, ex) =>
            {
                await Application.Current.Dispatcher.InvokeAsync(
                    () => InputInteractor.SendMouseZoom(ex.Parameter),
                    DispatcherPriority.Normal);
            };

            // Key events use Input priority, unlike the mouse events above at Normal, and pass all
            // five tuple items.
            podServer.SendKeyReceived += async (sx, ex) =>
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    InputInteractor.SendKey(ex.Parameter.Item1, ex.Parameter.Item2,
                        ex.Parameter.Item3, ex.Parameter.Item4, ex.Parameter.Item5), DispatcherPriority.Input);
            };

            #endregion

            #region Callback methods

            // Callback events become strings on the AppPipeEvents message: the command name,
            // optionally followed by a colon and the parameter. A StartSession with parameter x
            // becomes "StartSession:x", while parameterless commands send only the name.
            podServer.StartSessionReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"StartSession:{ex.Parameter}");
            };

            podServer.RemoveAppointmentReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"RemoveAppointment:{ex.Parameter}");
            };

            podServer.EndSessionReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"EndSession:{ex.Parameter}");
            };

            podServer.GetSessionStateReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetSessionState");
            };

            podServer.TaskSwitcherReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"TaskSwitcher");
            };

            podServer.ShowPodReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ShowPod");
            };

            podServer.StartApplicationReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"StartApplication:{ex.Parameter}");
            };

            // The JSON object with Item1 and Item2 is appended only when both tuple items are
            // non-null; if either is null, the bare command name is sent.
            podServer.StartVideoConferenceReceived += (sx, ex) =>
            {
                var message = "StartVideoConference";
                if (ex.Parameter.Item1 != null && ex.Parameter.Item2 != null)
                {
                    message += $":{JsonConvert.SerializeObject(new { Item1 = ex.Parameter.Item1, Item2 = ex.Parameter.Item2 })}";
                }
                Messenger.Default.Notify("AppPipeEvents", message);
            };

            podServer.GetVideoConferenceSystemsReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetVideoConferenceSystems");
            };

            // Same rule as StartVideoConference: the JSON payload is added only when both items
            // are present.
            podServer.SearchParticipantsReceived += (sx, ex) =>
            {
                var message = "SearchParticipants";
                if (ex.Parameter.Item1 != null && ex.Parameter.Item2 != null)
                {
                    message += $":{JsonConvert.SerializeObject(new { Item1 = ex.Parameter.Item1, Item2 = ex.Parameter.Item2 })}";
                }
                Messenger.Default.Notify("AppPipeEvents", message);
            };

            podServer.ToggleMicrophoneReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ToggleMicrophone:{ex.Parameter}");
            };

            podServer.ToggleVolumeReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ToggleVolume:{ex.Parameter}");
            };

            podServer.SetVolumeReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"SetVolume:{ex.Parameter}");
            };

            // These getters send the name followed by a bare colon and no value, unlike the
            // parameterless commands above that send no colon.
            podServer.GetVolumeReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetVolume:");
            };

            podServer.GetMicrophoneStatusReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetMicrophoneStatus:");
            };

            podServer.GetVolumeStatusReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetVolumeStatus:");
            };

            podServer.ShowHdmiPresentationReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ShowHdmiPresentation");
            };

            podServer.ToggleVcCameraReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ToggleVcCamera");
            };

            podServer.ToggleVcShareReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ToggleVcShare");
            };

            // Sent under the ToggleVcShare prefix with both tuple items joined by colons, so items
            // a and b give "ToggleVcShare:a:b".
            podServer.SetVcShareReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ToggleVcShare:{ex.Parameter.Item1}:{ex.Parameter.Item2}");
            };

            podServer.GetTaskSwitcherReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetTaskSwitcher");
            };

            podServer.GetShareScreensReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetShareScreens");
            };

            podServer.TaskSwitcherCloseReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"TaskSwitcherClose:{ex.Parameter}");
            };

            podServer.TaskSwitcherSelectReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"TaskSwitcherSelect:{ex.Parameter}");
            };

            podServer.GetApplicationsReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetApplications");
            };

            podServer.GetConfigurationReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"GetConfiguration");
            };

            podServer.OpenPopupReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"OpenPopup:{ex.Parameter}");
            };

            podServer.ClosePopupReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"ClosePopup");
            };

            podServer.StartWorkspaceReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"StartWorkspace");
            };

            podServer.OpenUriReceived += (sx, ex) =>
            {
                Messenger.Default.Notify("AppPipeEvents", $"OpenUri:{ex.Parameter}");
            };

            // The whole parameter is serialized to JSON and appended after a colon and a space.
            podServer.SetMSExchangeCredentialsReceived += (sx, ex) =>
            {
                var serializedValue = $"SetMSExchangeCredentials: {JsonConvert.SerializeObject(ex.Parameter)}";
                Messenger.Default.Notify("AppPipeEvents", serializedValue);
            };

            #endregion

            #region Messenger events

            Messenger.Default.RegisterAction(this, "AppWindowOpened", (Window win) =>
            {
            });

            // Each hub user event serializes the PodUser to JSON under its own Hub prefix. These
            // handlers are attached for every server mode, not only user mode.
            podServer.UserConnected += delegate (object sender, PodUser user)
            {
                var serializedValue = $"HubConnectedUser: {JsonConvert.SerializeObject(user)}";
                // ReSharper disable once ArgumentsStyleNamedExpression
                Messenger.Default.Notify("AppPipeEvents", serializedValue);
            };

            podServer.UserDisconnected += delegate (object sender, PodUser user)
            {
                var serializedValue = $"HubDisconnectedUser: {JsonConvert.SerializeObject(user)}";
                // ReSharper disable once ArgumentsStyleNamedExpression
                Messenger.Default.Notify("AppPipeEvents", serializedValue);
            };

            podServer.UserAdded += delegate (object sender, PodUser user)
            {
                var serializedValue = $"HubJoinUser: {JsonConvert.SerializeObject(user)}";
                // ReSharper disable once ArgumentsStyleNamedExpression
                Messenger.Default.Notify("AppPipeEvents", serializedValue);
            };

            podServer.UserRemoved += delegate (object sender, PodUser user)
            {
                var serializedValue = $"HubExitUser: {JsonConvert.SerializeObject(user)}";
                // ReSharper disable once ArgumentsStyleNamedExpression
                Messenger.Default.Notify("AppPipeEvents", serializedValue);
            };

            // A null parameter yields the bare AddParticipants command; otherwise the parameter's
            // JSON follows a colon.
            podServer.AddParticipantsReceived += (sx, ex) =>
            {
                var message = "AddParticipants";
                if (ex.Parameter != null)
                {
                    message += $":{JsonConvert.SerializeObject(ex.Parameter)}";
                }
                Messenger.Default.Notify("AppPipeEvents", message);
            };

            #endregion

            // The user-mode-only wiring covers session cleanup, RMS and cloud token handling,
            // Bluetooth proximity, and registering this server under UserServer.
            if (userMode)
            {
                #region User events

                // Attached after the broadcasting UserRemoved handler above. Users whose
                // Subscription is Console are not counted. When none of the others remain, the RMS
                // token is invalidated, the cloud services are disconnected and the Bluetooth
                // watcher is stopped. If Users is null, the comparison with 0 is false and nothing
                // is cleared.
                podServer.UserRemoved += delegate (object sender, PodUser user)
                {
                    // ReSharper disable once ConvertClosureToMethodGroup
                    if (podServer.Users?.Count(u => u.Subscription != SubscriptionType.Console) == 0)
                    {
                        RmsService.Default.TryInvalidateTokenAsync().Forget(true);
                        O365Service.Default.Disconnect();
                        GoogleDriveService.Default.Disconnect();
                        DropBoxService.Default.Disconnect();
                        BluetoothService.Default.TryStopWatcherAsync().Forget();
                    }
                };

                podServer.IsConnectedChanged += delegate (object sender, bool value)
                {
                    var serializedValue = $"HubConnected: {value}";
                    // ReSharper disable once ArgumentsStyleNamedExpression
                    Messenger.Default.Notify("AppPipeEvents", serializedValue);
                };

                // An empty or missing token invalidates the RMS token. Otherwise a successful
                // token login pushes all cloud tokens, but only while BLE proximity is off; with
                // it on, the Bluetooth handlers below do that push. The notification is sent in
                // every case, with an empty value for a null parameter.
                podServer.RmsTokenReceived += async (sx, ex) =>
                {
                    if (string.IsNullOrWhiteSpace(ex.Parameter?.Token))
                    {
                        await RmsService.Default.TryInvalidateTokenAsync();
                    }
                    else if (await RmsService.Default.TryLoginWithTokenAsync(ex.Parameter) && !ApplicationManager.Default.BleProximityEnabled)
                    {
                        podServer.SendAllCloudsTokens();
                    }

                    var serializedValue = $"HubSetRmsToken: {ex.Parameter?.Token}";
                    // ReSharper disable once ArgumentsStyleNamedExpression
                    Messenger.Default.Notify("AppPipeEvents", serializedValue);
                };

                // An empty device id stops the Bluetooth watcher; any other value starts watching
                // that device. The value is then reported either way.
                podServer.BtDeviceReceived += async (sx, ex) =>
                {
                    if (string.IsNullOrWhiteSpace(ex.Parameter))
                    {
                        await BluetoothService.Default.TryStopWatcherAsync();
                    }
                    else
                    {
                        await BluetoothService.Default.TryStartWatcherAsync(ex.Parameter);
                    }

                    var serializedValue = $"HubSetBtDevice: {ex.Parameter}";
                    // ReSharper disable once ArgumentsStyleNamedExpression
                    Messenger.Default.Notify("AppPipeEvents", serializedValue);
                };

                // With BLE proximity on, cloud tokens are dropped until the monitored device has
                // been found. Item2 picks the service as a short CloudType value and Item1 is the
                // token. An empty token invalidates that service and any other connects with it. A
                // type outside the three cases sends no notification.
                podServer.CloudTokenReceived += async (sx, ex) =>
                {
                    if (ApplicationManager.Default.BleProximityEnabled && !BluetoothService.Default.MonitoredDeviceFound)
                    {
                        return;
                    }

                    switch (ex.Parameter.Item2)
                    {
                        case (short)CloudType.O365:
                            if (string.IsNullOrWhiteSpace(ex.Parameter.Item1))
                            {
                                await O365Service.Default.TryInvalidateTokenAsync();
                            }
                            else
                            {
                                await O365Service.Default.TryConnectWithTokenAsync(ex.Parameter.Item1);
                            }
                            var serializedValueO365 = $"HubSetO365Token: {ex.Parameter.Item1}";
                            Messenger.Default.Notify("AppPipeEvents", serializedValueO365);
                            break;
                        case (short)CloudType.GoogleDrive:
                            if (string.IsNullOrWhiteSpace(ex.Parameter.Item1))
                            {
                                await GoogleDriveService.Default.TryInvalidateTokenAsync();
                            }
                            else
                            {
                                await GoogleDriveService.Default.TryConnectWithTokenAsync(ex.Parameter.Item1);
                            }
                            var serializedValueGoogle = $"HubSetGoogleToken: {ex.Parameter.Item1}";
                            Messenger.Default.Notify("AppPipeEvents", serializedValueGoogle);
                            break;
                        case (short)CloudType.DropBox:
                            if (string.IsNullOrWhiteSpace(ex.Parameter.Item1))
                            {
                                await DropBoxService.Default.TryInvalidateTokenAsync();
                            }
                            else
                            {
                                await DropBoxService.Default.TryConnectWithTokenAsync(ex.Parameter.Item1);
                            }
                            var serializedValueDb = $"HubSetDropBoxToken: {ex.Parameter.Item1}";
                            Messenger.Default.Notify("AppPipeEvents", serializedValueDb);
                            break;
                    }
                };

                podServer.GoogleCalendarIdReceived += (sx, ex) =>
                {
                    var serializedValue = $"HubSetGoogleCalendar: {ex.Parameter}";
                    // ReSharper disable once ArgumentsStyleNamedExpression
                    Messenger.Default.Notify("AppPipeEvents", serializedValue);
                };

                // Both tuple items are sent after the command, separated by colons.
                podServer.SetGoogleCalendarTokensReceived += (sx, ex) =>
                {
                    var serializedValue = $"SetGoogleCalendarTokens:{ex.Parameter.Item1}:{ex.Parameter.Item2}";
                    // ReSharper disable once ArgumentsStyleNamedExpression
                    Messenger.Default.Notify("AppPipeEvents", serializedValue);
                };

                // A meeting change with no non-console users disconnects the three cloud services
                // but leaves the RMS token and the Bluetooth watcher alone.
                ApplicationManager.Default.CurrentMeetingChanged += (sx, ex) =>
                {
                    if (podServer?.Users?.Count(u => u.Subscription != SubscriptionType.Console) == 0)
                    {
                        O365Service.Default.Disconnect();
                        GoogleDriveService.Default.Disconnect();
                        DropBoxService.Default.Disconnect();
                    }
                };

                // Losing the monitored device disconnects every user. Discovering it, or its
                // return into range, pushes the cloud tokens again.
                BluetoothService.Default.DeviceTimeout += (sx, ex) =>
                {
                    podServer.DisconnectAllUsers();
                };

                BluetoothService.Default.DeviceDiscovered += (sx, ex) =>
                {
                    podServer.SendAllCloudsTokens();
                };

                BluetoothService.Default.DeviceReturnedInRange += (sx, ex) =>
                {
                    podServer.SendAllCloudsTokens();
                };

                // Registered before TryStartAsync with no await in between, so the UserServer
                // check at the top of this method sees it right away.
                ServiceLocator.Default.RegisterKey("UserServer", podServer, true);

                #endregion
            }

            #endregion

            #region Pass code

            // The timer exists only in user mode; otherwise it stays null and every
            // null-conditional call on it does nothing.
            DispatcherTimer timer = null;
            if (userMode)
            {
                // Generates a new 8-character RoomPin and sends it to the server, but only while
                // no non-console user is connected. Errors are logged here rather than escaping
                // into the timer tick.
                void UpdatePassword()
                {
                    try
                    {
                        // ReSharper disable once ConvertClosureToMethodGroup
                        if (podServer.Users?.Count(u => u.Subscription != SubscriptionType.Console) == 0)
                        {
                            var codes = new Dictionary<string, object>
                            {
                                { "RoomPin", StringExtensions.GeneratePassword(8, true, true, true, true) }
                            };
                            podServer.ConfigureAsync(codes).Forget();
                        }
                    }
                    catch (Exception e)
                    {
                        ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
                    }
                }

                // Ticks every RoomPinTimer seconds, which is 60, so an idle room's pin changes
                // once a minute.
                timer = new DispatcherTimer(DispatcherPriority.Normal)
                {
                    Interval = TimeSpan.FromSeconds(RoomPinTimer)
                };
                timer.Tick += (s, e) =>
                {
                    UpdatePassword();
                };

                // Empty URLs are ignored. For a new URL, the pipe event is raised and the timer
                // restarted for a full interval. Then the unique pass code is formatted and sent
                // together with the URL and the join link in a SetUserConnectionInfo request.
                podServer.ConnectionUrlChanged += async (sx, connectionUrl) =>
                {
                    if (!string.IsNullOrEmpty(connectionUrl))
                    {
                        try
                        {
                            Messenger.Default.Notify("AppPipeEvents", $"ConnectionUrlChanged:{connectionUrl}");
                            timer?.Stop();
                            timer?.Start();

                            object codeInfo = null;
                            string pincode = null;
                            if (!string.IsNullOrEmpty(podServer.UniquePassCode))
                            {
                                // Inserts a dash after each full group of three characters, then
                                // drops a trailing dash. "ABCDEFGH" becomes "ABC-DEF-GH", and
                                // "ABCDEF" first becomes "ABC-DEF-" and then "ABC-DEF".
                                pincode = Regex.Replace(podServer.UniquePassCode, ".{3}", "$0-");
                                if (pincode.EndsWith("-"))
                                {
                                    pincode = pincode.Remove(pincode.Length - 1);
                                }
                            }

                            if (pincode != null)
                            {
                                // Time is now plus RoomPinTimer seconds, converted to UTC in
                                // round-trip format, matching the Timeout of 60 sent with it. With
                                // no pass code, codeInfo stays null.
                                codeInfo = new
                                {
                                    Code = pincode,
                                    Timeout = RoomPinTimer,
                                    Time = DateTime.Now.AddSeconds(RoomPinTimer).ToUniversalTime().ToString("O")
                                };
                            }

                            // The join link is fetched over the pipe once and kept in the joinLink
                            // field. A failure is logged and leaves the field empty, and a null
                            // reply stores null; either way the next URL change asks again.
                            if (string.IsNullOrEmpty(joinLink))
                            {
                                try
                                {
                                    var result = await PipeServer.Default.TrySendAndWaitResponseAsync<string>(
                                        new PipeClientRequest("JoinLink"));
                                    joinLink = result;
                                }
                                catch (Exception e)
                                {
                                    ServiceLocator.Default.Resolve<ILogger>()?.Error(e);
                                }
                            }


                            var serializedValue = new { WebServerUrl = connectionUrl, referConference = joinLink, UniquePassCode = codeInfo };
                            var request = new HubRequest("SetUserConnectionInfo", serializedValue) { AttendResponse = false };
                            podServer.SendGenericRequest(request);
                        }
                        catch (Exception ex)
                        {
                            ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                        }
                    }
                };

                podServer.UniquePassCodeChanged += (sx, uniquePassCode) =>
                {
                    Messenger.Default.Notify("AppPipeEvents", $"UniquePassCodeChanged:{uniquePassCode}");
                };

                // A non-console user leaving triggers an immediate pin update and restarts the
                // full interval. UpdatePassword itself changes the pin only if no non-console user
                // remains.
                podServer.UserRemoved += delegate (object sender, PodUser user)
                {
                    if (user.Subscription != SubscriptionType.Console)
                    {
                        timer?.Stop();
                        UpdatePassword();
                        timer?.Start();
                    }
                };

                // A non-console user joining stops the rotation, so the pin does not change until
                // a non-console user is removed again.
                podServer.UserAdded += delegate (object sender, PodUser user)
                {
                    if (user.Subscription != SubscriptionType.Console)
                    {
                        timer?.Stop();
                    }
                };
            }

            #endregion

            // The server is started before it is configured. The configuration keys compare
            // without case. Its RoomPin comes from GeneratePassword with the last argument false,
            // unlike the timer's call, which passes true.
            await podServer.TryStartAsync();
            var configuration = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "ServerMode", serverMode },
                { "InternalIp", NetworkUtils.GetLocalIp() + ":" + PodInternalServer.ServicePort.ToString() },
                { "RoomPin", StringExtensions.GeneratePassword(8, true, true, true, false) },
                { "BleProximityEnabled", ApplicationManager.Default.BleProximityEnabled },
                { "UniquePassCodeLength", ApplicationManager.Default.UniquePassCodeLength },
            };

            podServer.ConfigureAsync(configuration).Forget();
            // Rotation begins only after the initial configuration has been sent; in non-user mode
            // the timer is null and nothing starts.
            timer?.Start();
        }

        /// <summary>
        /// The hotkey id is the hash code of the plugin type, so every window registered here uses
        /// the same id. EnsureHandle creates the native handle if the window has none yet, so
        /// registration works as soon as the window opens. The registration and the message hook
        /// are both removed when the window unloads.
        /// </summary>
        private void RegisterHotKeys(Window window)
        {
            var hotKey = this.GetType().GetHashCode();
            var helper = new WindowInteropHelper(window);
            var hwnd = helper.EnsureHandle();
            SystemUtils.RegisterHotKey(hwnd, hotKey, 1, 72);
            ComponentDispatcher.ThreadPreprocessMessage += PreprocessKeyMessage;
            window.Unloaded += (sx, ex) =>
            {
                SystemUtils.UnregisterHotKey(hwnd, hotKey);
                ComponentDispatcher.ThreadPreprocessMessage -= PreprocessKeyMessage;
            };
        }

        private void PreprocessKeyMessage(ref MSG msg, ref bool handled)
        {
            // Only messages with id 0x0312 are examined; every other message passes through with
            // handled left as it was.
            if (msg.message != 0x0312)
            {
                return;
            }

            // The high 16 bits of lParam give the virtual key code and the low 16 bits the
            // modifiers. Example: lParam 0x00480001 gives virtualKeyCode 0x48 (72) and modifiers
            // 1, the pair registered in RegisterHotKeys.
            var lParam = (int)msg.lParam;
            var virtualKeyCode = (lParam >> 0x10) & 0xFFFF;
            var modifiers = lParam & 0xFFFF;
            // The test window opens only when the DebugMode app setting is true; the setting
            // defaults to false. handled is never set, so the message stays open to other
            // handlers.
            if (modifiers == 1 && virtualKeyCode == 72 && Utils.GetAppSettingsKey("DebugMode", false))
            {
                var testWindow = new TestWindow();
                testWindow.Show();
            }
        }

        // ReSharper disable once ConvertToConstant.Local
        private string joinLink = string.Empty;
        /// <summary>
        /// Seconds between pin rotations. The same value is sent as the pass code Timeout and used
        /// to compute its expiry Time.
        /// </summary>
        public const int RoomPinTimer = 60;
    }
}
