/*
 * Runs a local OWIN web app and an auto-discovery server on one port, and relays traffic between
 * the Messenger bus, the static PodHub and this class's events. TryStartAsync creates a fresh
 * CancellationTokenSource under _lock and registers an undo on its token after each startup step.
 * TryStopAsync, Dispose, the caller's token during startup or a new start each end the session by
 * cancelling that token. While a session runs, its handlers post incoming messages onto the
 * captured SynchronizationContext and raise events, or forward component replies to PodHub.
 * Presentation requests stop the current presentation, gather OneDrive or Google Drive links, and
 * report state changes through PodHub.
 */
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using GarlaNix.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WhiteboardBase;
using System.Text;
using System.IO.IsolatedStorage;
using System.Drawing.Imaging;
using System.Threading;

namespace GarlaNix
{
    /// <summary>
    /// Implements <see cref="IPodServer"/> interface.
    /// </summary>
    public class PodInternalServer : IPodServer, IDisposable
    {
        #region fields

        /// <summary>
        /// Used only by the OneDrive collaboration path, where it fires every ten minutes to extend
        /// the sharing link and is stopped when that presentation is disposed. Because it is a
        /// single field, a later collaboration reuses this same timer instead of getting its own.
        /// </summary>
        private readonly System.Timers.Timer timer = new System.Timers.Timer();
        
        /// <summary>
        /// The lock object.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Set only by Dispose. Public entry points check it and return early, with TryStartAsync
        /// returning false. The cancel callback in RegisterPodCommands(CancellationToken) reads it
        /// to decide whether to register the discovery toggle again.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// The selected synchronization context. Used to synchronize events from internal server to component.
        /// </summary>
        private System.Threading.SynchronizationContext context;

        /// <summary>
        /// Owns cancellation for the running session and is null when nothing runs. Every read and
        /// write of it happens under _lock. Each teardown step of TryStartAsync is registered on
        /// its token, so cancelling this source is how the server stops.
        /// </summary>
        private System.Threading.CancellationTokenSource startCTS;

        #endregion

        public PodInternalServer()
        {
            // Captured once, here, and used by the posted handlers through context?.Post. If the
            // instance is built on a thread with no SynchronizationContext, context stays null and
            // those posts are skipped, so the matching events are never raised.
            context = System.Threading.SynchronizationContext.Current;

            // Only the discovery toggle is registered at construction; the per-session command
            // handlers are added by TryStartAsync once the listener and discovery server are up.
            this.RegisterPodCommands();
        }

        /// <summary>
        /// Shared instance created on first access; whichever thread touches it first supplies the
        /// SynchronizationContext that the posted handlers later raise events on.
        /// </summary>
        public static PodInternalServer Default { get { return defaultInstance.Value; } }

        /// <summary>
        /// One port serves the wildcard listener, the loopback self-check request and the
        /// advertised ConnectionUrl, so changing it moves all three together.
        /// </summary>
        public const int ServicePort = 8034;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory once even under concurrent first
        /// access, so Default yields a single instance.
        /// </summary>
        private static readonly Lazy<PodInternalServer> defaultInstance = new Lazy<PodInternalServer>(() => new PodInternalServer());

        #region variables

        /// <summary>
        /// Holds one entry per UniqueId: PodHubJoin adds only ids not yet present and PodHubExit
        /// removes by id. DisconnectAllUsers and the session stop callback each clear it. The
        /// property below returns this live list, not a copy.
        /// </summary>
        private List<PodUser> _Users = new List<PodUser>();
        public List<PodUser> Users
        {
            get
            {
                return _Users;
            }
        }

        /// <summary>
        /// Written only by StartOneDriveCollaborationAsync. It holds the time from
        /// Utility.TryGetDateTimeNow from which the sharing link's ten-minute expiry is counted.
        /// </summary>
        private DateTime dateTimeNow;

        #region properties

        private bool _IsStarted = false;
        /// <summary>
        /// Set true as soon as TryStartAsync begins, before the listener is open, and false by the
        /// token callback when the session is cancelled. It therefore also reports a start that is
        /// still in progress.
        /// </summary>
        public bool IsStarted
        {
            get { return _IsStarted; }
            private set
            {
                // Setting the value it already has raises no event, e.g. assigning true from a
                // second TryStartAsync while the server is already started.
                if (_IsStarted == value)
                {
                    return;
                }

                _IsStarted = value;
                // The handler runs synchronously on whichever thread assigns the property, not
                // through the captured context.
                this.IsStartedChanged?.Invoke(this, value);
            }
        }

        private bool _IsConnected = false;
        /// <summary>
        /// Becomes true only after both the listener and the discovery server have started. It
        /// returns to false in the stop callback, which also clears Users.
        /// </summary>
        public bool IsConnected
        {
            get { return _IsConnected; }
            private set
            {
                if (_IsConnected == value)
                {
                    return;
                }

                _IsConnected = value;
                this.IsConnectedChanged?.Invoke(this, value);
            }
        }

        private string _ConnectionUrl;
        /// <summary>
        /// Assigned only after the loopback self-check succeeds. No stop callback resets it, so
        /// after a stop it still holds the last advertised address.
        /// </summary>
        public string ConnectionUrl
        {
            get { return _ConnectionUrl; }
            private set
            {
                if (_ConnectionUrl == value)
                {
                    return;
                }

                _ConnectionUrl = value;
                this.ConnectionUrlChanged?.Invoke(this, value);
            }
        }

        private string _UniquePassCode;
        public string UniquePassCode
        {
            get { return _UniquePassCode; }
            private set
            {
                if (_UniquePassCode == value)
                {
                    return;
                }

                _UniquePassCode = value;
                this.UniquePassCodeChanged?.Invoke(this, value);
            }
        }

        #endregion

        #region events

