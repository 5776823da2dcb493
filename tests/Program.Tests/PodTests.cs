/*
 * Drives the Pod plug-in from outside through several entry points: JSON requests pushed over a
 * named pipe that PluginHost joins to the plug-in's managers, hub authorization of SignalR
 * negotiations by their UserUniqueId and Subscription headers, a hub served through Startup, an
 * async void permission call, the internal server's discovery toggle, and room settings that fill
 * the app list. The tests share process-wide state (Messenger.Default registrations,
 * PodHub.CurrentUsers, PodInternalServer.Default, AppsService.Default.Apps), so each one undoes
 * its changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using CoreLibraries.Common;
using GarlaNix;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using NamedPipeWrapper;
using Newtonsoft.Json;
using WhiteboardBase;
using Xunit;
using PipeServerResponse = Galvitia.Service.Data.PipeServerResponse;

namespace Program.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel with each other, which these need
    /// because each mutates the shared singletons.
    /// </summary>
    [Collection("Pod")]
    public class PodTests
    {
        private static string PluginFolder => AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public async Task PipeRequests_RelayToMessengerAndUnknownKeysGoUnanswered()
        {
            string relayed = null;
            // The owner object is the key the registration is removed by in finally, so later
            // messages of this name no longer write into this closure.
            var owner = new object();
            Messenger.Default.RegisterAction(owner, "SetSessionStateMessage", (string state) => relayed = state);
            try
            {
                // The "SetSessionState" request with data "Running" is relayed as the
                // SetSessionStateMessage action, so relayed becomes "Running" and the answer
                // reports Success.
                var response = await RequestOverPipeAsync(new PipeClientRequest("SetSessionState", "Running"));
                Assert.True(response.Success);
                Assert.Equal("Running", relayed);

                // An empty key was taken by the Close.* managers before their prefix test was set right.
                response = await RequestOverPipeAsync(new PipeClientRequest("Close."));
                // A key that is only the "Close." prefix with nothing after it is handled by no
                // manager; the pipe still answers, with Success false.
                Assert.False(response.Success);
            }
            finally
            {
                Messenger.Default.UnregisterAction(owner);
            }
        }

        [Fact]
        public void PodAuthorize_RefusesSecondConsoleNegotiationButAdmitsAUser()
        {
            var attribute = new PodAuthorizeAttribute();
            // One Console user, "console-1", is already connected before the negotiations below
            // are judged.
            PodHub.CurrentUsers.Add(new PodUser("c1", "console-1", "Console", "Console", null));
            try
            {
                // A second console under another id is refused while one is connected.
                Assert.False(attribute.AuthorizeHubConnection(null, new Negotiation("console-2", "Console")));
                // The connected console's own id is admitted again, so that console can reconnect.
                Assert.True(attribute.AuthorizeHubConnection(null, new Negotiation("console-1", "Console")));
                // A Free subscription is admitted whatever consoles are connected.
                Assert.True(attribute.AuthorizeHubConnection(null, new Negotiation("phone-1", "Free")));
            }
            finally
            {
                // CurrentUsers is static; leaving the seeded console would make other tests refuse
                // consoles.
                PodHub.CurrentUsers.Clear();
            }
        }

        /// <summary>
        /// Sends a request as the room program does on a pipe joined to the Pod's managers, and reads the answer.
        /// </summary>
        private static async Task<PipeServerResponse> RequestOverPipeAsync(PipeClientRequest request)
        {
            // A fresh name per call keeps this client from reaching a pipe left over from another
            // call.
            var name = "PodTests" + Guid.NewGuid().ToString("N");
            var pipe = new PipeServer(name);
            // The pipe is joined to the managers before Start, so they are attached by the time
            // the client connects.
            PluginHost.Host.JoinPipe(pipe, PluginFolder);
            pipe.Start();
            var client = new NamedPipeClient<string>(name);
            try
            {
                var answer = new TaskCompletionSource<string>();
                // TrySetResult keeps only the first server message; later ones are ignored instead
                // of throwing.
                client.ServerMessage += (connection, message) => answer.TrySetResult(message);
                client.Start();
                // The connection result is not checked here; a failed connection surfaces as the
                // five-second timeout below.
                client.WaitForConnection(TimeSpan.FromSeconds(5));
                client.PushMessage(JsonConvert.SerializeObject(request));
                // Racing the answer against a 5000 ms delay turns a missing reply into a failed
                // assertion instead of a hung test, and Result below then reads an already
                // completed task.
                Assert.Same(answer.Task, await Task.WhenAny(answer.Task, Task.Delay(5000)));
                return JsonConvert.DeserializeObject<PipeServerResponse>(answer.Task.Result);
            }
            finally
            {
                client.Stop();
                pipe.Stop();
                // Removes the Messenger actions registered with this pipe as owner, so handlers do
                // not pile up across calls.
                Messenger.Default.UnregisterAction(pipe);
            }
        }

        /// <summary>
        /// A minimal IRequest for a negotiation that carries only the two headers these tests vary;
        /// every other member returns null.
        /// </summary>
        private class Negotiation : IRequest
        {
            public Negotiation(string uniqueId, string subscription)
            {
                Headers = new Values(new Dictionary<string, string> { { "UserUniqueId", uniqueId }, { "Subscription", subscription } });
            }

            public Uri Url => new Uri("http://127.0.0.1:8034/signalr/negotiate");
            public string LocalPath => "/signalr/negotiate";
            public INameValueCollection QueryString => null;
            public INameValueCollection Headers { get; }
            public IDictionary<string, Microsoft.AspNet.SignalR.Cookie> Cookies => null;
            public IPrincipal User => null;
            public IDictionary<string, object> Environment => null;
            public Task<INameValueCollection> ReadForm() => null;
        }

        private class Values : INameValueCollection
        {
            private readonly Dictionary<string, string> values;

            public Values(Dictionary<string, string> values) => this.values = values;

            public string this[string key] => Get(key);
            public string Get(string key) => values.TryGetValue(key, out var value) ? value : null;
            /// <summary>
            /// A missing key yields a one-element sequence holding null, not an empty sequence.
            /// </summary>
            public IEnumerable<string> GetValues(string key) => new[] { Get(key) };
            public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => values.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => values.GetEnumerator();
        }

        [Fact]
        public async Task PodHub_ServedThroughStartup_TakesAPhoneCall()
        {
            // A free loopback port keeps this server from clashing with other listeners.
            var url = $"http://localhost:{LoopbackServer.FreePort()}";

            string token = null;
            var owner = new object();
            // Captures the token that SetRmsToken relays through the Messenger under
            // "PodSetRmsToken".
            Messenger.Default.RegisterAction(owner, "PodSetRmsToken", (string value) => { token = value; });
            try
            {
                using (Microsoft.Owin.Hosting.WebApp.Start<Startup>(url))
                using (var connection = new Microsoft.AspNet.SignalR.Client.HubConnection(url))
                {
                    // Headers are added before Start because they travel with the negotiation that
                    // the hub's authorization checks.
                    connection.Headers.Add("UserUniqueId", "phone-1");
                    connection.Headers.Add("Subscription", "Free");
                    // The proxy is created before Start so the connection is subscribed to PodHub
                    // when it opens.
                    var hub = connection.CreateHubProxy(nameof(PodHub));
                    await connection.Start();

                    Assert.Contains(PodHub.CurrentUsers, u => u.UniqueId == "phone-1");
                    // The hub method returns true and relays "token-1" to the action registered
                    // above.
                    Assert.True(await hub.Invoke<bool>(nameof(PodHub.SetRmsToken), "token-1"));
                    Assert.Equal("token-1", token);

                    // Another client naming the connected phone's id is refused, whatever subscription it claims.
                    using (var claimed = new Microsoft.AspNet.SignalR.Client.HubConnection(url))
                    {
                        claimed.Headers.Add("UserUniqueId", "phone-1");
                        claimed.Headers.Add("Subscription", "Console");
                        claimed.CreateHubProxy(nameof(PodHub));
                        // Start throws because the negotiation is refused while "phone-1" is
                        // connected.
                        await Assert.ThrowsAnyAsync<Exception>(() => claimed.Start());
                    }
                }
            }
            finally
            {
                Messenger.Default.UnregisterAction(owner);
                PodHub.CurrentUsers.Clear();
            }
        }

        /// <summary>
        /// Records what an async void method hands to its context: its end, and an exception that escaped it.
        /// </summary>
        private class VoidMethodContext : SynchronizationContext
        {
            /// <summary>
            /// Completes with the exception that escaped the method, or null if none did, once the
            /// method reports its end.
            /// </summary>
            public readonly TaskCompletionSource<Exception> Ended = new TaskCompletionSource<Exception>();
            private Exception escaped;

            public override void Post(SendOrPostCallback d, object state)
            {
                // Continuations run inline on the posting thread; an exception an async void
                // method rethrows to its context lands here instead of ending the process.
                try { d(state); }
                catch (Exception ex) { escaped = ex; }
            }

            /// <summary>
            /// An async void method calls OperationCompleted on its captured context when it
            /// finishes, after any exception has been posted.
            /// </summary>
            public override void OperationCompleted() => Ended.TrySetResult(escaped);
        }

        // Ending a OneDrive collaboration removes the link permission; a failed or cancelled request must not escape.
        [Fact]
        public async Task RemoveFilePermission_CancelledRequest_DoesNotEscape()
        {
            var context = new VoidMethodContext();
            var previous = SynchronizationContext.Current;
            // Installed only around the call so the async void method captures it; the previous
            // context is restored at once so nothing else posts into it.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // The token is already cancelled, so the request inside the method ends in
                // cancellation.
                GarlaNix.Services.Utility.RemoveFilePermission("token", new DocumentInfo { Id = "item-1" }, "permission-1", new CancellationToken(true));
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            Assert.Same(context.Ended.Task, await Task.WhenAny(context.Ended.Task, Task.Delay(5000)));
            // Null means no exception reached the context.
            Assert.Null(context.Ended.Task.Result);
        }

        // The room restarts the Pod's server at each whiteboard start; discovery can still be toggled afterwards.
        [Fact]
        public async Task ToggleDiscovery_AfterARestart_StopsAndStartsTheServer()
        {
            var server = PodInternalServer.Default;
            try
            {
                // Two starts in a row, as at two whiteboard starts; the second must leave the
                // server started.
                await server.TryStartAsync();
                await server.TryStartAsync();
                Assert.True(server.IsStarted);

                // ToggleDiscovery with false stops the server, with true starts it again.
                Assert.True((await RequestOverPipeAsync(new PipeClientRequest("ToggleDiscovery", false))).Success);
                Assert.False(server.IsStarted);

                Assert.True((await RequestOverPipeAsync(new PipeClientRequest("ToggleDiscovery", true))).Success);
                Assert.True(server.IsStarted);
            }
            finally
            {
                // Stopped in finally so the shared server is not left running for later tests.
                await server.TryStopAsync();
            }
        }

        // The room's plug-in settings, sent when the whiteboard app starts, fill the Pod menu's app list.
        [Fact]
        public void RoomPodPluginSettings_FillThePodsAppList()
        {
            // The fixed PipeServer.PipeName is used because WhiteboardPipeClient.Default connects
            // by that name, unlike the unique names of RequestOverPipeAsync.
            var pipe = new PipeServer(PipeServer.PipeName);
            PluginHost.Host.JoinPipe(pipe, PluginFolder);
            // As the host does: "AppStarted" goes to the room's client as it connects, which lets the room's requests go.
            pipe.ClientConnected += connection => connection.PushMessage("AppStarted");
            pipe.Start();
            // The current list is kept to be restored in finally.
            var apps = AppsService.Default.Apps;
            var client = Galvitia.Service.WhiteboardPipeClient.Default;
            client.Start();
            try
            {
                client.WaitForConnection(TimeSpan.FromSeconds(5));
                var id = Guid.NewGuid();
                // A fresh Guid as Id lets the poll below tell this test's entry from any earlier
                // one.
                new Galvitia.Service.WhiteboardInteractionService(null).SetPodPluginSettings(true, "1.0", null, new[] { new { Id = id, Name = "Word", Icon = "aWNvbg==" } });
                var deadline = DateTime.Now.AddSeconds(5);
                // The settings travel over the pipe asynchronously, so this polls every 100 ms for
                // up to 5 s; a null list counts as not yet filled.
                while (AppsService.Default.Apps?.Any(a => a.Id == id) != true && DateTime.Now < deadline)
                {
                    System.Threading.Thread.Sleep(100);
                }

                Assert.True(client.IsStarted);
                // Exactly one app means the list was replaced by the sent settings, not appended
                // to.
                var app = Assert.Single(AppsService.Default.Apps);
                Assert.Equal(("Word", "aWNvbg=="), (app.Name, app.Icon));
            }
            finally
            {
                client.Stop();
                pipe.Stop();
                Messenger.Default.UnregisterAction(pipe);
                AppsService.Default.Apps = apps;
            }
        }
    }
}
