// Stand-in for the whiteboard host SDK: the room program's pipe request, Galvitia.Service.Data.PipeClientRequest,
// with the constructors the plug-ins call.
using System;

namespace WhiteboardBase
{
    public class PipeClientRequest : Galvitia.Service.Data.PipeClientRequest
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
    }
}