        public event EventHandler<string> UniquePassCodeChanged;
        public event EventHandler<string> ConnectionUrlChanged;
        public event EventHandler<PodUser> UserAdded;
        public event EventHandler<PodUser> UserRemoved;
        public event EventHandler<PodUser> UserConnected;
        public event EventHandler<PodUser> UserDisconnected;
        public event EventHandler<bool> IsConnectedChanged;
        public event EventHandler<bool> IsStartedChanged;
        /// <summary>
        /// ParamEventHandler events carry their payload in ParamEventArgs. Messages with several
        /// arguments arrive packed in a Tuple in argument order, e.g. SendKeyReceived carries
        /// (input, isRawKey, ctrl, shift, alt). The events raised by
        /// RegisterPodCommands(CancellationToken) run on the captured context.
        /// </summary>
        public event ParamEventHandler<OAuthTokenResponse> RmsTokenReceived;
        public event ParamEventHandler<string> BtDeviceReceived;
        public event ParamEventHandler<Tuple<string, short>> CloudTokenReceived;
        public event ParamEventHandler<string> GoogleCalendarIdReceived;
        public event ParamEventHandler<Tuple<string, string>> SetGoogleCalendarTokensReceived;
        public event ParamEventHandler<string> OpenWebConferenceReceived;
        public event EventHandler CloseWebConferenceReceived;
        public event EventHandler WebConferenceToggleVideoReceived;
        public event EventHandler WebConferenceToggleAudioReceived;
        public event EventHandler SwitchVideoWebConferenceReceived;
        public event EventHandler ToggleTileViewReceived;
        public event ParamEventHandler<PlannedMeeting> PlannedMeetingReceived;
        public event ParamEventHandler<string> DisconnectionReceived;
        public event ParamEventHandler<ServerConnection> ServerConnectionReceived;
        public event ParamEventHandler<Tuple<double, double, bool, bool>> SendAbsoluteMouseReceived;
        public event ParamEventHandler<Tuple<double, double, bool, bool>> SendMouseReceived;
        public event ParamEventHandler<Tuple<int, int>> SendMouseScrollReceived;
        public event ParamEventHandler<int> SendMouseZoomReceived;
        public event ParamEventHandler<Tuple<string, bool, bool, bool, bool>> SendKeyReceived;
        public event ParamEventHandler<string> StartSessionReceived;
        public event ParamEventHandler<string> RemoveAppointmentReceived;
        public event ParamEventHandler<bool> EndSessionReceived;
        public event EventHandler GetSessionStateReceived;
        public event EventHandler TaskSwitcherReceived;
        public event EventHandler ShowPodReceived;
        public event ParamEventHandler<string> StartApplicationReceived;
        public event ParamEventHandler<Tuple<string, string[]>> StartVideoConferenceReceived;
        public event EventHandler GetVideoConferenceSystemsReceived;
        public event ParamEventHandler<Tuple<string, string>> SearchParticipantsReceived;
        public event ParamEventHandler<string[]> AddParticipantsReceived;
        public event ParamEventHandler<bool> ToggleMicrophoneReceived;
        public event ParamEventHandler<bool> ToggleVolumeReceived;
        public event ParamEventHandler<float> SetVolumeReceived;
        public event EventHandler GetVolumeReceived;
        public event EventHandler GetMicrophoneStatusReceived;
        public event EventHandler GetVolumeStatusReceived;
        public event EventHandler ShowHdmiPresentationReceived;
        public event EventHandler ToggleVcCameraReceived;
        public event EventHandler ToggleVcShareReceived;
        public event ParamEventHandler<Tuple<bool, int>> SetVcShareReceived;
        public event EventHandler GetTaskSwitcherReceived;
        public event EventHandler GetShareScreensReceived;
        public event ParamEventHandler<string> TaskSwitcherCloseReceived;
        public event ParamEventHandler<string> TaskSwitcherSelectReceived;
        public event EventHandler GetApplicationsReceived;
        public event ParamEventHandler<string> OpenUriReceived;
        public event ParamEventHandler<object> SetMSExchangeCredentialsReceived;
        public event EventHandler GetConfigurationReceived;
        public event ParamEventHandler<PodPopupType> OpenPopupReceived;
        public event EventHandler ClosePopupReceived;
        public event EventHandler StartWorkspaceReceived;
        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Starts the server.
        /// </summary>
        public async Task<bool> TryStartAsync(CancellationToken cancel = default)
        {
            // A disposed instance reports failure without touching the server or its token source.
            if (this.isDisposed)
            {
                return false;
            }

            try
            {
                // Any previous session is cancelled and replaced under _lock, so a second call
                // tears down the earlier listener, discovery server and command handlers before it
                // builds new ones. The token is copied out so the steps below work on this
                // session's token even if the field is replaced later.
                CancellationToken stoppingToken;
                lock (_lock)
                {
                    startCTS?.TryCancel();
                    startCTS?.Dispose();
                    startCTS = new CancellationTokenSource();

                    stoppingToken = startCTS.Token;
                }

                // The caller's token cancels whichever startCTS is current when it fires. This
                // registration is disposed when the block exits, so the caller's token can abort
                // startup but has no effect once TryStartAsync has returned.
                using (var stopStart = cancel.Register(() =>
                {
                    lock (_lock)
                    {
                        startCTS?.TryCancel();
                        startCTS?.Dispose();
                    }
                }))
                {
                    // The * host makes the listener accept requests on every interface, which lets
                    // ConnectionUrl advertise the machine's local IP later.
                    var url = $"http://*:{ServicePort}";

                    // Each step is followed at once by registering its undo on stoppingToken, so
                    // cancelling unwinds exactly the steps that completed. If the token is already
                    // cancelled when Register is called, the callback runs immediately. For
                    // example, a stop during WebApp.Start disposes the new app as soon as its undo
                    // is registered. With useSynchronizationContext the callbacks run on the
                    // context that is current at registration, if there is one.
                    this.IsStarted = true;
                    stoppingToken.Register(() =>
                    {
                        this.IsStarted = false;
                    }, useSynchronizationContext: true);

                    // WebApp.Start blocks while the listener opens and throws if it cannot bind,
                    // for example when the port is taken. Running it on the thread pool keeps the
                    // caller's thread free, and any throw reaches the catch below.
                    var app = await Task.Run(() => WebApp.Start<Startup>(url));
                    stoppingToken.Register(() =>
                    {
                        app?.Dispose();
                        app = null;
                    }, useSynchronizationContext: true);

                    // The discovery server shares the session token, so a stop during its startup
                    // aborts it, and the registration that follows disposes it.
                    var autoDiscoveryServer = new AutoDiscoveryServer();
                    await autoDiscoveryServer.TryStartAsync(stoppingToken);
                    stoppingToken.Register(() =>
                    {
                        autoDiscoveryServer?.Dispose();
                        autoDiscoveryServer = null;
                    }, useSynchronizationContext: true);

                    // The stop callback clears Users directly and raises neither UserRemoved nor
                    // UserDisconnected, unlike DisconnectAllUsers.
                    this.IsConnected = true;
                    stoppingToken.Register(() =>
                    {
                        this.IsConnected = false;
                        this.Users?.Clear();
                    }, useSynchronizationContext: true);

                    // If a stop arrived during the awaits above, this throws. The catch logs it
                    // and the method returns false, while the undo callbacks already registered
                    // have run or been posted.
                    stoppingToken.ThrowIfCancellationRequested();

                    // Session handlers are added only after the listener and discovery server are
                    // up, and they are removed when stoppingToken is cancelled.
                    this.RegisterPodCommands(stoppingToken);

                    // Self-check against the loopback address. The response body is ignored, but a
                    // failed status, a connection error or the five-second timeout throws and
                    // makes the method return false through the catch.
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(5d);
                        await client.GetStringAsync($"http://127.0.0.1:{ServicePort}/api/Pod");
                    }

                    // Combines the address from NetworkUtils.GetLocalIp with ServicePort.
                    // Subscribers get ConnectionUrlChanged only when this text differs from the
                    // previous value.
                    this.ConnectionUrl = $"http://{NetworkUtils.GetLocalIp()}:{ServicePort}";

                    return true;
                }
            }
            catch (Exception ex)
            {
                (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
            }


            // Reached after a logged exception, including the cancellation thrown by the token
            // check above.
            return false;
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        public Task<bool> TryStopAsync()
        {
            // Stopping is done entirely by cancelling the session token, and the undo callbacks
            // from TryStartAsync do the actual teardown. The result is true whether or not a
            // session was running.
            InternalStop();

            return Task.FromResult(true);
        }

        /// <summary>
        /// Releases all resurces used by this service.
        /// </summary>
        public void Dispose()
        {
            // The flag is set before InternalStop so that the cancel callback in
            // RegisterPodCommands(CancellationToken) sees the instance as disposed and does not
            // register the discovery toggle again. The owned handlers are removed before the stop,
            // so no new message is forwarded while the session winds down.
            this.isDisposed = true;

            Messenger.Default.UnregisterAction(this);
            InternalStop();
        }

        /// <summary>
        /// Disconnectes all controllers.
        /// </summary>
        public void DisconnectAllControllers()
        {

        }

        /// <summary>
        /// Disconnectes all users.
        /// </summary>
        public void DisconnectAllUsers()
        {
            if (this.isDisposed)
            {
                return;
            }

            // Users are disconnected only while a session is running; before a start or after a
            // stop this returns without raising any events.
            if (this.IsStarted == false)
            {
                return;
            }

            try
            {
                // A failure in PodHub is logged, and the finally block still empties Users so
                // local state matches the request to drop everyone.
                PodHub.DisconnectAllUsers();
            }
            catch (Exception ex)
            {
                (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
            }
            finally
            {
                // The list is copied and cleared before any event fires. Handlers that read Users
                // therefore already see it empty, and a handler that changes Users cannot disturb
                // the loop. For each user, UserRemoved is raised before UserDisconnected,
                // synchronously on the caller's thread.
                if (this.Users.Any())
                {
                    var temp = this.Users.ToArray();
                    this.Users.Clear();

                    foreach (var item in temp)
                    {
                        this.UserRemoved?.Invoke(this, item);
                        this.UserDisconnected?.Invoke(this, item);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the all clouds tokens.
        /// </summary>
        public void SendAllCloudsTokens()
        {
            if (this.isDisposed)
            {
                return;
            }

            // Forwards to the static PodHub. Like the Notify methods below, it is gated only by
            // isDisposed and not by IsStarted, so the call reaches PodHub even when no session is
            // running.
            PodHub.SendAllCloudsTokens();
        }

        public void NotifyAudioAvailable(bool isAvailable)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyAudioAvailable(isAvailable);
        }

        public void NotifyVideoAvailable(bool isAvailable)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyVideoAvailable(isAvailable);
        }

        public void NotifyAudioMuted(bool muted)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyAudioMuted(muted);
        }

        public void NotifyVideoMuted(bool muted)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyVideoMuted(muted);
        }

        public void NotifyVideoDevices(List<WebConferenceDevice> devices)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyVideoDevices(devices);
        }

        public void NotifyCurrentVideoDevice(WebConferenceDevice device)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyCurrentVideoDevice(device);
        }

