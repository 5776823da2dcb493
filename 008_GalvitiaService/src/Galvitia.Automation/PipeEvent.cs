namespace Galvitia.Automation
{
    /// <summary>
    /// Event pushed by an <see cref="AutomationServiceBase"/> to its clients; the same JSON as Galvitia.Service.Data.PipeServerEvent.
    /// </summary>
    public class PipeEvent
    {
        public string EventKey { get; set; }
        public object EventData { get; set; }
    }
}
