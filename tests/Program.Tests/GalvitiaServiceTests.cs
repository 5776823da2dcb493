using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Automation;
using Galvitia.Service;
using Galvitia.Service.Automation;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.State.Enum;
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
        public async Task WhiteboardPipeClient_QueuesUntilAppStartedThenMatchesResponses_InteractionServiceReadsThem()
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

                // The interaction service (the client is started now): the matched answer becomes the meeting state,
                // CanSave falling back to IsLocal; without an answer the caller still gets one, default, state.
                var service = new WhiteboardInteractionService(null);
                var states = new BlockingCollection<WhiteboardMeetingState>();
                service.GetCurrentWhiteboardState(states.Add);
                var stateRequest = JsonConvert.DeserializeObject<PipeClientRequest>(received.Take(new CancellationTokenSource(Wait).Token).Message);
                Assert.Equal("GetCurrentWhiteboardState", stateRequest.RequestKey);
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = request.RequestId, ResponseData = new { CurrentMeeting = new { IsLocal = false, HasData = false } }, Success = true }));
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = stateRequest.RequestId, ResponseData = new { CurrentMeeting = new { IsLocal = true, HasData = true } }, Success = true }));
                Assert.True(states.TryTake(out var state, Wait));
                Assert.True(state.IsLocal && state.HasData && state.CanSave);

                service.GetCurrentWhiteboardState(states.Add);
                Assert.True(states.TryTake(out state, Wait));
                Assert.False(state.IsLocal || state.HasData || state.CanSave);
                Assert.False(states.TryTake(out _, TimeSpan.FromMilliseconds(500)));
            }
            finally
            {
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public async Task PipeWorkerService_WithoutPmcWorkerGivesFalseWithinItsLimit()
        {
            using (var service = new PipeWorkerService())
            {
                var sent = service.TrySendAsync(new PipeKeyMessage("StatsAppStarted", new { MeetingId = "m1" }));

                Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(TimeSpan.FromSeconds(5))));
                Assert.False(await sent);
            }
        }

        [Fact]
        public void MonitoredProcessService_RewritesPathAndParametersBeforeStarting()
        {
            // Stand-ins for chrome.exe and a tool, on the PATH, writing down the arguments they were started with.
            var dir = Path.Combine(Path.GetTempPath(), "GalvitiaServiceTests." + Guid.NewGuid());
            var log = Path.Combine(dir, "args.txt");
            Directory.CreateDirectory(dir);
            foreach (var name in new[] { "chrome.exe", "tool.exe" })
            {
                File.WriteAllText(Path.Combine(dir, name), "#!/bin/sh\necho \"$(basename \"$0\") $@\" >> \"$(dirname \"$0\")/args.txt\"\n");
                Process.Start("chmod", $"+x \"{Path.Combine(dir, name)}\"").WaitForExit();
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            var service = new MonitoredProcessService(new List<string>(), false, 0, new List<ScreenDefinition>());

            // The line the launch wrote, or null. Under Mono, listing the running processes first fails when one of them
            // exits meanwhile (the launch is then not tried nor remembered), so it is asked again. After starting, the
            // service waits for a window on the calling thread, so each launch runs on its own.
            string Launch(string appPath, string parameters, ApplicationType appType = ApplicationType.BROWSER, int tries = 5)
            {
                for (var i = 0; i < tries; i++)
                {
                    var count = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
                    Task.Run(() => service.LaunchedAppAndMonitor(null, appPath, parameters, null, appType: appType));
                    for (var until = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < until; Thread.Sleep(50))
                    {
                        var lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                        if (lines.Length > count)
                            return lines[count];
                    }
                }
                return null;
            }

            try
            {
                Assert.Equal("chrome.exe https://127.0.0.1/meeting --incognito --new-window --kiosk", Launch("https://127.0.0.1/meeting", "--kiosk"));
                Assert.Equal("chrome.exe https://127.0.0.1/conference", Launch("https://127.0.0.1/conference", "", ApplicationType.VC));
                Assert.Equal("tool.exe -a -b", Launch(Path.Combine(dir, "tool.exe") + " -a", "-b"));
                // The same path again within ten seconds is not started again.
                Assert.Null(Launch(Path.Combine(dir, "tool.exe") + " -a", "-b", tries: 1));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                MonitoredProcessService.KeepAliveVideoConferenceMonitoring = false;
                Directory.Delete(dir, true);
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

        // The rule EnumScreenDefinitions applies to what Windows reports: only a small touch display beside the primary is the console.
        [Fact]
        public void ScreenHelper_SmallTouchDisplayBesideThePrimaryIsTheConsole()
        {
            var main = new ScreenDefinition { IsPrimary = true, IsTouchscreen = true, PhysicalSizeInInches = 27 };
            var large = new ScreenDefinition { IsTouchscreen = true, PhysicalSizeInInches = 75 };
            var plain = new ScreenDefinition { PhysicalSizeInInches = 24 };
            var unknown = new ScreenDefinition { IsTouchscreen = true };
            var console = new ScreenDefinition { IsTouchscreen = true, PhysicalSizeInInches = 15 };

            ScreenHelper.AssignScreenTypes(new List<ScreenDefinition> { main, large, plain, unknown, console });

            Assert.Equal(ScreenDefinitionType.Main, main.ScreenType);
            Assert.Equal(ScreenDefinitionType.Console, console.ScreenType);
            Assert.All(new[] { large, plain, unknown }, s => Assert.Equal(ScreenDefinitionType.Extended, s.ScreenType));
        }
    }
}
