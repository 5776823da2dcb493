/*
 * Immutable description of one meeting: its IDs, subject, PINs, server and web conference URLs, an
 * image and a selection flag. Every property is fixed at construction. A change such as toggling
 * selection goes through With, which returns a new instance and leaves the original untouched.
 */
using System.Windows.Media;

namespace Galvitia.State
{
    public class RMSMeetingState
    {
        public string MeetingId { get; }
        public string Subject { get;  }
        public string ShortId { get; }
        public string ModeratorPin { get; }
        public string ClientPin { get; }
        public string SourceId { get; }
        public string AuthorizationServerUrl { get;  }
        public string WebConferenceUrl { get; }
        public string Pin { get; }  
        /// <summary>
        /// A WPF ImageSource; With passes the same reference to the copy.
        /// </summary>
        public ImageSource Image { get;  }
        public bool IsSelected { get; }

        public RMSMeetingState(string meetingId,
            string subject,
            string shortId, 
            string moderatorPin, 
            string clientPin, 
            string sourceId, 
            string authorizationServerUrl, 
            string webConferenceUrl, 
            string pin,
            ImageSource image, 
            bool isSelected)
        {
            MeetingId = meetingId;
            Subject = subject;
            ShortId = shortId;
            ModeratorPin = moderatorPin;
            ClientPin = clientPin;
            SourceId = sourceId;
            AuthorizationServerUrl = authorizationServerUrl;
            WebConferenceUrl = webConferenceUrl;
            Pin = pin;
            Image = image;
            IsSelected = isSelected;
        }

        /// <summary>
        /// Null arguments keep the current values, so neither a string nor the image can be cleared
        /// through With; isSelected is nullable so that false can be passed explicitly.
        /// </summary>
        public RMSMeetingState With(
            string meetingId = null,
            string subject = null,
            string shortId = null,
            string moderatorPin = null,
            string clientPin = null,
            string sourceId = null,
            string authorizationServerUrl = null,
            string webConferenceUrl = null,
            string pin = null,
            ImageSource image = null,
            bool? isSelected = null)
        {
            // Argument order must match the constructor's: shortId comes before moderatorPin and
            // clientPin.
            return new RMSMeetingState(
                meetingId ?? MeetingId,
                subject ?? Subject,
                shortId ?? ShortId,                
                moderatorPin ?? ModeratorPin,
                clientPin ?? ClientPin,
                sourceId ?? SourceId,
                authorizationServerUrl ?? AuthorizationServerUrl,
                webConferenceUrl ?? WebConferenceUrl,
                pin ?? Pin,
                image ?? Image,
                isSelected ?? IsSelected);
        }
    }
}
