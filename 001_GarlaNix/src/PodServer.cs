/*
 * Declares the contract for a pod server: it starts and stops asynchronously, exposes its start
 * state, connection state, user list, connection URL and pass code, and raises a change event for
 * each of these. Each event ending in "Received" has either no payload (EventHandler) or a typed
 * one (ParamEventHandler). The Notify, Send and Configure methods carry calls in the other
 * direction. The enums below name popup kinds, server role flags and subscription kinds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WhiteboardBase;

namespace GarlaNix
{
	public interface IPodServer : IDisposable
	{
		/// <summary>
		/// Reports failure as false rather than a thrown result; the token defaults to none, so
		/// callers may omit it.
		/// </summary>
		Task<bool> TryStartAsync(CancellationToken cancel = default);

		/// <summary>
		/// Unlike start, stopping takes no cancellation token.
		/// </summary>
		Task<bool> TryStopAsync();

        /// <summary>
        /// Started and connected are separate states, each paired with its own changed event below
        /// that carries the new value.
        /// </summary>
        bool IsStarted { get; }
		bool IsConnected { get; }

		/// <summary>
		/// The property's type is the mutable List itself; membership changes are announced through
		/// UserAdded and UserRemoved, which are declared apart from UserConnected and
		/// UserDisconnected.
		/// </summary>
		List<PodUser> Users { get; }

		string ConnectionUrl { get; }

		string UniquePassCode { get; }

		event EventHandler<bool> IsConnectedChanged;
		event EventHandler<bool> IsStartedChanged;
		event EventHandler<string> ConnectionUrlChanged;
		event EventHandler<string> UniquePassCodeChanged;

		/// <summary>
		/// From here on, each event with a payload uses ParamEventHandler and each event without
		/// one uses EventHandler.
		/// </summary>
		event ParamEventHandler<string[]> AddParticipantsReceived;
		event EventHandler<PodUser> UserConnected;
        event EventHandler<PodUser> UserDisconnected;
        event EventHandler<PodUser> UserAdded;
        event EventHandler<PodUser> UserRemoved;

        event ParamEventHandler<ServerConnection> ServerConnectionReceived;
		event ParamEventHandler<PlannedMeeting> PlannedMeetingReceived;
		event ParamEventHandler<string> DisconnectionReceived;
		event ParamEventHandler<string> BtDeviceReceived;
		event EventHandler CloseWebConferenceReceived;
		event ParamEventHandler<Tuple<string, short>> CloudTokenReceived;
		event ParamEventHandler<PodPopupType> OpenPopupReceived;
		event EventHandler ClosePopupReceived;
		event EventHandler StartWorkspaceReceived;
		event ParamEventHandler<bool> EndSessionReceived;
		event EventHandler GetApplicationsReceived;
		event EventHandler GetMicrophoneStatusReceived;
		event EventHandler GetVolumeStatusReceived;
		event EventHandler GetSessionStateReceived;
		event EventHandler GetTaskSwitcherReceived;
		event EventHandler GetShareScreensReceived;
		event EventHandler GetVideoConferenceSystemsReceived;
		event EventHandler GetVolumeReceived;
		event ParamEventHandler<string> GoogleCalendarIdReceived;
		event ParamEventHandler<string> OpenWebConferenceReceived;
		event EventHandler GetConfigurationReceived;
		event ParamEventHandler<OAuthTokenResponse> RmsTokenReceived;
		event ParamEventHandler<Tuple<string, string>> SearchParticipantsReceived;
		event ParamEventHandler<Tuple<string, bool, bool, bool, bool>> SendKeyReceived;
		/// <summary>
		/// Shares its payload shape with SendMouseReceived, so handlers for both can read the tuple
		/// the same way.
		/// </summary>
		event ParamEventHandler<Tuple<double, double, bool, bool>> SendAbsoluteMouseReceived;
		event ParamEventHandler<Tuple<double, double, bool, bool>> SendMouseReceived;
		event ParamEventHandler<Tuple<int, int>> SendMouseScrollReceived;
		event ParamEventHandler<int> SendMouseZoomReceived;
		event ParamEventHandler<Tuple<string, string>> SetGoogleCalendarTokensReceived;
		event ParamEventHandler<float> SetVolumeReceived;
		event EventHandler ShowHdmiPresentationReceived;
		event EventHandler ShowPodReceived;
		event ParamEventHandler<string> StartApplicationReceived;
		event ParamEventHandler<string> StartSessionReceived;
		event ParamEventHandler<string> RemoveAppointmentReceived;
		event ParamEventHandler<Tuple<string, string[]>> StartVideoConferenceReceived;
		event EventHandler SwitchVideoWebConferenceReceived;
		event ParamEventHandler<string> TaskSwitcherCloseReceived;
		event EventHandler TaskSwitcherReceived;
		event ParamEventHandler<string> TaskSwitcherSelectReceived;
		event ParamEventHandler<bool> ToggleMicrophoneReceived;
		event ParamEventHandler<bool> ToggleVolumeReceived;
		event EventHandler ToggleTileViewReceived;
		event EventHandler ToggleVcCameraReceived;
		event EventHandler ToggleVcShareReceived;
		event ParamEventHandler<Tuple<bool, int>> SetVcShareReceived;
		event ParamEventHandler<string> OpenUriReceived;
		event ParamEventHandler<object> SetMSExchangeCredentialsReceived;
		event EventHandler WebConferenceToggleAudioReceived;
		event EventHandler WebConferenceToggleVideoReceived;

		/// <summary>
		/// Users and controllers are dropped by separate calls.
		/// </summary>
		void DisconnectAllUsers();
		void DisconnectAllControllers();

		/// <summary>
		/// Each Notify method carries a single state or device list.
		/// </summary>
		void NotifyAudioAvailable(bool isAvailable);
		void NotifyAudioMuted(bool muted);
		void NotifyCurrentVideoDevice(WebConferenceDevice device);
		void NotifyInTileView(bool isActive);
		void NotifyTileViewAvailable(bool isAvailable);
		void NotifyVideoAvailable(bool isAvailable);
		void NotifyVideoDevices(List<WebConferenceDevice> devices);
		void NotifyVideoMuted(bool muted);
		void NotifyWebConferenceClosed();

		void SendAllCloudsTokens();
		/// <summary>
		/// Settings arrive as an untyped name-to-object map, and success is reported as a bool.
		/// </summary>
		Task<bool> ConfigureAsync(Dictionary<string, object> configuration);

		void SendGenericRequest(HubRequest message);
	}

	/// <summary>
	/// AppLoading is the first member, so it has value 0 and is the default for an unset field, not
	/// Closed.
	/// </summary>
	public enum PodPopupType
	{
		AppLoading,
		Closed,
		Applications,
		HowToPresent,
		LeaveMeeting,
		VideoConferences,
		VideoConferencesSecondStep,
		VideoConferenceParticipantsOrJoin,
		VideoConferenceAddParticipants,
		ScreenShare,
		ExtendMeeting,
		PassiveMonitorPresentation,
		DeleteMeeting,
		CefBrowser
	}

	/// <summary>
	/// As a flags enum, All is 3 (User 1 | Console 2), so (All &amp; User) != 0 holds, while
	/// Console alone fails a HasFlag(User) test.
	/// </summary>
	[Flags]
	public enum PodServerMode
	{
		/// <summary>
		/// HasFlag(None) is true for every value, so None cannot be tested that way.
		/// </summary>
		None = 0,
		User = 1,
		Console = 2,
		All = User | Console,
		/// <summary>
		/// The role the Plugin asks of the internal server beside an external one: the console.
		/// </summary>
		Master = Console
	}

	public enum SubscriptionType
	{
		/// <summary>
		/// Unknown is value 0 and so is the default SubscriptionType.
		/// </summary>
		Unknown,
		Console,
		Free,
		Enterprise,
		EduTeacher,
	}
}
