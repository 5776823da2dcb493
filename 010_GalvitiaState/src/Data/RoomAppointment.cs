/*
 * An appointment read from a calendar, with its times, people, online-meeting join details,
 * attachments and server meeting credentials. A failed load is marked by a non-null Error rather
 * than by a missing object, and ToString checks for that case first.
 */
using Galvitia.State.Enum;
using System;
using System.Collections.Generic;

namespace Galvitia.State.Data
{
    public class RoomAppointment
    {
        public string ConversationId { get; set; }
        public string ICalUid { get; set; }
        public string Id { get; set; }
        public DateTime? ICalDateTimeStamp { get; set; }
        public string ParentFolderId { get; set; }
        public string Location { get; set; }
        public string Subject { get; set; }
        public string BodyText { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string TimeZone { get; set; }
        /// <summary>
        /// Stored separately from Start and End; no code here derives it from them, so the values
        /// can disagree.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public string Culture { get; set; }
        public MeetingRequestPerson Organizer { get; set; }
        public IList<MeetingRequestParticipant> Participants { get; set; }
        public bool IsAllDayEvent { get; set; }
        public bool IsRecurring { get; set; }
        public bool IsMeeting { get; set; }
        public bool IsOnlineMeeting { get; set; }
        public string JoinOnlineMeetingUrl { get; set; }
        /// <summary>
        /// Defaults to Other, unlike CalendarProvider, which starts at Undefined (0).
        /// </summary>
        public ConferenceSystemType JoinOnlineType { get; set; } = ConferenceSystemType.Other;

        /// <summary>
        /// Set independently of the Attachments list, which may still be null.
        /// </summary>
        public bool HasAttachments { get; set; }
        public string AttachmentsItemId { get; set; }
        public IList<Attachment> Attachments { get; set; }

        public bool IsCancelled { get; set; }

        public IList<string> BodyUrls { get; set; }

        public string JoinByAppUrl { get; set; }

        public string AuthorizationServerUrl { get; set; }

        public string ShortId { get; set; }

        public string MeetingId { get; set; }
        
        public string Pin { get; set; }

        public string ModeratorPin { get; set; }
        
        public bool HasWhiteBoard { get; set; }

        public string JoinParsingUrl { get; set; }

        public CalendarProviderType CalendarProvider { get; set; }

        public string JoinPassword { get; set; }

        #region Error handling
        /// <summary>
        /// Error if appointment had problems to initialize. Generally check this value is null before use.
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// An appointment with Error set yields only the error text; otherwise the result is the
        /// subject, then start and end as year-month-day hour:minute on a 24-hour clock.
        /// </summary>
        public override string ToString()
        {
            if (Error != null)
            {
                return $"Invalid appointment. Check the error message: {Error.Message}";
            }
            return $"{Subject} ({Start:yyyy-MM-dd HH:mm} - {End:yyyy-MM-dd HH:mm})";
        }
        #endregion
    }
}
