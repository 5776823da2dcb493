using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using WhiteboardBase;

namespace GarlaNix
{
    /// <summary>
    /// Implements <see cref="IPodServer"/> through the external (proximity) server: the room joins
    /// its hub, requests of the devices connected there arrive as <see cref="HubRequest"/> and raise
    /// the event named after their key, and status goes out as <see cref="HubRequest"/> too.
    /// </summary>
    public class PodExternalServer : IPodServer
    {
        /// <summary>
        /// Both names are shared with PodExternalClient and must match the hub's names on the
        /// server.
        /// </summary>
        public const string HubName = "PodExternalHub";
        public const string SendRequestMethod = "SendRequest";

        private static readonly Lazy<PodExternalServer> defaultInstance = new Lazy<PodExternalServer>(() => new PodExternalServer());

        private HubConnection connection;
        private IHubProxy proxy;
        /// <summary>
        /// Set only by Dispose; once set, TryStartAsync returns false and SendGenericRequest drops
        /// every message.
        /// </summary>
        private bool isDisposed;

        public static PodExternalServer Default => defaultInstance.Value;

        public bool IsStarted { get; private set; }

        /// <summary>
        /// IsStarted stays true while the connection drops and reconnects; this one follows the
        /// live connection state.
        /// </summary>
        public bool IsConnected => connection?.State == ConnectionState.Connected;

        public List<PodUser> Users { get; } = new List<PodUser>();

        public string ConnectionUrl { get; private set; }

        public string UniquePassCode { get; private set; }

        /// <summary>
        /// OnHubRequest finds the "{RequestKey}Received" events by reflection, so renaming one
        /// changes the key it answers to. Each must be an EventHandler or a ParamEventHandler with
        /// a single type argument.
        /// </summary>
        public event EventHandler<bool> IsConnectedChanged;
        public event EventHandler<bool> IsStartedChanged;
        public event EventHandler<string> ConnectionUrlChanged;
        public event EventHandler<string> UniquePassCodeChanged;
        public event ParamEventHandler<string[]> AddParticipantsReceived;
        public event EventHandler<PodUser> UserConnected;
        public event EventHandler<PodUser> UserDisconnected;
        public event EventHandler<PodUser> UserAdded;
        public event EventHandler<PodUser> UserRemoved;
        public event ParamEventHandler<ServerConnection> ServerConnectionReceived;
        public event ParamEventHandler<PlannedMeeting> PlannedMeetingReceived;
        public event ParamEventHandler<string> DisconnectionReceived;
        public event ParamEventHandler<string> BtDeviceReceived;
        public event EventHandler CloseWebConferenceReceived;
        public event ParamEventHandler<Tuple<string, short>> CloudTokenReceived;
        public event ParamEventHandler<PodPopupType> OpenPopupReceived;
        public event EventHandler ClosePopupReceived;
        public event EventHandler StartWorkspaceReceived;
        public event ParamEventHandler<bool> EndSessionReceived;
        public event EventHandler GetApplicationsReceived;
        public event EventHandler GetMicrophoneStatusReceived;
        public event EventHandler GetVolumeStatusReceived;
        public event EventHandler GetSessionStateReceived;
        public event EventHandler GetTaskSwitcherReceived;
        public event EventHandler GetShareScreensReceived;
        public event EventHandler GetVideoConferenceSystemsReceived;
        public event EventHandler GetVolumeReceived;
        public event ParamEventHandler<string> GoogleCalendarIdReceived;
        public event ParamEventHandler<string> OpenWebConferenceReceived;
        public event EventHandler GetConfigurationReceived;
        public event ParamEventHandler<OAuthTokenResponse> RmsTokenReceived;
        public event ParamEventHandler<Tuple<string, string>> SearchParticipantsReceived;
        public event ParamEventHandler<Tuple<string, bool, bool, bool, bool>> SendKeyReceived;
        public event ParamEventHandler<Tuple<double, double, bool, bool>> SendAbsoluteMouseReceived;
        public event ParamEventHandler<Tuple<double, double, bool, bool>> SendMouseReceived;
        public event ParamEventHandler<Tuple<int, int>> SendMouseScrollReceived;
        public event ParamEventHandler<int> SendMouseZoomReceived;
        public event ParamEventHandler<Tuple<string, string>> SetGoogleCalendarTokensReceived;
        public event ParamEventHandler<float> SetVolumeReceived;
        public event EventHandler ShowHdmiPresentationReceived;
        public event EventHandler ShowPodReceived;
        public event ParamEventHandler<string> StartApplicationReceived;
        public event ParamEventHandler<string> StartSessionReceived;
        public event ParamEventHandler<string> RemoveAppointmentReceived;
        public event ParamEventHandler<Tuple<string, string[]>> StartVideoConferenceReceived;
        public event EventHandler SwitchVideoWebConferenceReceived;
        public event ParamEventHandler<string> TaskSwitcherCloseReceived;
        public event EventHandler TaskSwitcherReceived;
        public event ParamEventHandler<string> TaskSwitcherSelectReceived;
        public event ParamEventHandler<bool> ToggleMicrophoneReceived;
        public event ParamEventHandler<bool> ToggleVolumeReceived;
        public event EventHandler ToggleTileViewReceived;
        public event EventHandler ToggleVcCameraReceived;
        public event EventHandler ToggleVcShareReceived;
        public event ParamEventHandler<Tuple<bool, int>> SetVcShareReceived;
        public event ParamEventHandler<string> OpenUriReceived;
        public event ParamEventHandler<object> SetMSExchangeCredentialsReceived;
        public event EventHandler WebConferenceToggleAudioReceived;
        public event EventHandler WebConferenceToggleVideoReceived;

