/*
 * A conference system paired with whether it is sharing; the constructor fixes both.
 */
using Galvitia.State.Enum;
using System.Windows;

namespace Galvitia.State.Data
{
    public class VideoConferenceData
    {
        public VideoConferenceData(ConferenceSystemType type, bool isSharing)
        {
            Type = type;
            IsSharing = isSharing;
        }

        public ConferenceSystemType Type { get; }

        public bool IsSharing { get; }
    }
}
