/*
 * Lists every health metric as a named HealthItem whose value is produced only when read, so
 * building the list measures nothing. The 25 items come in a fixed order: seven audio and video
 * checks, fifteen connection checks, then three system figures. Values are boxed booleans, floats
 * or a HealthItemDictionary. Reading some of them blocks: each UDP port probe and the CPU reading
 * wait about a second.
 */
using System.Collections.Generic;

namespace HealthCheckWindows
{
    public static class GlobalHealth
    {
        /// <summary>
        /// An iterator: each enumeration yields fresh HealthItem objects, and a caller that stops
        /// early never creates the rest.
        /// </summary>
        public static IEnumerable<HealthItem> Summary()
        {
            yield return new HealthItem("HasMicrophone", () => AudioVideoHealth.Default.GetHasMicrophone());
            yield return new HealthItem("MicrophoneMute", () => AudioVideoHealth.Default.GetMicrophoneMute());
            yield return new HealthItem("MicrophoneLevel", () => AudioVideoHealth.Default.GetMicrophoneLevel());
            yield return new HealthItem("HasSpeaker", () => AudioVideoHealth.Default.GetHasSpeaker());
            yield return new HealthItem("SpeakerMute", () => AudioVideoHealth.Default.GetSpeakerMute());
            yield return new HealthItem("SpeakerLevel", () => AudioVideoHealth.Default.GetSpeakerLevel());
            yield return new HealthItem("HasCamera", () => AudioVideoHealth.Default.GetHasCamera());

            yield return new HealthItem("HasInternetConnection", () => ConnectionHealth.HasInternetConnection);
            yield return new HealthItem("HasVelvevoConnection", () => ConnectionHealth.HasVelvevoConnection);
            yield return new HealthItem("HasAirServerConnection", () => ConnectionHealth.HasAirServerConnection);
            yield return new HealthItem("HasLocalServerRunning", () => ConnectionHealth.HasLocalServerRunning);
            // Reading this item's Value throws an AggregateException when any port group fails
            // instead of giving false, so readers of Value must expect exceptions.
            yield return new HealthItem("CheckAirServerPorts", () => ConnectionHealth.CheckAirServerPorts());
            yield return new HealthItem("HasAirServerRunning", () => ConnectionHealth.HasAirServerRunning);
            yield return new HealthItem("HasWhiteboardPortOpen", () => ConnectionHealth.HasWhiteboardPortOpen());
            yield return new HealthItem("HasWhiteboardListening", () => ConnectionHealth.HasWhiteboardListening());
            yield return new HealthItem("HasPodDiscoveryPortOpen", () => ConnectionHealth.HasPodDiscoveryPortOpen());
            yield return new HealthItem("HasPodDiscoveryListening", () => ConnectionHealth.HasPodDiscoveryListening());
            yield return new HealthItem("HasAutodrawDrawingConnection", () => ConnectionHealth.HasAutodrawDrawingConnection);
            yield return new HealthItem("HasAutodrawAssetsConnection", () => ConnectionHealth.HasAutodrawAssetsConnection);
            yield return new HealthItem("HasDropboxConnection", () => ConnectionHealth.HasDropboxConnection);
            yield return new HealthItem("HasGoogleDriveConnection", () => ConnectionHealth.HasGoogleDriveConnection);
            yield return new HealthItem("HasOneDriveConnection", () => ConnectionHealth.HasOneDriveConnection);

            yield return new HealthItem("DrivesFreeSpaceGb", () => SystemHealth.DrivesFreeSpaceGb);
            yield return new HealthItem("CpuUsagePercent", () => SystemHealth.CpuUsagePercent);
            yield return new HealthItem("AvailableRamMb", () => SystemHealth.AvailableRamMb);
        }
    }
}