        public async Task<bool> TryStartAsync(CancellationToken cancel = default)
        {
            if (isDisposed)
            {
                return false;
            }

            if (IsStarted)
            {
                return true;
            }

            try
            {
                var configuration = AppBase.Current.OwnerCustomizations.ProximityServerConfiguration;
                connection = new HubConnection(configuration.ServerUrl);
                connection.Headers.Add("Secret", configuration.Secret);
                connection.Headers.Add("UserUniqueId", UHWIDEngine.UID);
                // Raised on every state transition, so false can be reported several times in a
                // row, for example while reconnecting.
                connection.StateChanged += change => IsConnectedChanged?.Invoke(this, change.NewState == ConnectionState.Connected);
                proxy = connection.CreateHubProxy(HubName);
                proxy.On<HubRequest, PodUser>("OnHubRequest", OnHubRequest);
                await connection.Start().ConfigureAwait(false);
                // Cancellation is checked only after Start completes; the catch below then
                // disposes the new connection and the method returns false.
                cancel.ThrowIfCancellationRequested();

                // IsStarted and ConnectionUrl change only after a successful connect.
                IsStarted = true;
                IsStartedChanged?.Invoke(this, true);
                ConnectionUrl = configuration.ServerUrl;
                ConnectionUrlChanged?.Invoke(this, ConnectionUrl);
                return true;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                connection?.Dispose();
                connection = null;
                return false;
            }
        }

        public Task<bool> TryStopAsync()
        {
            // Always returns true; IsStartedChanged is raised only when the server was actually
            // started.
            connection?.Dispose();
            connection = null;
            proxy = null;
            if (IsStarted)
            {
                IsStarted = false;
                IsStartedChanged?.Invoke(this, false);
            }

            return Task.FromResult(true);
        }

        public void Dispose()
        {
            isDisposed = true;
            // The returned task is already completed, so it is not awaited.
            TryStopAsync();
        }

        public void DisconnectAllUsers() => SendGenericRequest(new HubRequest("DisconnectUser") { AttendResponse = false });

        public void DisconnectAllControllers() => SendGenericRequest(new HubRequest("DisconnectController") { AttendResponse = false });

        public void NotifyAudioAvailable(bool isAvailable) => Notify(nameof(IPodClient.SetAudioAvailable), isAvailable);

        public void NotifyAudioMuted(bool muted) => Notify(nameof(IPodClient.SetAudioMuted), muted);

        public void NotifyCurrentVideoDevice(WebConferenceDevice device) => Notify(nameof(IPodClient.SetCurrentVideoDevice), device);

        public void NotifyInTileView(bool isActive) => Notify(nameof(IPodClient.SetInTileView), isActive);

        public void NotifyTileViewAvailable(bool isAvailable) => Notify(nameof(IPodClient.SetTileViewAvailable), isAvailable);

