/*
 * Handles commands and requests that arrive over a named pipe carrying string messages. Command
 * classes test the raw command text by prefix in CanApply and act in TryApply, which returns true
 * or false. Request classes test PipeClientRequest.RequestKey in CanApply and produce a reply
 * object from RunAsync. The handlers share no fields and reach application state only through
 * singletons: the pod server stored under the "UserServer" key, the external and internal pod
 * servers, ApplicationManager, AppBase and Messenger. Most request handlers either pass a payload
 * to both pod servers or send it on through Messenger under a message name.
 */
using NamedPipeWrapper;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using WhiteboardBase;

namespace GarlaNix
{
    /// <summary>
    /// Pipe command that disconnects every user of the pod server stored under the "UserServer"
    /// key.
    /// </summary>
    class DisconnectAllPodUsersCommand : IPipeCommand
    {
        /// <summary>
        /// Prefix that the incoming command text is tested against; each instance has its own copy.
        /// </summary>
        private string cmd = "DisconnectAllPodUsers";

        /// <summary>
        /// Checks the given command to validate
        /// </summary>
        public bool CanApply(string command)
        {
            // Case-insensitive prefix test, so "disconnectallpodusers" and "DisconnectAllPodUsers
            // now" both match; a null command throws here instead of returning false.
            return command.StartsWith(cmd, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true once the try block finishes, including when no "UserServer" is registered,
        /// because the null-conditional call is then skipped; any exception is logged and becomes
        /// false. The connection and the rest of the command text are not read.
        /// </summary>
        public bool TryApply(NamedPipeConnection<string, string> connection, string command)
        {
            try
            {
                var userServer = ServiceLocator.Default.ResolveKey<IPodServer>("UserServer");
                userServer?.DisconnectAllUsers();
                return true;
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);
                 
                return false;
            }
        }

    }

    /// <summary>
    /// Pipe command that disconnects every controller of the "UserServer" pod server, built the
    /// same way as the user command.
    /// </summary>
    class DisconnectAllPodControllersCommand : IPipeCommand
    {
        private string cmd = "DisconnectAllPodControllers";

        /// <summary>
        /// Checks the given command to validate
        /// </summary>
        public bool CanApply(string command)
        {
            // Prefix test ignoring case; this text and the user command's text differ after
            // "DisconnectAllPod", so neither prefix matches the other command.
            return command.StartsWith(cmd, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same result rules as the user command: true when no exception is thrown, even without a
        /// registered server, and false after logging one.
        /// </summary>
        public bool TryApply(NamedPipeConnection<string, string> connection, string command)
        {
            try
            {
                var userServer = ServiceLocator.Default.ResolveKey<IPodServer>("UserServer");
                userServer?.DisconnectAllControllers();
                return true;
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);

                return false;
            }
        }

    }

    /// <summary>
    /// Answers the "UserJoined.NickName" request with the nickname of a joined user.
    /// </summary>
    class UserJoinedNickNameManager : IPipeClientRequestManager
    {
        public bool CanApply(PipeClientRequest request)
        {
            // Whole-key comparison ignoring case; unlike the prefix handlers, a key with extra
            // text after it does not match.
            return "UserJoined.NickName".Equals(request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var userServer = ServiceLocator.Default.ResolveKey<IPodServer>("UserServer");
            // Picks the first user in Users order whose Subscription is not Console. Falls back to
            // "Unknown" when there is no server, no Users, no such user or a null NickName.
            // Example: users [Console "Desk", Viewer "Ann"] give "Ann".
            var userJoindNickName = userServer?.Users?.FirstOrDefault(u => u.Subscription != SubscriptionType.Console)?.NickName ?? "Unknown";

            return Task.FromResult<object>(userJoindNickName);
        }
    }

