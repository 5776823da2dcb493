// Stand-in for the whiteboard host SDK: the pipe request of the room program, with the fields
// Galvitia.Service.Data.PipeClientRequest writes on the wire.
using System;

namespace WhiteboardBase
{
    public class PipeClientRequest
    {
        public PipeClientRequest()
        {
            RequestId = Guid.NewGuid();
        }

        public PipeClientRequest(string requestKey) : this()
        {
            RequestKey = requestKey;
        }

        public PipeClientRequest(string requestKey, object requestData) : this(requestKey)
        {
            RequestData = requestData;
        }

        public Guid RequestId { get; set; }

        public string RequestKey { get; set; }

        public object RequestData { get; set; }

        public bool AttendResponse { get; set; }
    }
}
