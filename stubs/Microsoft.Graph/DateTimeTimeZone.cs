// Stands in for Microsoft.Graph.DateTimeTimeZone (Graph v4 model): the date as Graph sends it, as text.
namespace Microsoft.Graph
{
    public class DateTimeTimeZone
    {
        public string DateTime { get; set; }
        public string TimeZone { get; set; }
    }
}
