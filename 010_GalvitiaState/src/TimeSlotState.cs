/*
 * A start-to-end time span with value equality, a copy-with-changes method, containment and
 * overlap tests, and conversion to DateTimeOffset values that carry the local offset.
 */
using System;

namespace Galvitia.State
{
    public class TimeSlotState
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Computed on each read; negative when EndDate comes before StartDate.
        /// </summary>
        public TimeSpan Duration => EndDate - StartDate;

        public TimeSlotState(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public TimeSlotState With(DateTime? startDate = null, DateTime? endDate = null) 
            => new TimeSlotState(startDate ?? StartDate, endDate ?? EndDate);

        /// <summary>
        /// True only while this slot has not ended, the two slots touch or intersect (bounds
        /// inclusive), and this start is less than a minute after the other's; an earlier start
        /// gives a negative difference and passes. Example: 10:00–11:00 checked against 10:30–11:30
        /// gives −30 minutes, so true; a start of 10:05 against 10:00 gives 5, so false.
        /// </summary>
        public bool Overlap(TimeSlotState timeSlot)
        {
            // false if timeslot is passed
            return this.EndDate >= DateTime.Now &&
                // or if it is not overlapping
                this.StartDate <= timeSlot.EndDate && this.EndDate >= timeSlot.StartDate
                // and not more than a minute
                ? (this.StartDate - timeSlot.StartDate).TotalMinutes < 1 : false;
        }

        public bool IsDuring(DateTime date)
        {
            return this.StartDate <= date && this.EndDate >= date;
        }

        public override string ToString()
        {
            return $"({StartDate.ToString("dd/MM/yyyy HH:mm")} - {EndDate.ToString("dd/MM/yyyy HH:mm")})";
        }

        public override bool Equals(object obj)
        {
            var other = obj as TimeSlotState;

            if (other == null)
                return false;

            return this.StartDate == other.StartDate && this.EndDate == other.EndDate;
        }

        /// <summary>
        /// Combines both dates the same way Equals compares them; unchecked lets the multiplication
        /// wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            return unchecked((StartDate.GetHashCode() * 397) ^ EndDate.GetHashCode());
        }

        /// <summary>
        /// Uses the local zone's offset at each date; a DateTime of Kind Utc makes the constructor
        /// throw unless that offset is zero.
        /// </summary>
        public DateTimeOffset StartDateOffset => new DateTimeOffset(this.StartDate, TimeZoneInfo.Local.GetUtcOffset(this.StartDate));
        public DateTimeOffset EndDateOffset => new DateTimeOffset(this.EndDate, TimeZoneInfo.Local.GetUtcOffset(this.EndDate));
    }
}
