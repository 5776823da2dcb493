/*
 * Hosts a SignalR hub that remote clients call to drive the application, keeping a static registry
 * of connected users that admits at most one console connection and one other connection, subject
 * to the ServerMode flags. Connect and reconnect build a PodUser from request headers, register it
 * through AddUser and start a shared 30-second timer. The timer copies transport liveness into the
 * registry, closes dead connections and stops itself once no connections are tracked. Most client
 * calls become named Messenger notifications. The static Notify methods send state back to every
 * client through the hub context. userLocker guards the registry and timerLocker guards the timer.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Transports;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using WhiteboardBase;

namespace GarlaNix
{
    /// <summary>
    /// SignalR creates a new hub instance for each call, so anything that must survive between
    /// calls lives in the static members below, not in instance fields.
    /// </summary>
    [PodAuthorize]
    public class PodHub : Hub<IPodClient>, IPodHub
    {
        #region alive methods

        /// <summary>
        /// Resolved once in the static constructor. The timer reads it with a null-conditional
        /// call, so a failed resolve gives a null list, which stops the timer instead of throwing.
        /// </summary>
        private static readonly ITransportHeartbeat transportHeartbeat;
        /// <summary>
        /// One timer shared by all hub instances. A null value means it is not running. It is
        /// created and disposed only under timerLocker.
        /// </summary>
        private static System.Threading.Timer aliveTimer;
        /// <summary>
        /// Used as both the due time and the period, so the first check runs 30 seconds after start
        /// and then every 30 seconds.
        /// </summary>
        private const int AliveCheckSeconds = 30;
        /// <summary>
        /// Idempotent: while a timer exists, a second call does nothing, so calling it on every
        /// connect and reconnect does not stack timers.
        /// </summary>
        private static void EnsureStartAliveTimer()
        {
            lock (timerLocker)
            {
                if (aliveTimer == null)
                {
                    // The async lambda becomes a fire-and-forget callback. The timer does not wait
                    // for the awaited disconnects, so a slow tick can overlap the next one.
                    aliveTimer = new System.Threading.Timer(async _ =>
                    {
                        try
                        {
                            // A null or empty result means nothing is tracked, and the else branch
                            // below then stops polling.
                            IList<ITrackingConnection> connections = transportHeartbeat?.GetConnections();
                            if (connections != null && connections.Any())
                            {
                                foreach (var connection in connections)
                                {
                                    // Entries are matched by ConnectionId. A registry entry whose
                                    // connection is missing from this list keeps the IsAlive value
                                    // it had before.
                                    var user = CurrentUsers.FirstOrDefault(c => c.ConnectionId == connection.ConnectionId);
                                    if (user != null)
                                    {
                                        user.IsAlive = connection.IsAlive;
                                    }
                                    // The liveness flag is copied to the user entry first, then a
                                    // dead connection is closed from the server side.
                                    if (!connection.IsAlive)
                                        await connection.Disconnect();
                                }
                            }
                            else
                                EnsureStopAliveTimer();
                        }
                        catch { }
                    }, null, TimeSpan.FromSeconds(AliveCheckSeconds), TimeSpan.FromSeconds(AliveCheckSeconds));
                }
            }
        }
        /// <summary>
        /// Disposal and reset happen under the same lock as creation, so EnsureStartAliveTimer
        /// never sees a disposed timer still stored in the field.
        /// </summary>
        private static void EnsureStopAliveTimer()
        {
            lock (timerLocker)
            {
                aliveTimer?.Dispose();
                aliveTimer = null;
            }
        }
        /// <summary>
        /// Read by RemoveUser. When true, a disconnecting connection's entry is removed whatever
        /// stopCalled or IsAlive say. When false, an entry is removed only if stopCalled is true
        /// and IsAlive is true.
        /// </summary>
        public static bool RemoveUsersOnDisconnection { get; set; } = true;
        /// <summary>
        /// Flags checked by AddUser before any registry change. The Console flag admits console
        /// subscriptions and the User flag admits every other subscription. The default is All.
        /// </summary>
        public static PodServerMode ServerMode { get; set; } = PodServerMode.All;
        #endregion

        /// <summary>
        /// Runs once, before the first use of PodHub, so the dependency resolver must already
        /// provide the heartbeat by then.
        /// </summary>
        static PodHub()
        {
            transportHeartbeat = GlobalHost.DependencyResolver.Resolve<ITransportHeartbeat>();
        }

        #region shared and static

        /// <summary>
        /// Public and mutable. Admission is decided by UniqueId and lookups go by ConnectionId. The
        /// writers in this class take userLocker's write lock before changing it.
        /// </summary>
        public static List<PodUser> CurrentUsers = new List<PodUser>();
        /// <summary>
        /// Every registry read and write in this class goes through this lock. RemoveUser and
        /// DisconnectAllUsers take the upgradeable read lock and then the write lock, an upgrade
        /// that ReaderWriterLockSlim permits without recursion support.
        /// </summary>
        private static readonly System.Threading.ReaderWriterLockSlim userLocker = new System.Threading.ReaderWriterLockSlim();

        #endregion

        #region private

        /// <summary>
        /// Serialises creating and disposing the alive timer, and is kept separate from userLocker
        /// so timer management never waits on registry access.
        /// </summary>
        private static readonly object timerLocker = new object();
        #endregion

        #region overrides

        /// <summary>
        /// The user's identity and subscription come from the UserUniqueId, UserNickName,
        /// Subscription and Email request headers. If AddUser throws, the timer is not started and
        /// base.OnConnected is not reached.
        /// </summary>
        public override async Task OnConnected()
        {
            PodUser newUser = new PodUser(Context.ConnectionId,
                Context.Headers["UserUniqueId"], Context.Headers["UserNickName"],
                Context.Headers["Subscription"], Context.Headers["Email"]);

            // Registration comes before the timer starts, so the first tick can already find this
            // user by ConnectionId.
            AddUser(newUser);
            EnsureStartAliveTimer();

            await base.OnConnected().ConfigureAwait(false);
        }

        /// <summary>
        /// Registers the user exactly as OnConnected does. If the UniqueId is still in the
        /// registry, AddUser adds nothing and only raises PodHubConnected.
        /// </summary>
        public override async Task OnReconnected()
        {
            try
            {
                PodUser newUser = new PodUser(Context.ConnectionId,
                    Context.Headers["UserUniqueId"], Context.Headers["UserNickName"],
                    Context.Headers["Subscription"], Context.Headers["Email"]);

                AddUser(newUser);
                EnsureStartAliveTimer();
                await base.OnReconnected().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Rethrows unchanged, so a rejection from AddUser reaches the caller just as it
                // does from OnConnected.
                throw;
            }
        }

        /// <summary>
        /// In SignalR, stopCalled is true when the client stopped the connection itself and false
        /// when the server timed it out. RemoveUser uses this flag.
        /// </summary>
        public override async Task OnDisconnected(bool stopCalled)
        {
            RemoveUser(Context.ConnectionId, stopCalled);

            await base.OnDisconnected(stopCalled).ConfigureAwait(false);
        }

        /// <summary>
        /// Enforces ServerMode and the limit of one console plus one other user, then raises
        /// PodHubJoin for a new entry and PodHubConnected for every admitted call. A rejection
        /// surfaces as a plain Exception.
        /// </summary>
        void AddUser(PodUser user)
        {
            bool joined = false;
            // The mode gate runs before the lock and rejects connections even when a matching
            // entry already exists.
            if (user.Subscription == SubscriptionType.Console &&
               !ServerMode.HasFlag(PodServerMode.Console))
            {
                throw new Exception("Console not allowed");
            }
            if (user.Subscription != SubscriptionType.Console &&
               !ServerMode.HasFlag(PodServerMode.User))
            {
                throw new Exception("User not allowed");
            }

            using (userLocker.ObtainWriteLock())
            {
                // A UniqueId that is already registered is a silent no-op. The existing entry,
                // including its ConnectionId, is kept unchanged and joined stays false.
                if (!CurrentUsers.Any(c => c.UniqueId == user.UniqueId))
                {
                    // For example, with a console and user A registered, a new console is rejected
                    // here. A third connection with a non-console subscription and a new UniqueId
                    // is rejected by the next check.
                    if (user.Subscription == SubscriptionType.Console &&
                        CurrentUsers.Any(c => c.Subscription == SubscriptionType.Console))
                    {
                        throw new Exception("Another console is already connected");
                    }
                    if (user.Subscription != SubscriptionType.Console &&
                        CurrentUsers.Any(c => c.Subscription != SubscriptionType.Console))
                    {
                        throw new Exception("Another user is already connected");
                    }

                    // New entries start as alive. From then on the timer overwrites this flag with
                    // the transport's view.
                    user.IsAlive = true;

                    CurrentUsers.Add(user);

                    joined = true;
                }
            }

            // Notifications are raised after the lock is released, so handlers that take
            // userLocker do not run while the write lock is held.
            if (joined)
            {
                Messenger.Default.Notify("PodHubJoin", user);
            }

            // Raised for each call that passes the checks, including one whose UniqueId was
            // already registered. PodHubJoin above is raised only for a new entry.
            Messenger.Default.Notify("PodHubConnected", user);
        }

        /// <summary>
        /// Looks up the entry by ConnectionId and removes it when the rule below allows. It raises
        /// PodHubExit only for a removed entry and PodHubDisconnected for any entry found.
        /// </summary>
        void RemoveUser(string connectionId, bool stopCalled)
        {
            PodUser exitUser = null;
            PodUser currentUser = null;
            using (userLocker.ObtainUpgradeableReadLock())
            {
                currentUser = CurrentUsers.FirstOrDefault(c => c.ConnectionId == connectionId);
                // Because && binds tighter than ||, this reads (found && alive && stopCalled) ||
                // RemoveUsersOnDisconnection. With the property false and a server timeout
                // (stopCalled false), the entry stays.
                if (currentUser != null && currentUser.IsAlive && stopCalled || RemoveUsersOnDisconnection)
                {
                    using (userLocker.ObtainWriteLock())
                    {
                        // When no entry matched, currentUser is null. Remove then finds nothing
                        // and exitUser stays null, so no exit notification follows.
                        exitUser = currentUser;
                        CurrentUsers.Remove(currentUser);
                    }
                }
            }

            // Raised only for an entry that was actually removed.
            if (exitUser != null)
                Messenger.Default.Notify("PodHubExit", exitUser);

            // Raised whenever an entry was found, whether it was removed or kept.
            if (currentUser != null)
                Messenger.Default.Notify("PodHubDisconnected", currentUser);
        }

        /// <summary>
        /// Returns null for a connection that is not in the registry.
        /// </summary>
        PodUser GetCurrentUser(string connectionId)
        {
            PodUser currentUser;
            using (userLocker.ObtainReadLock())
            {
                currentUser = CurrentUsers.FirstOrDefault(c => c.ConnectionId == connectionId);
            }
            return currentUser;
        }

        #endregion

        #region IPodHub methods

        /// <summary>
        /// Unlike the token setters below, this has no subscription check. Any connected client can
        /// post the device name.
        /// </summary>
        public bool SetBtDevice(string btDevice)
        {
            try
            {
                // true only means Notify returned without throwing. It says nothing about whether
                // a handler acted on the value.
                Messenger.Default.Notify("PodSetBtDevice", btDevice);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Connections with a console subscription get false and nothing is posted. A connection
        /// missing from the registry passes, because null != Console is true.
        /// </summary>
        public bool SetRmsToken(string token)
        {
            try
            {
                var user = GetCurrentUser(Context.ConnectionId);
                if (user?.Subscription != SubscriptionType.Console)
                {
                    Messenger.Default.Notify("PodSetRmsToken", token);
                    return true;
                }
            }
            catch
            {

            }
            // Reached when the caller is a console or the lookup or Notify threw.
            return false;
        }

        /// <summary>
        /// Same console rule as SetRmsToken, but posts the whole OAuth response object under its
        /// own message name.
        /// </summary>
        public bool SetRmsTokenInfo(OAuthTokenResponse token)
        {
            try
            {
                var user = GetCurrentUser(Context.ConnectionId);
                if (user?.Subscription != SubscriptionType.Console)
                {
                    Messenger.Default.Notify("PodSetRmsTokenInfo", token);
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Posts the token together with a CloudType value cast to short, which tells handlers
        /// which cloud the token belongs to.
        /// </summary>
        public bool SetO356Token(string token)
        {
            try
            {
                var user = GetCurrentUser(Context.ConnectionId);
                if (user?.Subscription != SubscriptionType.Console)
                {
                    Messenger.Default.Notify("PodSetO356Token", token, (short)CloudType.O365);
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Reuses the PodSetO356Token message name, and only the GoogleDrive CloudType argument
        /// separates it from the O365 call above.
        /// </summary>
        public bool SetGoogleToken(string token)
        {
            try
            {
                var user = GetCurrentUser(Context.ConnectionId);
                if (user?.Subscription != SubscriptionType.Console)
                {
                    Messenger.Default.Notify("PodSetO356Token", token, (short)CloudType.GoogleDrive);
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Same console rule, but the calendar id goes out under its own message name, with no
        /// cloud-type argument.
        /// </summary>
        public bool SetGoogleCalendarId(string calendarId)
        {
            try
            {
                var user = GetCurrentUser(Context.ConnectionId);
                if (user?.Subscription != SubscriptionType.Console)
                {
                    Messenger.Default.Notify("PodGoogleCalendarIdMessage", calendarId);
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Also uses PodSetO356Token, marked with the DropBox CloudType.
        /// </summary>
        public bool SetDropBoxToken(string token)
        {
            try
            {
                var user = GetCurrentUser(Context.ConnectionId);
                if (user?.Subscription != SubscriptionType.Console)
                {
                    Messenger.Default.Notify("PodSetO356Token", token, (short)CloudType.DropBox);
                    return true;
                }
            }
            catch
            {

            }
            return false;
        }

         
        /// <summary>
        /// This method and the web-conference commands below have no subscription check. Any
        /// connected client, including a console, can send them.
        /// </summary>
        public bool OpenWebConference(string joinUrl)
        {
            try
            {
                Messenger.Default.Notify("PodOpenWebConference", joinUrl);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool CloseWebConference()
        {
            try
            {
                Messenger.Default.Notify("PodCloseWebConference");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// No desired state is sent, so whatever handles the message decides the new mute state.
        /// </summary>
        public bool ToggleAudioWebConference()
        {
            try
            {
                Messenger.Default.Notify("PodWebConferenceAudioMuted");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ToggleVideoWebConference()
        {
            try
            {
                Messenger.Default.Notify("PodWebConferenceVideoMuted");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ToggleTileView()
        {
            try
            {
                Messenger.Default.Notify("PodToggleTileViewMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SwitchVideoWebConference()
        {
            try
            {
                Messenger.Default.Notify("PodSwitchVideoWebConference");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The planned meeting object is forwarded as received. The return value shows only that it
        /// was posted.
        /// </summary>
        public bool ConnectToPlannedMeeting(PlannedMeeting plannedConnection)
        {
            try
            {
                Messenger.Default.Notify("ConnectToPlannedMeetingMessage", plannedConnection);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as the planned-meeting call, with a ServerConnection payload and a
        /// different message name.
        /// </summary>
        public bool ConnectToMeeting(ServerConnection connection)
        {
            try
            {
                Messenger.Default.Notify("ConnectToMeetingMessage", connection);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The short id is forwarded without any lookup here.
        /// </summary>
        public bool DisconnectFromMeeting(string shortId)
        {
            try
            {
                Messenger.Default.Notify("DisconnectFromMeetingMessage", shortId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a snapshot object serialised to the caller. Any exception inside, including from
        /// the launcher inspection, turns the whole reply into an empty object.
        /// </summary>
        public object GetDeviceInfo()
        {
            try
            {
                // Only the primary screen's bounds are reported, as a width and height pair.
                var primary = Screen.PrimaryScreen.Bounds;
                // Finds processes by the configured launcher name, and only the first match is
                // inspected.
                var processes = System.Diagnostics.Process.GetProcessesByName(AppBase.Current.OwnerCustomizations.LauncherAppName);
                var launcher = processes.FirstOrDefault();
                // Stays "N/A" when no launcher process is running.
                string versionInfo = "N/A";
                if (launcher != null)
                {
                    // When the executable path exists, its assembly version is read.
                    // Assembly.LoadFile throws for a file that is not a .NET assembly, which lands
                    // in the catch below.
                    if (System.IO.File.Exists(launcher.MainModule.FileName))
                    {
                        versionInfo = Assembly.LoadFile(launcher.MainModule.FileName).GetName().Version.ToString();
                    }
                    else
                    {
                        // Used when the path is not found on disk. It takes the file's product
                        // version, which can be null.
                        versionInfo = launcher.MainModule.FileVersionInfo?.ProductVersion;
                    }
                }
                // Anonymous object, so clients see these property names as written. The
                // applications part is fixed and does not depend on the machine.
                return new
                {
                    resolution = new Point((int)primary.Width, (int)primary.Height),
                    uid = UHWIDEngine.UID,
                    proSensor = ApplicationManager.Default.BleProximityEnabled,
                    version = versionInfo,
                    applications = new
                    {
                        videoconference = new { providers = new { full = "full" } },
                        presentations = new { providers = new { full = new[] { "CiscoWebEx" } } }
                    },
                };
            }
            catch
            {
                // On failure the caller still gets an object, just with no properties.
                return new { };
            }
        }

        /// <summary>
        /// Coordinates and button flags are forwarded without any range check in this method.
        /// </summary>
        public bool SendMouse(double x, double y, bool isDown, bool isRight)
        {
            try
            {
                Messenger.Default.Notify("SendMouseMessage", x, y, isDown, isRight);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scroll amounts are integers, while SendMouse positions are doubles.
        /// </summary>
        public bool SendMouseScroll(int x, int y)
        {
            try
            {
                Messenger.Default.Notify("SendMouseScrollMessage", x, y);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SendMouseZoom(int zoom)
        {
            try
            {
                Messenger.Default.Notify("SendMouseZoomMessage", zoom);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// All five values are posted together, so the handler receives the modifier state with the
        /// key in one message.
        /// </summary>
        public bool SendKey(string input, bool isRawKey, bool ctrl, bool shift, bool alt)
        {
            try
            {
                Messenger.Default.Notify("SendKeyMessage", input, isRawKey, ctrl, shift, alt);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool StartSession(string id)
        {
            try
            {
                Messenger.Default.Notify("StartSessionMessage", id);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool RemoveAppointment(string id)
        {
            try
            {
                Messenger.Default.Notify("RemoveAppointmentMessage", id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as EndSession(true): it posts true as the single argument.
        /// </summary>
        public bool EndSession()
        {
            try
            {
                Messenger.Default.Notify("EndSessionMessage", true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the caller's flag under the same message name as the parameterless overload.
        /// </summary>
        public bool EndSession(bool removeFromCalendar)
        {
            try
            {
                Messenger.Default.Notify("EndSessionMessage", removeFromCalendar);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The session state itself is not returned. The bool shows only that the request was
        /// posted.
        /// </summary>
        public bool GetSessionState()
        {
            try
            {
                Messenger.Default.Notify("GetSessionStateMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool FireTaskSwitcher()
        {
            try
            {
                Messenger.Default.Notify("TaskSwitcherMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ShowPod()
        {
            try
            {
                Messenger.Default.Notify("ShowPodMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the message with no arguments, while the overload below always posts two values,
        /// possibly both null.
        /// </summary>
        public bool StartVideoConference()
        {
            try
            {
                Messenger.Default.Notify("StartVideoConferenceMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called with no arguments, this posts two nulls. That is a different payload from the
        /// parameterless overload, even under the same message name.
        /// </summary>
        public bool StartVideoConference(string confType = null, string[] participantsEmail = null)
        {
            try
            {
                Messenger.Default.Notify("StartVideoConferenceMessage", confType, participantsEmail);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool GetVideoConferenceSystems()
        {
            try
            {
                Messenger.Default.Notify("GetVideoConferenceSystemsMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both arguments may be null and are forwarded as they are.
        /// </summary>
        public bool SearchParticipants(string confType = null, string searchTerm = null)
        {
            try
            {
                Messenger.Default.Notify("SearchParticipantsMessage", confType, searchTerm);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the list together with an explicit null second value, so the payload has two
        /// entries.
        /// </summary>
        public bool AddParticipants(string[] participantsEmail)
        {
            try
            {
                Messenger.Default.Notify("AddParticipantsMessage", participantsEmail, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool StartApplication(string id)
        {
            try
            {
                Messenger.Default.Notify("StartApplicationMessage", id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the requested microphone state, unlike the toggle commands that send none.
        /// </summary>
        public bool ToggleMicrophone(bool status)
        {
            try
            {
                Messenger.Default.Notify("ToggleMicrophoneMessage", status);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The volume value is forwarded without clamping.
        /// </summary>
        public bool SetVolume(float value)
        {
            try
            {
                Messenger.Default.Notify("SetVolumeMessage", value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Like the other getters here, it returns only whether the request was posted.
        /// </summary>
        public bool GetVolume()
        {
            try
            {
                Messenger.Default.Notify("GetVolumeMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool GetToggleMicrophone()
        {
            try
            {
                Messenger.Default.Notify("GetStatusMicrophoneMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ShowHdmiPresentation()
        {
            try
            {
                Messenger.Default.Notify("ShowHdmiPresentationMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool ToggleVcCamera()
        {
            try
            {
                Messenger.Default.Notify("ToggleVcCameraMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ToggleVcShare()
        {
            try
            {
                Messenger.Default.Notify("ToggleVcShareMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The monitor index is not range-checked before being posted.
        /// </summary>
        public bool SetVcShare(bool activate, int monitorIndex)
        {
            try
            {
                Messenger.Default.Notify("SetVcShareMessage", activate, monitorIndex);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool GetTaskSwitcher()
        {
            try
            {
                Messenger.Default.Notify("GetTaskSwitcherMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool GetShareScreens()
        {
            try
            {
                Messenger.Default.Notify("GetShareScreens");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The window handle arrives as a string and is forwarded unparsed. TaskSwitcherSelect
        /// works the same way.
        /// </summary>
        public bool TaskSwitcherClose(string handle)
        {
            try
            {
                Messenger.Default.Notify("TaskSwitcherCloseMessage", handle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool TaskSwitcherSelect(string handle)
        {
            try
            {
                Messenger.Default.Notify("TaskSwitcherSelectMessage", handle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool GetApplications()
        {
            try
            {
                Messenger.Default.Notify("GetApplicationsMessage");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The URI string is passed on exactly as received.
        /// </summary>
        public bool OpenUri(string uri)
        {
            try
            {
                Messenger.Default.Notify("OpenUriMessage", uri);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The credentials arrive as an untyped object, so their shape is set by the client and the
        /// handler.
        /// </summary>
        public bool SetMSExchangeCredentials(object data)
        {
            try
            {
                Messenger.Default.Notify("SetMSExchangeCredentialsMessage", data);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The presentation methods below carry no subscription check and each posts one payload
        /// under its own PodHub-prefixed message.
        /// </summary>
        public bool StartPresentation(PresentationDocument document)
        {
            try
            {
                Messenger.Default.Notify("PodHubStartPresentation", document);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool StartOneDrivePresentation(DocumentInfo docInfo)
        {
            try
            {
                Messenger.Default.Notify("PodHubStartOneDrivePresentation", docInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool StartOneDriveCollaboration(DocumentInfo docInfo)
        {
            try
            {
                Messenger.Default.Notify("PodHubStartOneDriveCollaboration", docInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The Google Drive item is forwarded under its own message name. The collaboration variant
        /// that follows takes the same item type under a different name.
        /// </summary>
        public bool StartGoogleDrivePresentation(GoogleDriveItem item)
        {
            try
            {
                Messenger.Default.Notify("PodHubStartGoogleDrivePresentation", item);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool StartGoogleDriveCollaboration(GoogleDriveItem item)
        {
            try
            {
                Messenger.Default.Notify("PodHubStartGoogleDriveCollaboration", item);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts no arguments, so the handler decides which presentation to stop.
        /// </summary>
        public bool StopPresentation()
        {
            try
            {
                Messenger.Default.Notify("PodHubStopPresentation");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool GetPresentation()
        {
            try
            {
                Messenger.Default.Notify("PodHubGetPresentation");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SetPresentationFocus()
        {
            try
            {
                Messenger.Default.Notify("PodHubSetPresentationFocus");
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region static methods

        /// <summary>
        /// Removes every non-console entry at once, raises PodHubExit for each, then calls
        /// Disconnect on each one's client proxy. Console entries stay registered.
        /// </summary>
        public static void DisconnectAllUsers()
        {
            List<PodUser> exitUsers = new List<PodUser>();
            using (userLocker.ObtainUpgradeableReadLock())
            {
                using (userLocker.ObtainWriteLock())
                {
                    // The victims are collected under the write lock, so the list matches what is
                    // removed in the next statement.
                    exitUsers = CurrentUsers.Where(c => c.Subscription != SubscriptionType.Console).ToList();
                    CurrentUsers.RemoveAll(r => exitUsers.Contains(r));
                }
            }
            // Outside a hub call there is no Context, so the hub context is fetched from the
            // connection manager to reach clients.
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();

            foreach (PodUser user in exitUsers)
            {
                Messenger.Default.Notify("PodHubExit", user);
                // Entries without a ConnectionId still get PodHubExit but receive no client call.
                if (user.ConnectionId != null)
                {
                    // Invokes the client-side Disconnect method through the IPodClient proxy for
                    // that single connection.
                    connectionContext.Clients.Client(user.ConnectionId).Disconnect();
                }
            }
        }
        /// <summary>
        /// Every static sender below follows this pattern. It resolves the connection manager on
        /// each call, gets the PodHub context and invokes one IPodClient method on all connected
        /// clients.
        /// </summary>
        public static void SendAllCloudsTokens()
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SendAllCloudsTokens();
        }

        /// <summary>
        /// Broadcasts to all clients, console connections included, since Clients.All is not
        /// filtered by subscription.
        /// </summary>
        public static void NotifyAudioAvailable(bool isAvailable)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetAudioAvailable(isAvailable);
        }

        public static void NotifyVideoAvailable(bool isAvailable)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetVideoAvailable(isAvailable);
        }

        public static void NotifyAudioMuted(bool muted)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetAudioMuted(muted);
        }

        public static void NotifyVideoMuted(bool muted)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetVideoMuted(muted);
        }

        /// <summary>
        /// The device list is sent as given. An empty list still goes out as a call.
        /// </summary>
        public static void NotifyVideoDevices(List<WebConferenceDevice> devices)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetVideoDevices(devices);
        }

        public static void NotifyCurrentVideoDevice(WebConferenceDevice device)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetCurrentVideoDevice(device);
        }

        public static void NotifyTileViewAvailable(bool isAvailable)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetTileViewAvailable(isAvailable);
        }

        public static void NotifyInTileView(bool isActive)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetInTileView(isActive);
        }

        public static void NotifyWebConferenceClosed()
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.WebConferenceClosed();
        }
        /// <summary>
        /// The state string is broadcast unchanged to every connected client.
        /// </summary>
        public static void NotifySessionState(string state)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetSessionState(state);

        }
        /// <summary>
        /// Takes an untyped object, so clients receive whatever shape the caller passes.
        /// </summary>
        public static void NotifyAppointments(object obj)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetAppointments(obj);
        }

        public static void NotifyApplications(object obj)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetApplications(obj);
        }

        public static void NotifyMonitorsScreenshots(object obj)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetMonitorsScreenshots(obj);
        }

        public static void NotifyToggleMicrophone(bool status)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.NotifyToggleMicrophone(status);
        }

        /// <summary>
        /// Despite its name it carries a bool status, not a volume. NotifyGetVolume below carries
        /// the level.
        /// </summary>
        public static void NotifySettedVolume(bool status)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.NotifySettedVolume(status);
        }

        public static void NotifyGetVolume(float volume)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.NotifyGetVolume(volume);
        }

        public static void NotifyTaskSwitcher(object obj)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetTaskSwitcher(obj);
        }

        /// <summary>
        /// Sends the state and the document in one client call so they arrive together.
        /// </summary>
        public static void NotifyDocumentPresentationChange(PresentationState state, PresentationDocument document)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.DocumentPresentationChange(state, document);
        }

        public static void NotifySetVideoConferenceSystems(object obj)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetVideoConferenceSystems(obj);
        }

        /// <summary>
        /// Last of the broadcasters. The result object is passed through to all clients as given.
        /// </summary>
        public static void NotifySetSearchParticipants(object obj)
        {
            var connectionManager = GlobalHost.DependencyResolver.GetService(typeof(IConnectionManager)) as IConnectionManager;
            var connectionContext = connectionManager.GetHubContext<PodHub, IPodClient>();
            connectionContext.Clients.All.SetSearchParticipants(obj);
        }
        
        #endregion
    }
}
