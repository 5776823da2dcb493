// Stand-in for the whiteboard host SDK: a request exchanged with Pod clients.
using System;

namespace WhiteboardBase
{
    public class HubRequest
    {
        public HubRequest()
        {
            RequestId = Guid.NewGuid();
        }

        public HubRequest(string requestKey, object requestData = null) : this()
        {
            RequestKey = requestKey;
            RequestData = requestData;
        }

        public Guid RequestId { get; set; }

        public string RequestKey { get; set; }

        public object RequestData { get; set; }

        public bool AttendResponse { get; set; } = true;
    }
}