    /// <summary>
    /// Request handler for keys that begin with "Close.PodCastReaderWindow", compared ignoring
    /// case.
    /// </summary>
    class ClosePodCastReaderWindow : IPipeClientRequestManager
    {
        public bool CanApply(PipeClientRequest request)
        {
            return request.RequestKey.StartsWith("Close.PodCastReaderWindow", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replies true through a completed task; neither the connection nor the request is read.
        /// </summary>
        public Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            try
            {
                return Task.FromResult<object>(true);
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);

                return Task.FromResult<object>(false);
            }
        }
    }

    /// <summary>
    /// Request handler for keys that begin with "Close.WebConferenceWindow"; closes the web
    /// conference window.
    /// </summary>
    class CloseWebConferenceWindow : IPipeClientRequestManager
    {
        public bool CanApply(PipeClientRequest request)
        {
            return request.RequestKey.StartsWith("Close.WebConferenceWindow", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The close is queued at Input dispatcher priority and not awaited, so true is sent before
        /// the window has closed. Only exceptions thrown while starting the call reach the catch
        /// and turn into false; later failures are left to Forget.
        /// </summary>
        public Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            try
            {
                // Close web conference window
                AppBase.Current.CloseWindowAsync<WebConferenceWindow>(DispatcherPriority.Input).Forget(throwExeption: true);
                return Task.FromResult<object>(true);
            }
            catch (Exception ex)
            {
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                logger?.Error(ex);

                return Task.FromResult<object>(false);
            }
        }
    }

    /// <summary>
    /// Sends the audio-available flag from the request to both the external and internal pod
    /// servers.
    /// </summary>
    class AudioAvailableManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyAudioAvailable", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            // RequestData is turned into a bool through SerializeTo. Because the method is not
            // async, a failure here or in a notify call is thrown directly to the caller, not
            // returned as a faulted task.
            var enabled = request.RequestData.SerializeTo<bool>();
            // The external server is told first, as in every notify handler below; if it throws,
            // the internal server is never told.
            PodExternalServer.Default.NotifyAudioAvailable(enabled);
            PodInternalServer.Default.NotifyAudioAvailable(enabled);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Tells both pod servers that the web conference closed; the request carries no payload to
    /// read.
    /// </summary>
    class WebConferenceClosedManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyWebConferenceClosed", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            PodExternalServer.Default.NotifyWebConferenceClosed();
            PodInternalServer.Default.NotifyWebConferenceClosed();
            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Sends the video-available flag to the external server and then the internal server.
    /// </summary>
    class VideoAvailableManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyVideoAvailable", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            var enabled = request.RequestData.SerializeTo<bool>();
            PodExternalServer.Default.NotifyVideoAvailable(enabled);
            PodInternalServer.Default.NotifyVideoAvailable(enabled);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Sends the audio-muted flag to the external server and then the internal server.
    /// </summary>
    class AudioMutedManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyAudioMuted", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            var enabled = request.RequestData.SerializeTo<bool>();
            PodExternalServer.Default.NotifyAudioMuted(enabled);
            PodInternalServer.Default.NotifyAudioMuted(enabled);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Sends the video-muted flag to the external server and then the internal server.
    /// </summary>
    class VideoMutedManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyVideoMuted", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            var enabled = request.RequestData.SerializeTo<bool>();
            PodExternalServer.Default.NotifyVideoMuted(enabled);
            PodInternalServer.Default.NotifyVideoMuted(enabled);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Sends the list of video devices to both pod servers.
    /// </summary>
    class VideoDevicesManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyVideoDevices", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            // Both servers receive the same list instance.
            var devices = request.RequestData.SerializeTo<List<WebConferenceDevice>>();
            PodExternalServer.Default.NotifyVideoDevices(devices);
            PodInternalServer.Default.NotifyVideoDevices(devices);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Sends the selected video device to both pod servers.
    /// </summary>
    class CurrentVideoDeviceManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyCurrentVideoDevice", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            var device = request.RequestData.SerializeTo<WhiteboardBase.WebConferenceDevice>();
            PodExternalServer.Default.NotifyCurrentVideoDevice(device);
            PodInternalServer.Default.NotifyCurrentVideoDevice(device);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Sends the tile-view-available flag to the external server and then the internal server.
    /// </summary>
    class TileViewAvailableManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyTileViewAvailable", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            var enabled = request.RequestData.SerializeTo<bool>();
            PodExternalServer.Default.NotifyTileViewAvailable(enabled);
            PodInternalServer.Default.NotifyTileViewAvailable(enabled);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Sends the in-tile-view flag to the external server and then the internal server.
    /// </summary>
    class InTileViewManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("PodServer.Default.NotifyInTileView", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeWrapper.NamedPipeConnection<string, string> connection, WhiteboardBase.PipeClientRequest request)
        {
            var enabled = request.RequestData.SerializeTo<bool>();
            PodExternalServer.Default.NotifyInTileView(enabled);
            PodInternalServer.Default.NotifyInTileView(enabled);

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Applies pod plugin settings: loads apps, sets product-version flags, then starts and
    /// configures the "UserServer" pod server.
    /// </summary>
    class SetPodPluginSettingsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("SetPodPluginSettings", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var settings = request.RequestData.SerializeTo<PodSettings>();

            // Awaited first, so the version flags and server setup run only after loading
            // finishes; the result of the load is not checked.
            await AppsService.Default.TryLoadAppsAsync(settings.AppList);
            ManageProductVersion(settings.ProductVersion);

            // Reconfigure Server
            var userServer = ServiceLocator.Default.ResolveKey<IPodServer>("UserServer");

            if (userServer != null)
            {
                // RemoveUsersOnDisconnection is the only entry passed, and it takes its value from
                // AlwaysDisconnectUser.
                var configuration = new Dictionary<string, object>
                {
                    ["RemoveUsersOnDisconnection"] = settings.AlwaysDisconnectUser,
                };

                // Start is awaited before configure, so the configuration goes to a server that
                // has already been asked to start; neither result is checked.
                await userServer.TryStartAsync();
                await userServer.ConfigureAsync(configuration);
            }

            // Replies true whether or not a server was found.
            return true;
        }

