using NamedPipeWrapper;
using Newtonsoft.Json;

namespace Galvitia.Service.Data
{
    /// <summary>
    /// A request received on the whiteboard pipe, with the connection it came on so that the
    /// answer goes back to the same client.
    /// </summary>
    public class PipeRequestTrigger
    {
        private readonly NamedPipeConnection<string, string> _connection;

        public PipeRequestTrigger(PipeClientRequest request, NamedPipeConnection<string, string> connection)
        {
            Request = request;
            _connection = connection;
        }

        public PipeClientRequest Request { get; }

        /// <summary>
        /// Answers the request with a successful <see cref="PipeServerResponse"/> carrying <paramref name="responseData"/>.
        /// </summary>
        public void SendResponse(object responseData)
        {
            var response = new PipeServerResponse
            {
                RequestId = Request.RequestId,
                ResponseData = responseData,
                Success = true,
            };

            _connection.PushMessage(JsonConvert.SerializeObject(response, Formatting.None));
        }
    }
}
