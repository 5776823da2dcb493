using System;

namespace Galvitia.Automation
{
    /// <summary>
    /// Request received by an <see cref="AutomationServiceBase"/>; the same JSON as Galvitia.Service.Data.PipeClientRequest.
    /// </summary>
    public class PipeRequest
    {
        public Guid RequestId { get; set; }
        public string RequestKey { get; set; }
        public object RequestData { get; set; }
        public bool AttendResponse { get; set; }
    }
}
