// Stand-in for the whiteboard host SDK: the answer on the pipe, with the fields Galvitia.Service.Data.PipeServerResponse reads.
using System;

namespace WhiteboardBase
{
    public class PipeServerResponse
    {
        public Guid RequestId { get; set; }

        public object ResponseData { get; set; }

        public bool Success { get; set; }
    }
}
