// Stands in for Microsoft.Exchange.WebServices.Data.Appointment of the EWS Managed API (not served): only the members the room app calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Appointment : Item
    {
        /// <summary>The properties the callers write, in the order of the EWS CalendarItem schema.</summary>
        private static readonly PropertyDefinition[] Writable = { ItemSchema.Subject, ItemSchema.Body, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.Location, AppointmentSchema.RequiredAttendees, AppointmentSchema.OptionalAttendees };

        public Appointment(ExchangeService service) : base(service)
        {
            Set(AppointmentSchema.RequiredAttendees, new AttendeeCollection());
            Set(AppointmentSchema.OptionalAttendees, new AttendeeCollection());
        }

        public DateTime Start
        {
            get => Get<DateTime>(AppointmentSchema.Start);
            set => Set(AppointmentSchema.Start, value);
        }

        public DateTime End
        {
            get => Get<DateTime>(AppointmentSchema.End);
            set => Set(AppointmentSchema.End, value);
        }

        public string Location
        {
            get => Get<string>(AppointmentSchema.Location);
            set => Set(AppointmentSchema.Location, value);
        }

        public string ICalUid => Get<string>(AppointmentSchema.ICalUid);

        public DateTime? ICalDateTimeStamp => Get<DateTime?>(AppointmentSchema.ICalDateTimeStamp);

        public string TimeZone => Get<string>(AppointmentSchema.TimeZone);

        public TimeSpan Duration => Get<TimeSpan>(AppointmentSchema.Duration);

        public EmailAddress Organizer => Get<EmailAddress>(AppointmentSchema.Organizer);

        public bool IsAllDayEvent => Get<bool>(AppointmentSchema.IsAllDayEvent);

        public bool IsRecurring => Get<bool>(AppointmentSchema.IsRecurring);

        public bool IsMeeting => Get<bool>(AppointmentSchema.IsMeeting);

        public bool IsCancelled => Get<bool>(AppointmentSchema.IsCancelled);

        public bool IsOnlineMeeting => Get<bool>(AppointmentSchema.IsOnlineMeeting);

        public string JoinOnlineMeetingUrl => Get<string>(AppointmentSchema.JoinOnlineMeetingUrl);

        public AttendeeCollection RequiredAttendees => Get<AttendeeCollection>(AppointmentSchema.RequiredAttendees);

        public AttendeeCollection OptionalAttendees => Get<AttendeeCollection>(AppointmentSchema.OptionalAttendees);

        public static new Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return service.BindToItem<Appointment>(id, propertySet);
        }

        public void Save(FolderId destinationFolderId, SendInvitationsMode sendInvitationsMode)
        {
            Service.CreateItem(this, destinationFolderId, sendInvitationsMode);
        }

        public void Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendInvitationsOrCancellationsMode)
        {
            Service.UpdateItem(this, conflictResolutionMode, sendInvitationsOrCancellationsMode);
        }

        public void Delete(DeleteMode deleteMode)
        {
            Service.DeleteItem(Id, deleteMode);
        }

        /// <summary>
        /// A new appointment sends every property it holds (attendee lists when not empty), a bound
        /// one only those set since it was loaded.
        /// </summary>
        internal IEnumerable<KeyValuePair<PropertyDefinition, object>> Changes(bool isNew)
        {
            foreach (var property in Writable)
            {
                if (TryGetProperty(property, out var value) && value != null && (isNew ? !(value is AttendeeCollection attendees) || attendees.Any() : IsChanged(property)))
                {
                    yield return new KeyValuePair<PropertyDefinition, object>(property, value);
                }
            }
        }
    }
}
