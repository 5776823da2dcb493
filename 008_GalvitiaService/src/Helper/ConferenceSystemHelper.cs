/*
 * Maps a ConferenceSystemType to its default launch target. That is either a per-user executable
 * path with %userprofile% expanded or a fixed web address. Unkown and Cisco give an empty string,
 * and any type not listed returns fallbackUrl, which defaults to empty.
 */
using System;
using Galvitia.State.Enum;

namespace Galvitia.Service.Helper
{
    public static class ConferenceSystemHelper
    {
        #region Static Methods

        public static string GetDefaultPath(ConferenceSystemType type, string fallbackUrl = "")
        {
            switch (type)
            {
                case ConferenceSystemType.Vidyo3:
                    // Expanded against the current process's environment, so the path points into
                    // the profile of the user the service runs as.
                    return Environment.ExpandEnvironmentVariables(@"%userprofile%\AppData\Local\Microsoft\Teams\current\Teams.exe");
                case ConferenceSystemType.Unkown:
                    return "";
                case ConferenceSystemType.GoogleMeetings:
                    return "https://meet.google.com/new";
                case ConferenceSystemType.GoToMeetings:
                    return "https://www.gotomeeting.com/it-it/meeting/join-meeting";
                case ConferenceSystemType.JoinMe:
                    return "https://www.join.me/";
                case ConferenceSystemType.LifeSize:
                    return Environment.ExpandEnvironmentVariables(@"%userprofile%\AppData\Local\lifesize_app\Lifesize.exe");
                case ConferenceSystemType.Cisco:
                    return "";
                case ConferenceSystemType.BlueJeans:
                    return "https://www.bluejeans.com/join-meeting";
                case ConferenceSystemType.CollabrateSpace:
                    return "https://collaboratespace.net/#/meeting";
                default:
                    // Types without their own case land here, so adding an enum member without a
                    // case silently yields the caller's fallback.
                    return fallbackUrl;
            }
        }

        #endregion
    }
}
