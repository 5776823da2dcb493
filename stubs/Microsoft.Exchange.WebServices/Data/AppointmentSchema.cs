// Stands in for Microsoft.Exchange.WebServices.Data.AppointmentSchema of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public class AppointmentSchema : ItemSchema
    {
        public static readonly PropertyDefinition Start = new PropertyDefinition("Start", "calendar:Start");
        public static readonly PropertyDefinition End = new PropertyDefinition("End", "calendar:End");
        public static readonly PropertyDefinition Location = new PropertyDefinition("Location", "calendar:Location");
        public static readonly PropertyDefinition ICalUid = new PropertyDefinition("ICalUid", "calendar:UID");
        public static readonly PropertyDefinition ICalDateTimeStamp = new PropertyDefinition("ICalDateTimeStamp", "calendar:DateTimeStamp");
        public static readonly PropertyDefinition TimeZone = new PropertyDefinition("TimeZone", "calendar:TimeZone");
        public static readonly PropertyDefinition Duration = new PropertyDefinition("Duration", "calendar:Duration");
        public static readonly PropertyDefinition Organizer = new PropertyDefinition("Organizer", "calendar:Organizer");
        public static readonly PropertyDefinition IsAllDayEvent = new PropertyDefinition("IsAllDayEvent", "calendar:IsAllDayEvent");
        public static readonly PropertyDefinition IsRecurring = new PropertyDefinition("IsRecurring", "calendar:IsRecurring");
        public static readonly PropertyDefinition IsMeeting = new PropertyDefinition("IsMeeting", "calendar:IsMeeting");
        public static readonly PropertyDefinition IsCancelled = new PropertyDefinition("IsCancelled", "calendar:IsCancelled");
        public static readonly PropertyDefinition IsOnlineMeeting = new PropertyDefinition("IsOnlineMeeting", "calendar:IsOnlineMeeting");
        public static readonly PropertyDefinition JoinOnlineMeetingUrl = new PropertyDefinition("JoinOnlineMeetingUrl", "calendar:JoinOnlineMeetingUrl");
        public static readonly PropertyDefinition RequiredAttendees = new PropertyDefinition("RequiredAttendees", "calendar:RequiredAttendees");
        public static readonly PropertyDefinition OptionalAttendees = new PropertyDefinition("OptionalAttendees", "calendar:OptionalAttendees");

        private AppointmentSchema()
        {
        }
    }
}
