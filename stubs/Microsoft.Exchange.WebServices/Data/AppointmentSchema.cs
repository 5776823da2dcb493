// Stands in for Microsoft.Exchange.WebServices.Data.AppointmentSchema of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class AppointmentSchema : ItemSchema
    {
        public static readonly PropertyDefinition Start = new PropertyDefinition("Start");
        public static readonly PropertyDefinition End = new PropertyDefinition("End");
        public static readonly PropertyDefinition Location = new PropertyDefinition("Location");
        public static readonly PropertyDefinition ICalUid = new PropertyDefinition("ICalUid");
        public static readonly PropertyDefinition ICalDateTimeStamp = new PropertyDefinition("ICalDateTimeStamp");
        public static readonly PropertyDefinition TimeZone = new PropertyDefinition("TimeZone");
        public static readonly PropertyDefinition Duration = new PropertyDefinition("Duration");
        public static readonly PropertyDefinition Organizer = new PropertyDefinition("Organizer");
        public static readonly PropertyDefinition IsAllDayEvent = new PropertyDefinition("IsAllDayEvent");
        public static readonly PropertyDefinition IsRecurring = new PropertyDefinition("IsRecurring");
        public static readonly PropertyDefinition IsMeeting = new PropertyDefinition("IsMeeting");
        public static readonly PropertyDefinition IsCancelled = new PropertyDefinition("IsCancelled");
        public static readonly PropertyDefinition IsOnlineMeeting = new PropertyDefinition("IsOnlineMeeting");
        public static readonly PropertyDefinition JoinOnlineMeetingUrl = new PropertyDefinition("JoinOnlineMeetingUrl");
        public static readonly PropertyDefinition RequiredAttendees = new PropertyDefinition("RequiredAttendees");
        public static readonly PropertyDefinition OptionalAttendees = new PropertyDefinition("OptionalAttendees");

        private AppointmentSchema()
        {
        }
    }
}
