namespace Galvitia.Service.Data
{
    /// <summary>
    /// Event pushed by a pipe server without a request; the same JSON as Galvitia.Automation.PipeEvent.
    /// </summary>
    public class PipeServerEvent
    {
        public string EventKey { get; set; }
        public object EventData { get; set; }
    }
}
