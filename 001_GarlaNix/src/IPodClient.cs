/*
 * Declares the members a pod client implements: teardown, token push, web conference availability,
 * mute and video device state, session and scheduling data, audio status, task switcher, video
 * conference systems and presentation changes. The payloads typed object leave their shape to
 * whoever sends them.
 */
using System.Collections.Generic;
using WhiteboardBase;

namespace GarlaNix
{
    public interface IPodClient
    {
        void Disconnect();

        void SendAllCloudsTokens();

        void SetAudioAvailable(bool isAvailable);

        void SetVideoAvailable(bool isAvailable);

        void SetAudioMuted(bool muted);

        void SetVideoMuted(bool muted);

        void SetVideoDevices(List<WebConferenceDevice> devices);

        void SetCurrentVideoDevice(WebConferenceDevice device);

        void SetTileViewAvailable(bool isAvailable);

        void SetInTileView(bool isAvailable);

        void WebConferenceClosed();

        void SetSessionState(string state);

        void SetAppointments(object obj);

        void SetApplications(object obj);

        void SetMonitorsScreenshots(object obj);

        void NotifyToggleMicrophone(bool status);

        /// <summary>
        /// Takes only a bool, and no volume level; the float level is carried by NotifyGetVolume.
        /// </summary>
        void NotifySettedVolume(bool status);

        void NotifyGetVolume(float volume);

        void SetTaskSwitcher(object obj);

        void SetVideoConferenceSystems(object obj);

        void SetSearchParticipants(object obj);

        void DocumentPresentationChange(PresentationState state, PresentationDocument document);
    }
}
