// Stand-in for the whiteboard host SDK: the host's "WhiteboardPipeServer" pipe to the room program. A JSON
// PipeClientRequest goes to the first request manager that can apply it and is answered with a PipeServerResponse;
// any other text goes to the first pipe command that can apply it. SendMessage writes to every connected client;
// ClientConnected tells of each client as it connects.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CoreLibraries.Common;
using CoreLibraries.Logging;
using Galvitia.Service.Data;
using NamedPipeWrapper;
using Newtonsoft.Json;

namespace WhiteboardBase
{
    public class PipeServer
    {
        public const string PipeName = "WhiteboardPipeServer";

        private static readonly Lazy<PipeServer> defaultInstance = new Lazy<PipeServer>(() => new PipeServer(PipeName));

        private readonly NamedPipeServer<string> server;
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<PipeServerResponse>> pending = new ConcurrentDictionary<Guid, TaskCompletionSource<PipeServerResponse>>();

        public PipeServer(string pipeName)
        {
            server = new NamedPipeServer<string>(pipeName);
            server.ClientMessage += OnClientMessage;
        }

        public static PipeServer Default => defaultInstance.Value;

        public List<IPipeCommand> Commands { get; } = new List<IPipeCommand>();

        public List<IPipeClientRequestManager> RequestManagers { get; } = new List<IPipeClientRequestManager>();

        public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Raised for each client as it connects, before its messages are read.
        /// </summary>
        public event ConnectionEventHandler<string, string> ClientConnected
        {
            add => server.ClientConnected += value;
            remove => server.ClientConnected -= value;
        }

        public void Start() => server.Start();

        public void Stop() => server.Stop();

        public void SendMessage(string message) => server.PushMessage(message);

        /// <summary>
        /// Sends a request to the room program and waits for the response with its RequestId.
        /// </summary>
        public async Task<T> TrySendAndWaitResponseAsync<T>(PipeClientRequest request)
        {
            var tcs = new TaskCompletionSource<PipeServerResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[request.RequestId] = tcs;
            try
            {
                request.AttendResponse = true;
                SendMessage(JsonConvert.SerializeObject(request));
                if (await Task.WhenAny(tcs.Task, Task.Delay(ResponseTimeout)).ConfigureAwait(false) != tcs.Task)
                {
                    throw new TimeoutException($"No response to {request.RequestKey}");
                }

                return ((object)tcs.Task.Result.ResponseData).SerializeTo<T>();
            }
            finally
            {
                pending.TryRemove(request.RequestId, out _);
            }
        }

        private async void OnClientMessage(NamedPipeConnection<string, string> connection, string message)
        {
            try
            {
                if (message.StartsWith("{") && message.IndexOf("\"RequestId\"", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    if (message.IndexOf("\"RequestKey\"", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        var response = JsonConvert.DeserializeObject<PipeServerResponse>(message);
                        if (pending.TryGetValue(response.RequestId, out var waiting))
                        {
                            waiting.TrySetResult(response);
                        }

                        return;
                    }

                    var request = JsonConvert.DeserializeObject<PipeClientRequest>(message);
                    var manager = RequestManagers.FirstOrDefault(m => m.CanApply(request));
                    var answer = new PipeServerResponse { RequestId = request.RequestId };
                    if (manager != null)
                    {
                        try
                        {
                            answer.ResponseData = await manager.RunAsync(connection, request).ConfigureAwait(false);
                            answer.Success = true;
                        }
                        catch (Exception ex)
                        {
                            ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                        }
                    }

                    connection.PushMessage(JsonConvert.SerializeObject(answer));
                    return;
                }

                Commands.FirstOrDefault(c => c.CanApply(message))?.TryApply(connection, message);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }
    }
}
