using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Automation;
using Galvitia.Service;
using Galvitia.Service.Automation;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using NamedPipeWrapper;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests
{
    public class GalvitiaServiceTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// An automation helper as 013 builds one: private [RequestKey] handlers returning Task&lt;bool&gt;.
        /// </summary>
        private class EchoAutomationService : AutomationServiceBase
        {
            public EchoAutomationService(string pipeName) : base(pipeName)
            {
            }

            public (string Name, bool On)? Received { get; private set; }

            [RequestKey("Toggle")]
            private Task<bool> ToggleAsync(ToggleData data)
            {
                Received = (data.Name, data.On);
                return Task.FromResult(data.On);
            }

            [RequestKey("Fail")]
            private Task<bool> FailAsync(string value)
            {
                throw new InvalidOperationException(value);
            }

            public class ToggleData
            {
                public string Name { get; set; }
                public bool On { get; set; }
            }
        }

        private static NamedPipeClient<string> StartClient(string pipeName)
        {
            var client = new NamedPipeClient<string>(pipeName);
            client.Start();
            client.WaitForConnection(Wait);
            return client;
        }

        [Fact]
        public async Task AutomationService_DispatchesRequestKeyAndAnswersTheRequestId()
        {
            var pipeName = "GalvitiaServiceTests." + Guid.NewGuid();
            using (var service = new EchoAutomationService(pipeName))
            {
                var client = StartClient(pipeName);
                try
                {
                    var response = await client.SendPipeClientRequestAsync(new PipeClientRequest
                    {
                        RequestKey = "Toggle",
                        RequestData = new { Name = "DISPLAY1", On = true },
                        AttendResponse = true
                    }, Wait);

                    Assert.True(response.Success);
                    Assert.True(response.ResponseData == true);
                    Assert.Equal(("DISPLAY1", true), service.Received);

                    // A handler that throws, and a key nobody handles, are answered as failed.
                    var failed = await client.SendPipeClientRequestAsync(new PipeClientRequest { RequestKey = "Fail", RequestData = "x", AttendResponse = true }, Wait);
                    var unknown = await client.SendPipeClientRequestAsync(new PipeClientRequest { RequestKey = "Unknown", AttendResponse = true }, Wait);
                    Assert.False(failed.Success);
                    Assert.NotEqual(Guid.Empty, failed.RequestId);
                    Assert.False(unknown.Success);
                }
                finally
                {
                    client.Stop();
                }
            }
        }

        [Fact]
        public async Task SendPipeClientRequest_WithoutAnswerTimesOutAsFailed()
        {
            var pipeName = "GalvitiaServiceTests." + Guid.NewGuid();
            var server = new NamedPipeServer<string>(pipeName);
            var received = new TaskCompletionSource<string>();
            server.ClientMessage += (connection, message) => received.TrySetResult(message);
            server.Start();
            var client = StartClient(pipeName);
            try
            {
                var started = DateTime.UtcNow;
                var response = await client.SendPipeClientRequestAsync(new PipeClientRequest { RequestKey = "Initialize", AttendResponse = true }, TimeSpan.FromMilliseconds(500));

                Assert.False(response.Success);
                Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(450));
                Assert.Equal("Initialize", JsonConvert.DeserializeObject<PipeClientRequest>(await received.Task).RequestKey);
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void PipeRequestTrigger_AnswersOnTheConnectionTheRequestCameOn()
        {
            var pipeName = "GalvitiaServiceTests." + Guid.NewGuid();
            var server = new NamedPipeServer<string>(pipeName);
            var answers = new BlockingCollection<string>();
            var connected = new ManualResetEventSlim();
            server.ClientMessage += (connection, message) => answers.Add(message);
            server.ClientConnected += connection => connected.Set();
            server.Start();
            var client = StartClient(pipeName);
            connected.Wait(Wait);
            try
            {
                // The whiteboard (the server) asks; the room program answers through the trigger.
                var request = new PipeClientRequest { RequestId = Guid.NewGuid(), RequestKey = "GetUserCardVisible", AttendResponse = true };
                client.ServerMessage += (connection, message) =>
                    new PipeRequestTrigger(JsonConvert.DeserializeObject<PipeClientRequest>(message), connection).SendResponse(new { Visible = true });
                server.PushMessage(JsonConvert.SerializeObject(request));

                Assert.True(answers.TryTake(out var answer, Wait));
                var response = JsonConvert.DeserializeObject<PipeServerResponse>(answer);
                Assert.Equal(request.RequestId, response.RequestId);
                Assert.True(response.Success);
                Assert.True((bool)response.ResponseData.Visible);
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public async Task WhiteboardPipeClient_QueuesUntilAppStartedThenMatchesResponses()
        {
            var server = new NamedPipeServer<string>("WhiteboardPipeServer");
            var received = new BlockingCollection<(NamedPipeConnection<string, string> Connection, string Message)>();
            var connected = new ManualResetEventSlim();
            server.ClientMessage += (connection, message) => received.Add((connection, message));
            server.ClientConnected += connection => connected.Set();
            server.Start();
            var client = WhiteboardPipeClient.Default;
            client.Start();
            try
            {
                connected.Wait(Wait);
                client.TrySendMessage("ShowWhiteboard:True");
                var answered = new TaskCompletionSource<PipeServerResponse>();
                client.TrySendRequest("GetCloudConnections", null, r => answered.TrySetResult(r));

                Assert.False(received.TryTake(out _, TimeSpan.FromMilliseconds(500)));
                Assert.False(client.IsStarted);

                server.PushMessage("AppStarted");
                var messages = new[] { received.Take(new CancellationTokenSource(Wait).Token), received.Take(new CancellationTokenSource(Wait).Token) };
                var plain = Array.Find(messages, m => !m.Message.StartsWith("{"));
                var request = JsonConvert.DeserializeObject<PipeClientRequest>(Array.Find(messages, m => m.Message.StartsWith("{")).Message);
                Assert.Equal("ShowWhiteboard:True", plain.Message);
                Assert.Equal("GetCloudConnections", request.RequestKey);
                Assert.True(request.AttendResponse);

                // An answer to another request is ignored; the one with the same RequestId is taken.
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = Guid.NewGuid(), ResponseData = new { DropBox = false }, Success = true }));
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = request.RequestId, ResponseData = new { DropBox = true }, Success = true }));
                Assert.Same(answered.Task, await Task.WhenAny(answered.Task, Task.Delay(Wait)));
                Assert.True((bool)(await answered.Task).ResponseData.DropBox);
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        // ZoomAutomation holds WPF windows in its fields, so Mono cannot load it; its CanHandle is not run here.
        [Theory]
        [InlineData("teams", @"C:\Users\room\AppData\Local\Microsoft\Teams\current\Teams.exe", "", true)]
        [InlineData("teams", "chrome.exe", "https://teams.microsoft.com/l/meetup-join/19%3ameeting", true)]
        [InlineData("teams", "chrome.exe", "https://meet.google.com/abc-defg-hij", false)]
        [InlineData("webex", "chrome.exe", "https://acme.webex.com/meet/ann", true)]
        [InlineData("webex", "chrome.exe", "https://zoom.us/j/123", false)]
        [InlineData("meet", "https://meet.google.com/abc-defg-hij", "", true)]
        [InlineData("meet", "chrome.exe", "https://teams.microsoft.com/l/meetup-join", false)]
        [InlineData("gotomeeting", "chrome.exe", "https://global.GoToMeeting.com/join/123", true)]
        [InlineData("gotomeeting", "chrome.exe", "https://whereby.com/room", false)]
        public void Automation_CanHandleItsOwnMeetingLinksOnly(string automation, string path, string parameters, bool expected)
        {
            Func<string, string, bool> canHandle = automation switch
            {
                "teams" => TeamsAutomation.Default.CanHandle,
                "webex" => WebexAutomation.Default.CanHandle,
                "meet" => GoogleMeetAutomation.Default.CanHandle,
                _ => GoToMeetingAutomation.Default.CanHandle,
            };

            Assert.Equal(expected, canHandle(path, parameters));
        }
    }
}
