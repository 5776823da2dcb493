using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using NamedPipeWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galvitia.Core;

namespace Galvitia.Automation
{
    /// <summary>
    /// A pipe server that hands each <see cref="PipeRequest"/> to the method marked with its
    /// <see cref="RequestKeyAttribute"/> and, when the request attends a response, answers
    /// {RequestId, ResponseData, Success} with the method's bool result.
    /// </summary>
    public abstract class AutomationServiceBase : IDisposable
    {
        protected readonly NamedPipeServer<string> pipeServer;
        private readonly Dictionary<string, MethodInfo> _handlers;
        private bool _disposed;

        public event EventHandler Disposed;

        protected AutomationServiceBase(string pipeName)
        {
            // Handlers are collected once from the runtime type, private ones included.
            // ToDictionary throws ArgumentException during construction if two methods share a
            // key.
            _handlers = GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => new { Method = m, Attribute = m.GetCustomAttribute<RequestKeyAttribute>() })
                .Where(h => h.Attribute != null)
                .ToDictionary(h => h.Attribute.Key, h => h.Method);

            pipeServer = new NamedPipeServer<string>(pipeName);
            pipeServer.ClientMessage += OnClientMessage;
            pipeServer.Start();
        }

        private async void OnClientMessage(NamedPipeConnection<string, string> connection, string message)
        {
            PipeRequest request = null;
            object responseData = null;
            var success = false;
            try
            {
                request = JsonConvert.DeserializeObject<PipeRequest>(message);
                // An unknown or missing key is only logged. If a response is attended, it still
                // goes out, with Success false and no data.
                if (request?.RequestKey == null || !_handlers.TryGetValue(request.RequestKey, out var method))
                {
                    Logger.Warn($"No handler for pipe request {request?.RequestKey}");
                }
                else
                {
                    var parameters = method.GetParameters();
                    // Every parameter receives the same RequestData, so a handler effectively
                    // takes a single argument.
                    var arguments = parameters.Select(p => ToParameter(request.RequestData, p.ParameterType)).ToArray();
                    // Exceptions thrown by the handler arrive wrapped in
                    // TargetInvocationException; the catch logs them and leaves success false.
                    var result = method.Invoke(this, arguments);
                    // A Task<bool> result is awaited, so the reply carries the bool; any other
                    // result is sent as it is.
                    responseData = result is Task<bool> task ? await task : result;
                    success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Pipe request {request?.RequestKey}");
            }

            // A reply is sent even after a failure, so the caller is not left waiting. A message
            // that fails to deserialize gets no reply, because the request stays null.
            if (request?.AttendResponse == true)
            {
                connection.PushMessage(JsonConvert.SerializeObject(new { request.RequestId, ResponseData = responseData, Success = success }));
            }
        }

        private static object ToParameter(object requestData, Type type)
        {
            // JSON-deserialized RequestData arrives as a JToken and converts directly.
            if (requestData is JToken token)
                return token.ToObject(type);
            // Null data becomes the type's default for value types, for example false or 0.
            if (requestData == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;

            return JToken.FromObject(requestData).ToObject(type);
        }

        public virtual void Dispose()
        {
            // A repeated Dispose does nothing, so the pipe is stopped and Disposed is raised only
            // once.
            if (_disposed)
                return;

            _disposed = true;
            pipeServer.Stop();
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }
}
