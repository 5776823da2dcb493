/*
 * Carries a pipe request: an id, a key, an untyped payload and the AttendResponse flag.
 */
using System;

namespace Galvitia.Service.Data
{
    public class PipeClientRequest
    {
        public Guid RequestId { get; set; }
        public string RequestKey { get; set; }
        public object RequestData { get; set; }
        public bool AttendResponse { get; set; }
    }
}
