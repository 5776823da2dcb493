/*
 * Sends commands and requests to the whiteboard process over a named pipe, holding them back until
 * the server says it has started. The shared Default instance watches server messages: any message
 * marks it initialized, and "AppStarted" marks it started and raises OnStarted once. Sends made
 * before that wait as one-shot OnStarted handlers and go out when it fires. Requests carry a new
 * Guid, and a reply is matched by finding that Guid in a server message.
 */
using Newtonsoft.Json;
using NamedPipeWrapper;
using CoreLibraries.Extensions;
using System;
using System.Threading.Tasks;
using Galvitia.Service.Data;
using Galvitia.Core;

namespace Galvitia.Service
{
    public class WhiteboardPipeClient : NamedPipeClient<string>
    {
        private const string _name = "WhiteboardPipeServer";

        private JsonSerializerSettings _defaultSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        /// <summary>
        /// Lazy builds one shared instance on first use of Default. Only this setup attaches the
        /// handler that sets IsInitialized and IsStarted, since both have private setters.
        /// </summary>
        private static readonly Lazy<WhiteboardPipeClient> defaultInstance = new Lazy<WhiteboardPipeClient>(() =>
        {
            var client = new WhiteboardPipeClient
            {
                AutoReconnect = true,
            };

            client.Disconnected += (_) =>
            {
                Logger.WarnWhiteboard("Pipe disconnected");
            };

            // Declared before assignment so the lambda can unsubscribe itself. Once "AppStarted"
            // arrives it is removed, so later messages no longer raise OnInitialized, and nothing
            // here sets IsStarted back to false.
            ConnectionMessageEventHandler<string, string> onServerMessage = null;
            onServerMessage = (connection, message) =>
            {
                try
                {
                    // Every message before "AppStarted" raises OnInitialized again, not just the
                    // first.
                    client.IsInitialized = true;
                    client.OnInitialized?.Invoke(client, EventArgs.Empty);

                    if (message == "AppStarted")
                    {
                        client.ServerMessage -= onServerMessage;
                        client.IsStarted = true;
                        client.OnStarted?.Invoke(client, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorWhiteboard(ex, "Initialize.onServerMessage");
                }
            };
            client.ServerMessage += onServerMessage;

            client.Error += (ex) =>
            {
                Logger.WarnWhiteboard($"Pipe error: {ex.Message}");
            };

            return client;
        });

        public event EventHandler OnStarted;

        public event EventHandler OnInitialized;

        public static WhiteboardPipeClient Default => defaultInstance.Value;

        public WhiteboardPipeClient() : base(_name)
        {
        }

        public bool IsInitialized { get; private set; }

        public bool IsStarted { get; private set; }

        public void TrySendMessage(string message)
        {
            // Fire-and-forget: the send is not awaited and has no reply handling. Before start,
            // each message waits in its own handler, and OnStarted calls handlers in subscription
            // order, so waiting messages leave in the order they were sent.
            if (IsStarted == true)
                TrySendPipeCommandAsync(message, null);
            else
            {
                EventHandler onStarted = null;
                onStarted = (sx, ex) =>
                {
                    OnStarted -= onStarted;
                    TrySendPipeCommandAsync(message, null);
                };
                OnStarted += onStarted;
            }
        }

        public void TrySendRequest(string requestKey, object requestData = null, Action<PipeServerResponse> successCallback = null, Action<Exception> errorCallback = null)
        {
            // AttendResponse is true only when a success callback is given. With
            // NullValueHandling.Ignore, a null RequestData is left out of the JSON.
            var request = new PipeClientRequest()
            {
                RequestId = Guid.NewGuid(),
                RequestKey = requestKey,
                RequestData = requestData,
                AttendResponse = successCallback != null,
            };

            var command = JsonConvert.SerializeObject(request, Formatting.None, _defaultSerializerSettings);

            Func<string, bool> innerResponseCallback = null;
            if (successCallback != null)
            {
                innerResponseCallback = (response) =>
                {
                    try
                    {
                        // A message belongs to this request if it contains the request Guid text
                        // after its first character, ignoring case. Other messages return false
                        // and are left to other waiters.
                        if (response?.IndexOf(request.RequestId.ToString(), StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            var serverResponse = JsonConvert.DeserializeObject<PipeServerResponse>(response);
                            // A reply whose Success is not true throws into the catch and returns
                            // false, as does a success callback that throws. Either way the
                            // waiting send sees no match and waits out its timeout.
                            if (serverResponse.Success == true)
                                successCallback?.Invoke(serverResponse);
                            else
                                throw new Exception($"Error executing {requestKey} request");
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorWhiteboard(ex, $"{nameof(TrySendRequest)}.{nameof(innerResponseCallback)}");
                    }

                    return false;
                };
            }

            if (IsStarted == true)
                TrySendPipeCommandAsync(command, innerResponseCallback, errorCallback);
            else
            {
                EventHandler onStarted = null;
                // An async void handler; the awaited send catches its own failures, so they do not
                // escape the event.
                onStarted = async (sx, ex) =>
                {
                    OnStarted -= onStarted;
                    await TrySendPipeCommandAsync(command, innerResponseCallback, errorCallback);
                };
                OnStarted += onStarted;
            }
        }

        private async ValueTask TrySendPipeCommandAsync(string command, Func<string, bool> successCallback = null, Action<Exception> errorCallback = null)
        {
            ConnectionMessageEventHandler<string, string> callback = null;
            TaskCompletionSource<bool> tcs = null;

            try
            {
                if (successCallback != null)
                {
                    // RunContinuationsAsynchronously keeps the awaiting code from running inline
                    // on the pipe's message thread inside TrySetResult.
                    tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                    callback = (sx, response) =>
                    {
                        try
                        {
                            if (successCallback?.Invoke(response) == true)
                            {
                                Logger.DebugWhiteboard("Whiteboard response: " + response);
                                tcs.TrySetResult(true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorWhiteboard(ex, "TrySendPipeCommandAsync.Callback");
                        }
                    };

                    // Subscribed before PushMessage so a fast reply can't arrive before anyone
                    // listens. Every server message during the wait goes through this callback, so
                    // concurrent requests each see all replies and filter by their own Guid.
                    ServerMessage += callback;
                }

                Logger.DebugWhiteboard($"Pod sent: {command}");
                PushMessage(command);

                if (successCallback != null)
                    await tcs.Task.WithTimeout(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex)
            {
                // Failures from PushMessage or the wait are logged and passed to errorCallback. An
                // errorCallback that throws is logged too, so nothing leaves this method.
                Logger.ErrorWhiteboard(ex, $"Error while sending data through pipe ({command})");
                tcs?.TrySetResult(false);
                try { errorCallback?.Invoke(ex); } catch (Exception ix) { Logger.ErrorWhiteboard(ix, $"{nameof(TrySendPipeCommandAsync)}.{nameof(errorCallback)}"); }
            }
            finally
            {
                // Unsubscribed in finally, so each send's callback is removed whether it matched,
                // failed or timed out.
                if (callback != null)
                    ServerMessage -= callback;
            }
        }
    }
}
