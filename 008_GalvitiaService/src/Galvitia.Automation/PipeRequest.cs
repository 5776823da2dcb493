using Galvitia.Service.Data;

namespace Galvitia.Automation
{
    /// <summary>
    /// Request sent to an automation service; the same message as the room program's PipeClientRequest.
    /// </summary>
    public class PipeRequest : PipeClientRequest
    {
    }
}
