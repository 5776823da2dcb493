using System.Collections.Generic;
using Microsoft.Graph;

namespace Galvitia.Microsoft.Data
{
    /// <summary>
    /// A room calendar event with the invitation mails it came with (their conversation id and body).
    /// </summary>
    public class EventBatch
    {
        public Event Event { get; set; }

        public IList<Message> Messages { get; set; }
    }
}