        /// <summary>
        /// Only two values change anything: "healthcare" in any case sets ShowMedicalTool, and
        /// "education" sets ShowIWBImport. Null, empty and other values leave both flags alone.
        /// Flags are only ever set to true, so "Education" followed by "healthcare" leaves both on.
        /// </summary>
        void ManageProductVersion(string productVersion)
        {
            if (string.IsNullOrEmpty(productVersion)) return;

            if (productVersion.Equals("healthcare", StringComparison.OrdinalIgnoreCase))
            {
                ApplicationManager.Default.ShowMedicalTool = true;
                return;
            }
            else if (productVersion.Equals("education", StringComparison.OrdinalIgnoreCase))
            {
                ApplicationManager.Default.ShowIWBImport = true;

                return;
            }
        }
    }

    /// <summary>
    /// Fixes the application's screen bounds to a rectangle sent over the pipe.
    /// </summary>
    class ChangePositionManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("ChangePosition", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            // System.Drawing.Rectangle holds integer X, Y, Width and Height.
            var bounds = request.RequestData.SerializeTo<Rectangle>();

            // Both values are set on every call without any check on size or position.
            ApplicationManager.Default.HasFixedScreenBounds = true;
            ApplicationManager.Default.ScreenBounds = bounds;

            return Task.FromResult<object>(true);
        }
    }

    /// <summary>
    /// Request handler for "SetPodBTSettings"; it always replies false.
    /// </summary>
    class SetPodBTSettingsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals("SetPodBTSettings", request.RequestKey, StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var settings = request.RequestData.SerializeTo<BTSettings>();

            return Task.FromResult<object>(false);
        }
    }

    /// <summary>
    /// Replies with the "UserServer" pod server's ConnectionUrl, or null when no server is
    /// registered.
    /// </summary>
    class GetPodConnectionUrlManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            // request?.RequestKey makes a null request give false instead of throwing, as in every
            // handler below.
            return string.Equals(request?.RequestKey, "GetPodConnectionUrl", StringComparison.OrdinalIgnoreCase);
        }

