// Stands in for Microsoft.Exchange.WebServices.Data.CalendarView of the EWS Managed API (not served): only the members the room app calls.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class CalendarView
    {
        public CalendarView(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public CalendarView(DateTime startDate, DateTime endDate, int maxItemsReturned) : this(startDate, endDate)
        {
            MaxItemsReturned = maxItemsReturned;
        }

        public DateTime StartDate { get; }

        public DateTime EndDate { get; }

        public int? MaxItemsReturned { get; }

        public PropertySet PropertySet { get; set; }
    }
}
