namespace Galvitia.Automation
{
    /// <summary>
    /// Event pushed by an automation service to its clients, read by the room program as PipeServerEvent.
    /// </summary>
    public class PipeEvent
    {
        public string EventKey { get; set; }
        public object EventData { get; set; }
    }
}
