// Stand-in for the whiteboard host SDK: the answer to a HubRequest.
using System;

namespace WhiteboardBase
{
    public class HubResponse
    {
        public Guid RequestId { get; set; }

        public object ResponseData { get; set; }

        public bool Success { get; set; }
    }
}