        public Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var userServer = ServiceLocator.Default.ResolveKey<IPodServer>("UserServer");

            return Task.FromResult<object>(userServer?.ConnectionUrl);
        }

    }

    /// <summary>
    /// Passes the raw RequestData unchanged as "SetAppointmentsMessage"; true is sent only after
    /// the task from NotifyAsync completes.
    /// </summary>
    class SetAppointmentsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetAppointments", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetAppointmentsMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload under the same name as the request key.
    /// </summary>
    class SetCanStartInstantMeetingManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetCanStartInstantMeeting", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetCanStartInstantMeeting", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload as "SetApplicationsMessage".
    /// </summary>
    class SetApplicationsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetApplications", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetApplicationsMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload as "SetConfigurationMessage".
    /// </summary>
    class SetConfigurationManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetConfiguration", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetConfigurationMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload as "SetMonitorsScreenshotsMessage".
    /// </summary>
    class SetMonitorsScreenshotsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetMonitorsScreenshots", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetMonitorsScreenshotsMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Matches the key "SetToggleMicrophoneMessage" and sends the message under that same name.
    /// </summary>
    class ToggleMicrophoneManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetToggleMicrophoneMessage", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            // Unlike the raw relays, the payload is turned into a bool before it is sent.
            var enabled = request.RequestData.SerializeTo<bool>();
            
            await Messenger.Default.NotifyAsync("SetToggleMicrophoneMessage", enabled);
            return true;
        }
    }

    /// <summary>
    /// Matches the key "SettedVolumeMessage" and sends the payload, turned into a bool, under that
    /// same name.
    /// </summary>
    class SetVolumeManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SettedVolumeMessage", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var enabled = request.RequestData.SerializeTo<bool>();
            await Messenger.Default.NotifyAsync("SettedVolumeMessage", enabled);
            return true;
        }
    }

    /// <summary>
    /// Matches "GettedVolumeMessage" and sends the payload as a float, not a bool.
    /// </summary>
    class GetVolumeManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "GettedVolumeMessage", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var value = request.RequestData.SerializeTo<float>();
            await Messenger.Default.NotifyAsync("GettedVolumeMessage", value);
            return true;
        }
    }

    /// <summary>
    /// Matches "GettedStatusMicrophoneMessage" and sends the payload as a bool under the same name.
    /// </summary>
    class GettedStatutsMicrophoneManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "GettedStatusMicrophoneMessage", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var status = request.RequestData.SerializeTo<bool>();
            await Messenger.Default.NotifyAsync("GettedStatusMicrophoneMessage", status);
            return true;
        }
    }

    /// <summary>
    /// Matches "GettedStatusVolumeMessage" and sends the payload as a bool under the same name.
    /// </summary>
    class GettedStatusVolumeMessageManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "GettedStatusVolumeMessage", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var status = request.RequestData.SerializeTo<bool>();
            await Messenger.Default.NotifyAsync("GettedStatusVolumeMessage", status);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload as "SetTaskSwitcherMessage".
    /// </summary>
    class SetTaskSwitcherManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetTaskSwitcher", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetTaskSwitcherMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload as "SetVideoConferenceSystemsMessage".
    /// </summary>
    class SetVideoConferenceSystemsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetVideoConferenceSystems", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetVideoConferenceSystemsMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload as "SetSearchParticipantsMessage".
    /// </summary>
    class SetSearchParticipantsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetSearchParticipants", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("SetSearchParticipantsMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Relays the raw payload as "ToggleDiscoveryMessage".
    /// </summary>
    class ToggleDiscoveryManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "ToggleDiscovery", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            await Messenger.Default.NotifyAsync("ToggleDiscoveryMessage", request.RequestData);
            return true;
        }
    }

    /// <summary>
    /// Turns the payload into a string and sends it as "SetSessionStateMessage".
    /// </summary>
    class SetSessionStateManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "SetSessionState", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            var state = request.RequestData.SerializeTo<string>();
            await Messenger.Default.NotifyAsync("SetSessionStateMessage", state);
            return true;
        }
    }

    /// <summary>
    /// Closes the current meeting, first saving it through "SaveLocalMeetingToRms" when asked, and
    /// reports the outcome as an "AppPipeEvents" message.
    /// </summary>
    class CloseCurrentMeetingWithParamsManager : IPipeClientRequestManager
    {
        public bool CanApply(WhiteboardBase.PipeClientRequest request)
        {
            return string.Equals(request?.RequestKey, "CloseCurrentMeetingWithParams", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<object> RunAsync(NamedPipeConnection<string, string> connection, PipeClientRequest request)
        {
            // Null RequestData gives null parms without calling SerializeTo.
            var parms = request.RequestData?.SerializeTo<CloseMeetingParams>();
            var meeting = ApplicationManager.Default.CurrentMeeting;

            // With no current meeting the reply is false and no window or flag is touched.
            if (meeting == null) return false;

            // Fetched up front so the callback can show the menu again after the save path has
            // hidden it; it may be null.
            var menuWindow = await AppBase.Current.GetWindowAsync<MenuWindow>(DispatcherPriority.Input);

            // Captured before any change so that a failed save can put the whiteboard state back.
            bool wasWhiteboardActive = AppBase.Current.IsWhiteboardActive;

            // This is called directly with true when no save is wanted, or handed to the save
            // subscriber to call with its outcome. As an async lambda typed as Action, nobody
            // awaits it. On success it sets CreateRecap on whatever meeting is current at that
            // moment and sends "AppCloseCurrentMeeting". In both cases it sends, for example,
            // "CloseCurrentMeetingWithParamsCompleted:True", because bool text is "True" or
            // "False".
            Action<bool> addRecapDataCallback = async (bool success) =>
            {
                if (success)
                {
                    ApplicationManager.Default.CurrentMeeting.CreateRecap = parms.CreateRecap;
                    await Messenger.Default.NotifyAsync("AppCloseCurrentMeeting");
                }
                else
                {
                    // A failed save puts back the whiteboard state, which may have been turned on
                    // before saving.
                    AppBase.Current.IsWhiteboardActive = wasWhiteboardActive;
                }

                if (menuWindow != null) menuWindow.Visibility = Visibility.Visible;

                await Messenger.Default.NotifyAsync("AppPipeEvents", "CloseCurrentMeetingWithParamsCompleted:" + success);
            };

            // Save path: prepare the whiteboard, hide the menu and start the save.
            if (parms.SaveToUserRms)
            {
                // The whiteboard is turned on only when it was off and Item1 of MeetingHasData is
                // true; when it was already on, nothing changes.
                if (!wasWhiteboardActive && LayerWindow.MeetingHasData(meeting).Item1)
                {
                    AppBase.Current.IsWhiteboardActive = true;
                }

                // Save errors are turned into a message, and an alert is shown only when that
                // message is not empty.
                Action<Exception> exceptionHandler = ex =>
                {
                    var error = RmsService.Default.NormalizeImportErrorMessage(ex);
                    if (!string.IsNullOrEmpty(error)) PromptDialog.ShowAlert(null, error);
                };

                // Hidden while saving; the callback shows it again.
                if (menuWindow != null) menuWindow.Visibility = Visibility.Hidden;
                // Not awaited, and Forget is told not to throw, so RunAsync goes on to reply true
                // at once; the real outcome arrives later through the callback.
                Messenger.Default.NotifyAsync
                    (
                        "SaveLocalMeetingToRms",
                        parms.SaveMeetingName, 
                        false, 
                        false,
                        addRecapDataCallback, 
                        exceptionHandler
                    ).Forget(throwExeption: false);
            }
            else
            {
                // No save requested: the callback runs at once with success, which starts
                // "AppCloseCurrentMeeting" without waiting for it to finish.
                addRecapDataCallback(true);
            }

            // True means the close was started, not finished; the outcome is sent separately as
            // "AppPipeEvents".
            return true;
        }
    }
}
