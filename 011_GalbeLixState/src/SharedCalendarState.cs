/*
 * Holds a connected calendar user's id, name, email and avatar together with their personal
 * meetings and connected storage providers, as an immutable record that With copies.
 */
using System.Collections.Generic;
using GalbeLix.State.Enum;
using Galvitia.State;

namespace GalbeLix.State
{
    public class SharedCalendarState
    {
        public bool Connected { get; }

        public string OverridenUserName { get; }

        public string Email { get; }

        public byte[] UserAvatar { get; }

        public IEnumerable<MeetingState> PersonalMeetings { get; }

        public IEnumerable<StorageEnum> ConnectedStorages { get; }

        public string UserId { get; }

        /// <summary>
        /// Connected comes first, then userId; values are stored as given, including the avatar
        /// byte array, which old and new copies share.
        /// </summary>
        public SharedCalendarState(bool connected, string userId, string overridenUserName, string email, byte[] userAvatar, IEnumerable<MeetingState> personalMeetings, IEnumerable<StorageEnum> connectedStorages)
        {
            UserId = userId;
            OverridenUserName = overridenUserName;
            Email = email;
            UserAvatar = userAvatar;
            PersonalMeetings = personalMeetings;
            ConnectedStorages = connectedStorages;
            Connected = connected;
        }

        /// <summary>
        /// Parameter names differ from the properties: connectedUserId sets UserId,
        /// connectedDisplayName sets OverridenUserName, connectedEmail sets Email and
        /// connectedAvatar sets UserAvatar. Null keeps a value, so With(connected: false) leaves
        /// the user details in place.
        /// </summary>
        public SharedCalendarState With(bool? connected = null, string connectedUserId = null, string connectedDisplayName = null,  string connectedEmail = null, byte[] connectedAvatar = null, IEnumerable<MeetingState> personalMeetings = null, IEnumerable<StorageEnum> connectedStorages = null)
        {
            return new SharedCalendarState(
                connected ?? Connected,
                connectedUserId ?? UserId,
                connectedDisplayName ?? OverridenUserName,
                connectedEmail ?? Email,
                connectedAvatar ?? UserAvatar,
                personalMeetings ?? PersonalMeetings,
                connectedStorages ?? ConnectedStorages);
        }
    }
}