        public void NotifyTileViewAvailable(bool isAvailable)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyTileViewAvailable(isAvailable);
        }

        public void NotifyInTileView(bool isActive)
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyInTileView(isActive);
        }

        /// <summary>
        /// Call when the WebConference is closed in the component.
        /// </summary>
        public void NotifyWebConferenceClosed()
        {
            if (this.isDisposed)
            {
                return;
            }

            PodHub.NotifyWebConferenceClosed();
        }

        /// <summary>
        /// Keys are matched ignoring case, e.g. a key of "servermode" sets PodHub.ServerMode. A key
        /// that is absent leaves the current PodHub setting as it is. A key that is present goes
        /// through Converter, with false or PodServerMode.All passed as the default argument. These
        /// are static PodHub settings, so they apply to the hub as a whole. The result is true even
        /// when disposed and nothing was applied.
        /// </summary>
        public Task<bool> ConfigureAsync(Dictionary<string, object> configuration)
        {
            if (!this.isDisposed)
            {
                // FirstOrDefault yields null when no key matches, and the IsNullOrEmpty check
                // below treats that as absent.
                var removeUsersOnDisconnectionKey = configuration.Keys.FirstOrDefault(k => String.Equals(k, "RemoveUsersOnDisconnection", StringComparison.OrdinalIgnoreCase));
                if (!String.IsNullOrEmpty(removeUsersOnDisconnectionKey))
                {
                    PodHub.RemoveUsersOnDisconnection = Converter.ToBoolean(configuration[removeUsersOnDisconnectionKey], false);
                }

                var serverModeKey = configuration.Keys.FirstOrDefault(k => String.Equals(k, "ServerMode", StringComparison.OrdinalIgnoreCase));
                if (!String.IsNullOrEmpty(serverModeKey))
                {
                    PodHub.ServerMode = Converter.ToEnum<PodServerMode>(configuration[serverModeKey], PodServerMode.All);
                }
            }

            return Task.FromResult(true);
        }

        public void SendGenericRequest(HubRequest message)
        {

        }

        /// <summary>
        /// Adds the discovery toggle without an owner argument, whereas the session handlers pass
        /// this. A value of true starts the server only if it is not already started, and false
        /// stops it. The returned tasks are not awaited, and start failures are logged inside
        /// TryStartAsync.
        /// </summary>
        public void RegisterPodCommands()
        {
            Messenger.Default.RegisterAction("ToggleDiscoveryMessage", (bool value) =>
            {
                if (value)
                {
                    if (!this.IsStarted)
                    {
                        TryStartAsync();
                    }
                }
                else
                {
                    TryStopAsync();
                }
            });
        } 
        #endregion

        #region private methods

        /// <summary>
        /// Internal stops the server.
        /// </summary>
        private void InternalStop()
        {
            // Cancelling under _lock triggers the stop callbacks registered on the token. Setting
            // the field to null makes a repeated stop a no-op and lets TryStartAsync create a
            // fresh source.
            lock (_lock)
            {
                startCTS?.TryCancel();
                startCTS?.Dispose();
                startCTS = null;
            }
        }

        /// <summary>
        /// Registers the pod commands.
        /// </summary>
        private void RegisterPodCommands(CancellationToken cancel)
        {
            // The posted handlers below share one shape. Messenger may call them on any thread, so
            // the work is posted to the captured context, and most of them check the token again
            // when the post runs, because a message queued just before a stop can execute after
            // it. Handlers registered with this as owner are removed together by
            // UnregisterAction(this).
            Messenger.Default.RegisterAction(this, "PodSetRmsToken", (string token) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    // A bare token string is given an assumed lifetime of one day from now, stored
                    // as Unix milliseconds, because the message carries no expiry of its own.
                    var tokenResponse = new OAuthTokenResponse() { Token = token, UnixExpireUtc = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds() };

                    this.RmsTokenReceived?.Invoke(this, new ParamEventArgs<OAuthTokenResponse>(tokenResponse));
                }, null);
            });
            // Unlike PodSetRmsToken, the sender supplies the full response, which is passed on
            // with its own expiry.
            Messenger.Default.RegisterAction(this, "PodSetRmsTokenInfo", (OAuthTokenResponse token) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.RmsTokenReceived?.Invoke(this, new ParamEventArgs<OAuthTokenResponse>(token));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodSetBtDevice", (string btDevice) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.BtDeviceReceived?.Invoke(this, new ParamEventArgs<string>(btDevice));
                }, null);
            });

            // The token and its short type code travel together as one Tuple, so subscribers
            // receive both in a single event.
            Messenger.Default.RegisterAction(this, "PodSetO356Token", (string token, short type) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.CloudTokenReceived?.Invoke(this, new ParamEventArgs<Tuple<string, short>>(new Tuple<string, short>(token, type)));
                }, null);
            });

            // GoogleCalendarIdMessage
            Messenger.Default.RegisterAction(this, "PodGoogleCalendarIdMessage", (string id) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.GoogleCalendarIdReceived?.Invoke(this, new ParamEventArgs<string>(id));
                }, null);
            });

            // Connect and disconnect only raise events; Users is maintained by the PodHubJoin and
            // PodHubExit handlers below.
            Messenger.Default.RegisterAction(this, "PodHubConnected", (PodUser podUser) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.UserConnected?.Invoke(this, podUser);
                }, null);
            });
            Messenger.Default.RegisterAction(this, "PodHubDisconnected", (PodUser podUser) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.UserDisconnected?.Invoke(this, podUser);
                }, null);
            });
            Messenger.Default.RegisterAction(this, "PodHubJoin", (PodUser podUser) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    // Duplicates are ignored by UniqueId: a second join for an id already present
                    // neither adds an entry nor raises UserAdded.
                    if (this.Users.FirstOrDefault(u => u.UniqueId == podUser.UniqueId) == null)
                    {
                        this.Users.Add(podUser);
                        this.UserAdded?.Invoke(this, podUser);
                    }
                }, null);
            });
            Messenger.Default.RegisterAction(this, "PodHubExit", (PodUser podUser) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    // The entry stored at join time is removed and passed to UserRemoved, and it
                    // may be a different object from the one in the message. An exit for an
                    // unknown id does nothing.
                    var existing = this.Users.FirstOrDefault(u => u.UniqueId == podUser.UniqueId);
                    if (existing != null)
                    {
                        this.Users.Remove(existing);
                        this.UserRemoved?.Invoke(this, existing);
                    }
                }, null);
            });
            Messenger.Default.RegisterAction(this, "ConnectToPlannedMeetingMessage", (PlannedMeeting plannedMeeting) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.PlannedMeetingReceived?.Invoke(this, new ParamEventArgs<PlannedMeeting>(plannedMeeting));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "ConnectToMeetingMessage", (ServerConnection serverConnection) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.ServerConnectionReceived?.Invoke(this, new ParamEventArgs<ServerConnection>(serverConnection));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "DisconnectFromMeetingMessage", (string shortId) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.DisconnectionReceived?.Invoke(this, new ParamEventArgs<string>(shortId));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodOpenWebConference", (string data) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.OpenWebConferenceReceived?.Invoke(this, new ParamEventArgs<string>(data));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodCloseWebConference", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    // The component is told through the event first, then the same close is sent
                    // to whatever is connected to PipeServer.
                    this.CloseWebConferenceReceived?.Invoke(this, EventArgs.Empty);

                    PipeServer.Default.SendMessage("CloseWebConference");
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodWebConferenceAudioMuted", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.WebConferenceToggleAudioReceived?.Invoke(this, EventArgs.Empty);
                    // This toggle is also announced on the Messenger "AppPipeEvents" channel
                    // before the pipe message. The video, switch and tile toggles below use only
                    // the event and the pipe.
                    Messenger.Default.Notify("AppPipeEvents", "WebConferenceToggleAudioReceived");
                    PipeServer.Default.SendMessage("WebConferenceToggleAudio");
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodWebConferenceVideoMuted", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.WebConferenceToggleVideoReceived?.Invoke(this, EventArgs.Empty);

                    PipeServer.Default.SendMessage("WebConferenceToggleVideo");
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodSwitchVideoWebConference", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SwitchVideoWebConferenceReceived?.Invoke(this, EventArgs.Empty);

                    PipeServer.Default.SendMessage("SwitchVideoWebConference");
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodToggleTileViewMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.ToggleTileViewReceived?.Invoke(this, EventArgs.Empty);

                    PipeServer.Default.SendMessage("ToggleTileView");
                }, null);
            });


            // Pointer data is forwarded unchanged as (x, y, isDown, isRight); no scaling or range
            // check happens here.
            Messenger.Default.RegisterAction(this, "SendMouseMessage", (double x, double y, bool isDown, bool isRight) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SendMouseReceived?.Invoke(this, new ParamEventArgs<Tuple<double, double, bool, bool>>(new Tuple<double, double, bool, bool>(x, y, isDown, isRight)));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SendMouseScrollMessage", (int x, int y) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SendMouseScrollReceived?.Invoke(this, new ParamEventArgs<Tuple<int, int>>(new Tuple<int, int>(x, y)));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SendMouseZoomMessage", (int zoom) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SendMouseZoomReceived?.Invoke(this, new ParamEventArgs<int>(zoom));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SendKeyMessage", (string input, bool isRawKey, bool ctrl, bool shift, bool alt) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SendKeyReceived?.Invoke(this, new ParamEventArgs<Tuple<string, bool, bool, bool, bool>>(new Tuple<string, bool, bool, bool, bool>(input, isRawKey, ctrl, shift, alt)));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "StartSessionMessage", (string id) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.StartSessionReceived?.Invoke(this, new ParamEventArgs<string>(id));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "RemoveAppointmentMessage", (string id) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.RemoveAppointmentReceived?.Invoke(this, new ParamEventArgs<string>(id));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "EndSessionMessage", (bool removeFromCalendar) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.EndSessionReceived?.Invoke(this, new ParamEventArgs<bool>(removeFromCalendar));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "GetSessionStateMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.GetSessionStateReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            // Reply handlers like this one carry the component's answers back to clients. They
            // call PodHub directly on the publishing thread, without posting, and are gated by
            // isDisposed rather than by the session token.
            Messenger.Default.RegisterAction(this, "SetSessionStateMessage", (string state) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifySessionState(state);
                }
            });

            Messenger.Default.RegisterAction(this, "TaskSwitcherMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.TaskSwitcherReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "ShowPodMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.ShowPodReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "StartApplicationMessage", (string id) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.StartApplicationReceived?.Invoke(this, new ParamEventArgs<string>(id));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "StartVideoConferenceMessage", (string confType, string[] participants) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.StartVideoConferenceReceived?.Invoke(this, new ParamEventArgs<Tuple<string, string[]>>(Tuple.Create(confType, participants)));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "GetVideoConferenceSystemsMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.GetVideoConferenceSystemsReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SearchParticipantsMessage", (string confType, string searchTerm) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SearchParticipantsReceived?.Invoke(this, new ParamEventArgs<Tuple<string, string>>(Tuple.Create(confType, searchTerm)));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "AddParticipantsMessage", (string[] participantsEmail) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.AddParticipantsReceived?.Invoke(this, new ParamEventArgs<string[]>(participantsEmail));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SetAppointmentsMessage", (object obj) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifyAppointments(obj);
                }
            });

            Messenger.Default.RegisterAction(this, "SetApplicationsMessage", (object obj) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifyApplications(obj);
                }
            });

            Messenger.Default.RegisterAction(this, "SetMonitorsScreenshotsMessage", (object obj) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifyMonitorsScreenshots(obj);
                }
            });

            Messenger.Default.RegisterAction(this, "ToggleMicrophoneMessage", (bool status) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }
                    this.ToggleMicrophoneReceived?.Invoke(this, new ParamEventArgs<bool>(status));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SetToggleMicrophoneMessage", (bool status) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifyToggleMicrophone(status);
                }
            });

            Messenger.Default.RegisterAction(this, "SetVolumeMessage", (float value) =>
            {
                context?.Post(d =>
                {
                    this.SetVolumeReceived?.Invoke(this, new ParamEventArgs<float>(value));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SettedVolumeMessage", (bool status) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifySettedVolume(status);
                }
            });


            Messenger.Default.RegisterAction(this, "GetVolumeMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.GetVolumeReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "GettedVolumeMessage", (float volume) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifyGetVolume(volume);
                }
            });


            Messenger.Default.RegisterAction(this, "GetStatusMicrophoneMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }
                    
                    this.GetMicrophoneStatusReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            // The microphone status reply reuses PodHub.NotifyToggleMicrophone, the same call as
            // SetToggleMicrophoneMessage, so clients receive both through one notification.
            Messenger.Default.RegisterAction(this, "GettedStatusMicrophoneMessage", (bool status) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifyToggleMicrophone(status);
                }
            });

            // The user token and the refresh token are delivered in that order, as Item1 and
            // Item2.
            Messenger.Default.RegisterAction(this, "PodSetGoogleCalendarTokens", (string userToken, string refreshToken) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SetGoogleCalendarTokensReceived?.Invoke(this, new ParamEventArgs<Tuple<string, string>>(Tuple.Create(userToken, refreshToken)));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "ShowHdmiPresentationMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.ShowHdmiPresentationReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "ToggleVcCameraMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.ToggleVcCameraReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "ToggleVcShareMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }
                    this.ToggleVcShareReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            // The activate flag and monitorIndex are passed through as given; the index range is
            // not checked here.
            Messenger.Default.RegisterAction(this, "SetVcShareMessage", (bool activate, int monitorIndex) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SetVcShareReceived?.Invoke(this, new ParamEventArgs<Tuple<bool, int>>(Tuple.Create(activate, monitorIndex)));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "GetTaskSwitcherMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.GetTaskSwitcherReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "GetShareScreens", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.GetShareScreensReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "TaskSwitcherCloseMessage", (string handle) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.TaskSwitcherCloseReceived?.Invoke(this, new ParamEventArgs<string>(handle));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "TaskSwitcherSelectMessage", (string handle) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.TaskSwitcherSelectReceived?.Invoke(this, new ParamEventArgs<string>(handle));
                }, null);
            });

            Messenger.Default.RegisterAction(this, "SetTaskSwitcherMessage", (object obj) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifyTaskSwitcher(obj);
                }
            });

            Messenger.Default.RegisterAction(this, "SetVideoConferenceSystemsMessage", (object obj) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifySetVideoConferenceSystems(obj);
                }
            });

            Messenger.Default.RegisterAction(this, "SetSearchParticipantsMessage", (object obj) =>
            {
                if (!this.isDisposed)
                {
                    PodHub.NotifySetSearchParticipants(obj);
                }
            });

            Messenger.Default.RegisterAction(this, "GetApplicationsMessage", () =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.GetApplicationsReceived?.Invoke(this, EventArgs.Empty);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "OpenUriMessage", (string uri) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.OpenUriReceived?.Invoke(this, new ParamEventArgs<string>(uri));
                }, null);
            });

            // The credentials payload is typed as object and forwarded unchanged inside
            // ParamEventArgs; interpreting it is left to the subscriber.
            Messenger.Default.RegisterAction(this, "SetMSExchangeCredentialsMessage", (object data) =>
            {
                context?.Post(d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    this.SetMSExchangeCredentialsReceived?.Invoke(this, new ParamEventArgs<object>(data));
                }, null);
            });

            #region PodHub

            // The presentation handlers post async lambdas, which the context runs as void
            // callbacks with no caller to observe failures. The OneDrive and Google Drive variants
            // catch and log for that reason. The session token is checked only before the work
            // starts, and the work itself runs with a default token.
            Messenger.Default.RegisterAction(this, "PodHubStartPresentation", (PresentationDocument document) =>
            {
                context?.Post(async obj =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    await this.StartPresentationAsync(document);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodHubStartOneDrivePresentation", (DocumentInfo document) =>
            {
                context?.Post(async obj =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        await this.StartOneDrivePresentationAsync(document);
                    }
                    catch (Exception ex)
                    {
                        (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
                    }
                }, null);
            });

            // Errors from Graph, the token service or the dynamic JSON access end up in this catch
            // and are logged, so a failed collaboration start leaves no exception on the context.
            Messenger.Default.RegisterAction(this, "PodHubStartOneDriveCollaboration", (DocumentInfo document) =>
            {
                context?.Post(async obj =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        await this.StartOneDriveCollaborationAsync(document);
                    }
                    catch (Exception ex)
                    {
                        (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
                    }
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodHubStartGoogleDrivePresentation", (GoogleDriveItem item) =>
            {
                context?.Post(async obj =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        await this.StartGoogleDrivePresentationAsync(item);
                    }
                    catch (Exception ex)
                    {
                        (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
                    }
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodHubStartGoogleDriveCollaboration", (GoogleDriveItem item) =>
            {
                context?.Post(async obj =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        await this.StartGoogleDriveCollaborationAsync(item);
                    }
                    catch (Exception ex)
                    {
                        (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
                    }
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodHubStopPresentation", () =>
            {
                context?.Post(async d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    await this.StopPresentationAsync();
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodHubGetPresentation", () =>
            {
                context?.Post(async d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    // When no presentation answers the query, the result keeps its default
                    // Disposed state and a null document, and that is what clients are told.
                    var result = await this.GetPresentationAsync();
                    PodHub.NotifyDocumentPresentationChange(result.State, result.Document);
                }, null);
            });

            Messenger.Default.RegisterAction(this, "PodHubSetPresentationFocus", () =>
            {
                context?.Post(async d =>
                {
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    await this.SetPresentationFocusAsync();
                }, null);
            });

            #endregion PodHub


            // Runs synchronously on the thread that cancels, e.g. inside InternalStop while _lock
            // is held. It calls UnregisterAction(this) to drop the session handlers and, unless
            // the instance is disposed, registers the discovery toggle again so that a later
            // ToggleDiscoveryMessage can restart the server.
            cancel.Register(() =>
            {
                //remove handlers, keeping the discovery toggle registered by the constructor
                Messenger.Default.UnregisterAction(this);
                if (!this.isDisposed)
                {
                    this.RegisterPodCommands();
                }
            });
        }

        #region Powerpoint Presentation

        /// <summary>
        /// Start the Presentation.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="cancel">The cancel token.</param>
        /// <returns>The task.</returns>
        private async Task<bool> StartPresentationAsync(PresentationDocument document, CancellationToken cancel = default)
        {
            // Any running presentation is stopped before the new one is set up.
            await StopPresentationAsync(cancel);

            // No reference to the Presentation is kept. The method only wires its four lifecycle
            // events, so each state change is posted to the context and sent to PodHub with the
            // document, and then it returns true.
            Presentation presentation = new Presentation(document);
            presentation.Started += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Started, document);
                }, null);
            };
            presentation.Activated += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Activated, document);
                }, null);
            };
            presentation.Deactivated += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Deactivated, document);
                }, null);
            };
            presentation.Disposed += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Disposed, document);
                }, null);
            };


            return true;
        }

        #endregion Powerpoint Presentation

        #region One drive

        /// <summary>
        /// Start the Presentation in the component.
        /// </summary>
        /// <param name="docInfo">The document.</param>
        /// <param name="cancel">The cancel token.</param>
        /// <returns>The task.</returns>
        private async Task<bool> StartOneDrivePresentationAsync(DocumentInfo docInfo, CancellationToken cancel = default)
        {
            // The OneDrive path needs three pieces: an access token from O365Service, item
            // metadata from Microsoft Graph, and a link from the Graph preview action.
            await StopPresentationAsync(cancel);

            var authToken = await O365Service.Default.GetTokenAsync(true, cancel);

            PresentationDocument document = null;
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10d);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);

                // The response status is not inspected and the JSON is read as dynamic. An error
                // body without a file object therefore makes the mimeType access throw, and the
                // calling handler logs that exception.
                dynamic result = JsonConvert.DeserializeObject(await (await client.GetAsync($"https://graph.microsoft.com/v1.0/me/drives/{docInfo.DriveId}/items/{docInfo.Id}", cancel)).Content.ReadAsStringAsync());
                document = new PresentationDocument()
                {
                    Id = result.id,
                    FileName = result.name,
                    MimeType = result.file.mimeType,
                };
            }

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10d);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);

                // The preview action is requested with a POST that has no body; the getUrl field
                // of its reply becomes the document link.
                dynamic result = JsonConvert.DeserializeObject(await (await client.PostAsync($"https://graph.microsoft.com/v1.0/me/drives/{docInfo.DriveId}/items/{docInfo.Id}/preview", null, cancel)).Content.ReadAsStringAsync());

                // The preview link serves as both Url and PreviewUrl, since this path creates no
                // separate editing link.
                document.Url = result.getUrl;
                document.PreviewUrl = document.Url;
            }

            Presentation presentation = new Presentation(document);
            presentation.Started += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Started, document);
                }, null);
            };
            presentation.Activated += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Activated, document);
                }, null);
            };
            presentation.Deactivated += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Deactivated, document);
                }, null);
            };
            presentation.Disposed += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Disposed, document);
                }, null);
            };

            return true;
        }

        /// <summary>
        /// Start the Presentation in the component.
        /// </summary>
        /// <param name="docInfo">The document.</param>
        /// <param name="cancel">The cancel token.</param>
        /// <returns>The task.</returns>
        private async Task<bool> StartOneDriveCollaborationAsync(DocumentInfo docInfo, CancellationToken cancel = default)
        {
            // Collaboration differs from presentation by creating an anonymous edit link that
            // expires ten minutes ahead and is kept alive by the timer until the presentation is
            // disposed.
            string itemId = null;
            await StopPresentationAsync(cancel);

            var authToken = await O365Service.Default.GetTokenAsync(true, cancel);

            PresentationDocument document = null;
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10d);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);

                dynamic result = JsonConvert.DeserializeObject(await (await client.GetAsync($"https://graph.microsoft.com/v1.0/me/drives/{docInfo.DriveId}/items/{docInfo.Id}", cancel)).Content.ReadAsStringAsync());
                document = new PresentationDocument()
                {
                    Id = result.id,
                    FileName = result.name,
                    MimeType = result.file.mimeType,
                };
            }

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10d);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);

                dynamic result = JsonConvert.DeserializeObject(await (await client.PostAsync($"https://graph.microsoft.com/v1.0/me/drives/{docInfo.DriveId}/items/{docInfo.Id}/preview", null, cancel)).Content.ReadAsStringAsync());

                // On this path the preview link fills only PreviewUrl; Url and EditUrl come from
                // the sharing link created next.
                document.PreviewUrl = result.getUrl;
            }

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10d);

                // The expiry is counted from Utility.TryGetDateTimeNow rather than taken directly
                // from DateTime.Now. For example, a returned time of 10:00 gives an
                // ExpirationDateTime of 10:10.
                dateTimeNow = await Services.Utility.TryGetDateTimeNow();

                var content = new StringContent(JsonConvert.SerializeObject(new CreateLinkRequest() { Scope = "anonymous", Type = "edit", ExpirationDateTime = dateTimeNow.AddMinutes(10) }), Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);

                dynamic result = JsonConvert.DeserializeObject(await (await client.PostAsync($"https://graph.microsoft.com/v1.0/me/drives/{docInfo.DriveId}/items/{docInfo.Id}/createLink", content, cancel)).Content.ReadAsStringAsync());
                document.Url = result.link.webUrl;
                document.EditUrl = document.Url;
                // The id of the created link is kept so the timer can extend it and the Disposed
                // handler can remove it.
                itemId = result.id;
            }

            // 600000 ms is ten minutes, the same as the link lifetime above, so each tick asks
            // Utility.ExtendFileExpiration to extend the link for docInfo and itemId. Elapsed
            // fires on a thread-pool thread, not on the captured context.
            timer.Interval = 600000;
            timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                Services.Utility.ExtendFileExpiration(sender, e, docInfo, itemId);
            };
            timer.Start();
            Presentation presentation = new Presentation(document);
            presentation.Started += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Started, document);
                }, null);
            };
            presentation.Activated += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Activated, document);
                }, null);
            };
            presentation.Deactivated += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Deactivated, document);
                }, null);
            };
            // On disposal the timer is stopped and the link is removed using the access token
            // fetched at start. A failure there is logged, and clients are still told that the
            // presentation was disposed.
            presentation.Disposed += (object s, EventArgs e) =>
            {
                context?.Post(d =>
                {
                    try
                    {
                        timer.Stop();
                        Services.Utility.RemoveFilePermission(authToken.AccessToken, docInfo, itemId);
                    }
                    catch (Exception ex)
                    {
                        (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
                    }
                    PodHub.NotifyDocumentPresentationChange(PresentationState.Disposed, document);
                }, null);
            };

            return true;
        }
        #endregion One drive

        #region Google drive

        /// <summary>
        /// Start the Presentation in the component.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="cancel">The cancel token.</param>
        /// <returns>The task.</returns>
        private async Task<bool> StartGoogleDrivePresentationAsync(GoogleDriveItem item, CancellationToken cancel = default)
        {
            // Sharing is done by adding an anyone/reader permission with allowFileDiscovery false,
            // so the file opens by link but is not offered in searches. The permission id is kept
            // so it can be revoked.
            string permissionId = null;
            await StopPresentationAsync(cancel);

            var serviceToken = await GoogleDriveService.Default.GetTokenAsync(true, cancel);

            // share permission to access
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10d);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", serviceToken?.AccessToken);

                var content = new StringContent(JsonConvert.SerializeObject(new { role = "reader", type = "anyone", allowFileDiscovery = false }), Encoding.UTF8, "application/json");

                dynamic permission = JsonConvert.DeserializeObject(await (await client.PostAsync($"https://www.googleapis.com/drive/v3/files/{item.Id}/permissions", content, cancel)).Content.ReadAsStringAsync());
                // A response without an id leaves permissionId null, and
                // RevokeGoogleDrivePermissionAsync then returns without sending a request.
                permissionId = permission?.id;
            }

            PresentationDocument document = null;
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10d);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", serviceToken?.AccessToken);

                    // The fields parameter limits the response to the four properties copied into
                    // the document below.
                    string fieldsUrl = $"?fields=id,name,mimeType,webViewLink";
                    dynamic result = JsonConvert.DeserializeObject(await (await client.GetAsync($"https://www.googleapis.com/drive/v3/files/{item.Id}{fieldsUrl}", cancel)).Content.ReadAsStringAsync());
                    document = new PresentationDocument()
                    {
                        Id = result.id,
                        FileName = result.name,
                        MimeType = result.mimeType,
                        Url = result.webViewLink,
                        PreviewUrl = result.webViewLink
                    };
                }
            }
            catch
            {
                // If reading the metadata fails, the permission just granted is revoked without
                // waiting, and the original exception is rethrown to the caller's handler.
                _ = RevokeGoogleDrivePermissionAsync(item.Id, permissionId);
                throw;
            }

            Presentation presentation = new Presentation(document);
            // Only Disposed is wired here, to revoke the permission; this path sends no state
            // changes to PodHub.
            presentation.Disposed += (object s, EventArgs e) =>
            {
                _ = RevokeGoogleDrivePermissionAsync(item.Id, permissionId);
            };

            return true;
        }

        /// <summary>
        /// Start the Presentation in the component.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="cancel">The cancel token.</param>
        /// <returns>The task.</returns>
        private async Task<bool> StartGoogleDriveCollaborationAsync(GoogleDriveItem item, CancellationToken cancel = default)
        {
            // Same flow as the presentation variant, but the permission role is writer and
            // webViewLink is stored as EditUrl instead of PreviewUrl.
            string permissionId = null;
            await StopPresentationAsync(cancel);

            var serviceToken = await GoogleDriveService.Default.GetTokenAsync(true, cancel);

            // share permission to access
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10d);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", serviceToken?.AccessToken);

                var content = new StringContent(JsonConvert.SerializeObject(new { role = "writer", type = "anyone", allowFileDiscovery = false }), Encoding.UTF8, "application/json");

                dynamic permission = JsonConvert.DeserializeObject(await (await client.PostAsync($"https://www.googleapis.com/drive/v3/files/{item.Id}/permissions", content, cancel)).Content.ReadAsStringAsync());
                permissionId = permission?.id;
            }

            PresentationDocument document = null;
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10d);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", serviceToken?.AccessToken);

                    string fieldsUrl = $"?fields=id,name,mimeType,webViewLink";
                    dynamic result = JsonConvert.DeserializeObject(await (await client.GetAsync($"https://www.googleapis.com/drive/v3/files/{item.Id}{fieldsUrl}", cancel)).Content.ReadAsStringAsync());
                    document = new PresentationDocument()
                    {
                        Id = result.id,
                        FileName = result.name,
                        MimeType = result.mimeType,
                        Url = result.webViewLink,
                        EditUrl = result.webViewLink
                    };
                }
            }
            catch
            {
                _ = RevokeGoogleDrivePermissionAsync(item.Id, permissionId);
                throw;
            }

            Presentation presentation = new Presentation(document);
            presentation.Disposed += (object s, EventArgs e) =>
            {
                _ = RevokeGoogleDrivePermissionAsync(item.Id, permissionId);
            };

            return true;
        }

        /// <summary>
        /// Removes the sharing permission created for a presentation.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        /// <param name="permissionId">The permission id.</param>
        /// <returns>The task.</returns>
        private static async Task RevokeGoogleDrivePermissionAsync(string fileId, string permissionId)
        {
            // There is nothing to revoke when either id is empty, e.g. after a permission response
            // that had no id.
            if (String.IsNullOrEmpty(fileId) || String.IsNullOrEmpty(permissionId))
            {
                return;
            }

            try
            {
                // A fresh token and CancellationToken.None are used so revocation is not cut short
                // by a cancelled session. Errors are logged here, so the fire-and-forget callers
                // never get a faulted task.
                var serviceToken = await GoogleDriveService.Default.GetTokenAsync(true, CancellationToken.None);

                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10d);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", serviceToken?.AccessToken);

                    await client.DeleteAsync($"https://www.googleapis.com/drive/v3/files/{fileId}/permissions/{permissionId}");
                }
            }
            catch (Exception ex)
            {
                (ServiceLocator.Default.Resolve<ILogger>())?.Error(ex);
            }
        }
        #endregion Google drive

        /// <summary>
        /// Sets the presentation focus.
        /// </summary>
        /// <param name="cancel">The cancellation token.</param>
        /// <returns><c>True</c> if the presentation is set; otherwise false.</returns>
        private async Task<bool> SetPresentationFocusAsync(CancellationToken cancel = default)
        {
            // Activation is requested only when a presentation answers the query; the result tells
            // the caller whether that message was sent.
            var query = await GetPresentationAsync(cancel);

            if (query.Document != null)
            {
                await Messenger.Default.NotifyAsync("PresentationActivatePresentation");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops the Presentation service, if any.
        /// </summary>
        /// <param name="cancel">The cancellation token.</param>
        /// <returns><c>True</c> if the presentation is stopped; otherwise false.</returns>
        private async Task<bool> StopPresentationAsync(CancellationToken cancel = default)
        {
            // Start paths call this before opening a new presentation. With nothing active it
            // sends no stop message and returns false.
            var query = await GetPresentationAsync(cancel);

            if (query.Document != null)
            {
                await Messenger.Default.NotifyAsync("PresentationStopPresentation");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the active presentation state and document.
        /// </summary>
        /// <param name="cancel">The cancellation token.</param>
        /// <returns>The result.</returns>
        private async Task<PresentationQuery> GetPresentationAsync(CancellationToken cancel = default)
        {
            // The query object is filled in by whichever Messenger handler answers
            // "PresentationGetPresentation". Its State starts as Disposed, so an unanswered query
            // reads as no presentation.
            var args = new PresentationQuery()
            {
                State = PresentationState.Disposed,
            };
            await Messenger.Default.NotifyAsync("PresentationGetPresentation", args);
            // The token is checked only after the query has been sent. A cancelled caller still
            // issues the query and then gets an OperationCanceledException instead of the result.
            cancel.ThrowIfCancellationRequested();

            return args;
        }

        #endregion
    }
}
