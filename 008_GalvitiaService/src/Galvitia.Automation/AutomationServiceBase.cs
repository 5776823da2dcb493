using NamedPipeWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galvitia.Service.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Galvitia.Automation
{
    /// <summary>
    /// A pipe server that answers each JSON <see cref="PipeRequest"/> with the subclass's private method
    /// marked with the request's <see cref="RequestKeyAttribute"/>: RequestData becomes the method's
    /// parameter, and the bool it returns is sent back as a PipeServerResponse when AttendResponse is set.
    /// </summary>
    public abstract class AutomationServiceBase : IDisposable
    {
        protected readonly NamedPipeServer<string> pipeServer;

        private readonly Dictionary<string, MethodInfo> handlers;

        protected AutomationServiceBase(string pipeName)
        {
            handlers = GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(m => m.GetCustomAttribute<RequestKeyAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<RequestKeyAttribute>().Key);

            pipeServer = new NamedPipeServer<string>(pipeName);
            pipeServer.ClientMessage += PipeServer_ClientMessage;
            pipeServer.Start();
        }

        public event EventHandler Disposed;

        public void Dispose()
        {
            pipeServer.ClientMessage -= PipeServer_ClientMessage;
            pipeServer.Stop();
            Disposed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An unknown key, bad RequestData or a failing handler is answered with Success false.
        /// </summary>
        private async void PipeServer_ClientMessage(NamedPipeConnection<string, string> connection, string message)
        {
            PipeRequest request = null;
            var response = new PipeServerResponse();
            try
            {
                request = JsonConvert.DeserializeObject<PipeRequest>(message);
                response.RequestId = request.RequestId;
                if (handlers.TryGetValue(request.RequestKey ?? "", out MethodInfo handler))
                {
                    var parameters = handler.GetParameters();
                    var args = parameters.Length == 0
                        ? new object[0]
                        : new[] { request.RequestData == null ? null : JToken.FromObject(request.RequestData).ToObject(parameters[0].ParameterType) };
                    response.ResponseData = await (Task<bool>)handler.Invoke(this, args);
                    response.Success = true;
                }
            }
            catch (Exception)
            {
                response.Success = false;
            }

            if (request?.AttendResponse == true)
                connection.PushMessage(JsonConvert.SerializeObject(response));
        }
    }
}