        public void NotifyVideoAvailable(bool isAvailable) => Notify(nameof(IPodClient.SetVideoAvailable), isAvailable);

        public void NotifyVideoDevices(List<WebConferenceDevice> devices) => Notify(nameof(IPodClient.SetVideoDevices), devices);

        public void NotifyVideoMuted(bool muted) => Notify(nameof(IPodClient.SetVideoMuted), muted);

        public void NotifyWebConferenceClosed() => Notify(nameof(IPodClient.WebConferenceClosed), null);

        public void SendAllCloudsTokens() => Notify(nameof(IPodClient.SendAllCloudsTokens), null);

        /// <summary>
        /// Sends the configuration to the external server; a "RoomPin" entry becomes the unique pass code.
        /// </summary>
        public Task<bool> ConfigureAsync(Dictionary<string, object> configuration)
        {
            // A missing key yields a default pair whose Value is null, and a non-string value also
            // casts to null; either way the pass code is kept. Key matching ignores case.
            var roomPin = configuration.FirstOrDefault(c => string.Equals(c.Key, "RoomPin", StringComparison.OrdinalIgnoreCase)).Value as string;
            // The change event is raised only when the pin differs from the current one.
            if (roomPin != null && roomPin != UniquePassCode)
            {
                UniquePassCode = roomPin;
                UniquePassCodeChanged?.Invoke(this, roomPin);
            }

            // Always returns true, even when the request is dropped because the hub is not
            // connected.
            SendGenericRequest(new HubRequest("SetConfiguration", configuration) { AttendResponse = false });
            return Task.FromResult(true);
        }

        public void SendGenericRequest(HubRequest message)
        {
            // Messages sent while disconnected are dropped, not queued.
            if (isDisposed || !IsConnected)
            {
                return;
            }

            // Invoke is not awaited, so callers return before the server receives the message.
            proxy.Invoke(SendRequestMethod, message).Forget(false);
        }

        private void Notify(string key, object data)
        {
            SendGenericRequest(new HubRequest(key, data) { AttendResponse = false });
        }

        /// <summary>
        /// Raises the event named "{RequestKey}Received" with the request data as its parameter;
        /// "UserConnected" and "UserDisconnected" keep the user list.
        /// </summary>
        private void OnHubRequest(HubRequest request, PodUser user)
        {
            try
            {
                if (request.RequestKey == nameof(UserConnected))
                {
                    // No duplicate check is made, so a repeated connect lists the user twice. The
                    // removal below drops every entry with that ConnectionId.
                    Users.Add(user);
                    UserAdded?.Invoke(this, user);
                    UserConnected?.Invoke(this, user);
                    return;
                }

                if (request.RequestKey == nameof(UserDisconnected))
                {
                    Users.RemoveAll(u => u.ConnectionId == user.ConnectionId);
                    UserRemoved?.Invoke(this, user);
                    UserDisconnected?.Invoke(this, user);
                    return;
                }

                // A field-like event is backed by a private instance field with the same name. The
                // field is null when nothing is subscribed, so an unknown key and an event without
                // subscribers are both ignored.
                var field = typeof(PodExternalServer).GetField(request.RequestKey + "Received", BindingFlags.Instance | BindingFlags.NonPublic);
                if (!(field?.GetValue(this) is Delegate handler))
                {
                    return;
                }

                // EventHandler events carry no payload, so any request data is ignored.
                if (handler is EventHandler plain)
                {
                    plain(this, EventArgs.Empty);
                    return;
                }

                // The single type argument is the payload type; SetVolumeReceived, for example,
                // gives float.
                var parameterType = field.FieldType.GetGenericArguments()[0];
                // The round trip through JToken turns JSON-shaped data, such as a JObject or a
                // long, into the declared type.
                var parameter = request.RequestData == null ? null : Newtonsoft.Json.Linq.JToken.FromObject(request.RequestData).ToObject(parameterType);
                var args = Activator.CreateInstance(typeof(ParamEventArgs<>).MakeGenericType(parameterType), parameter);
                // DynamicInvoke wraps exceptions thrown by a subscriber in
                // TargetInvocationException. The catch below logs it, so a failing handler never
                // escapes into the hub callback.
                handler.DynamicInvoke(this, args);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }
    }
}
