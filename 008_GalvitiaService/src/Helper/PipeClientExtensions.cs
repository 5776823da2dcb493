using System;
using System.Threading.Tasks;
using NamedPipeWrapper;
using Newtonsoft.Json;
using Galvitia.Service.Data;

namespace Galvitia.Service.Helper
{
    public static class PipeClientExtensions
    {
        /// <summary>
        /// Sends the request as JSON. When it attends a response, waits for the
        /// <see cref="PipeServerResponse"/> with the same RequestId; without an answer in time
        /// (or when no answer is attended) the result has Success false.
        /// </summary>
        public static async Task<PipeServerResponse> SendPipeClientRequestAsync(this NamedPipeClient<string> client, PipeClientRequest request, TimeSpan timeout)
        {
            if (request.RequestId == Guid.Empty)
                request.RequestId = Guid.NewGuid();

            var noResponse = new PipeServerResponse { RequestId = request.RequestId, Success = false };
            var tcs = new TaskCompletionSource<PipeServerResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            var requestId = $"\"{request.RequestId}\"";
            ConnectionMessageEventHandler<string, string> onMessage = (connection, message) =>
            {
                try
                {
                    if (message?.Contains(requestId) == true && message.IndexOf("\"EventKey\"", StringComparison.OrdinalIgnoreCase) < 0)
                        tcs.TrySetResult(JsonConvert.DeserializeObject<PipeServerResponse>(message));
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            };

            if (request.AttendResponse)
                client.ServerMessage += onMessage;
            try
            {
                client.PushMessage(JsonConvert.SerializeObject(request, Formatting.None));
                if (!request.AttendResponse)
                    return noResponse;

                var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeout)).ConfigureAwait(false);
                return completed == tcs.Task ? await tcs.Task.ConfigureAwait(false) : noResponse;
            }
            finally
            {
                client.ServerMessage -= onMessage;
            }
        }
    }
}
