using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Service;
using Galvitia.Service.Automation;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using NamedPipeWrapper;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Runs the service pieces against a real named pipe, real child processes and real files, so
    /// most waits are bounded by Wait rather than being instant.
    /// </summary>
    public class GalvitiaServiceTests
    {
        /// <summary>
        /// Upper bound for every blocking wait, so a hang fails the test instead of stalling the
        /// run.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task WhiteboardPipeClient_QueuesUntilAppStartedThenMatchesResponses_InteractionServiceReadsThem()
        {
            // The test answers as the whiteboard side of the pipe that
            // WhiteboardPipeClient.Default connects to.
            var server = new NamedPipeServer<string>("WhiteboardPipeServer");
            // Each message is kept with its connection so that answers go back on the same
            // connection.
            var received = new BlockingCollection<(NamedPipeConnection<string, string> Connection, string Message)>();
            var connected = new ManualResetEventSlim();
            // Handlers are attached before Start so that no early connection or message is missed.
            server.ClientMessage += (connection, message) => received.Add((connection, message));
            server.ClientConnected += connection => connected.Set();
            server.Start();
            var client = WhiteboardPipeClient.Default;
            client.Start();
            try
            {
                // The result is ignored; a missed connection shows up later as a Take that is
                // cancelled after Wait.
                connected.Wait(Wait);
                client.TrySendMessage("ShowWhiteboard:True");
                var answered = new TaskCompletionSource<PipeServerResponse>();
                client.TrySendRequest("GetCloudConnections", null, r => answered.TrySetResult(r));

                // Before AppStarted nothing may reach the server, so an empty 500 ms window and a
                // not-started client are expected.
                Assert.False(received.TryTake(out _, TimeSpan.FromMilliseconds(500)));
                Assert.False(client.IsStarted);

                // AppStarted releases both queued messages. They may arrive in either order, so
                // they are told apart by a leading "{" rather than by position.
                server.PushMessage("AppStarted");
                // Each Take gets its own Wait-long token and throws OperationCanceledException if
                // nothing comes.
                var messages = new[] { received.Take(new CancellationTokenSource(Wait).Token), received.Take(new CancellationTokenSource(Wait).Token) };
                var plain = Array.Find(messages, m => !m.Message.StartsWith("{"));
                var request = JsonConvert.DeserializeObject<PipeClientRequest>(Array.Find(messages, m => m.Message.StartsWith("{")).Message);
                Assert.Equal("ShowWhiteboard:True", plain.Message);
                Assert.Equal("GetCloudConnections", request.RequestKey);
                // A callback was passed, so the request asks for an answer.
                Assert.True(request.AttendResponse);

                // An answer to another request is ignored; the one with the same RequestId is taken.
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = Guid.NewGuid(), ResponseData = new { DropBox = false }, Success = true }));
                // There is one connection only, so both answers travel on the connection that
                // brought the plain message.
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = request.RequestId, ResponseData = new { DropBox = true }, Success = true }));
                // WhenAny with a delay makes a callback that never fires fail after Wait instead
                // of hanging.
                Assert.Same(answered.Task, await Task.WhenAny(answered.Task, Task.Delay(Wait)));
                // The earlier answer carried false, so true shows that only the matching RequestId
                // reached the callback.
                Assert.True((bool)(await answered.Task).ResponseData.DropBox);

                // The interaction service (the client is started now): the matched answer becomes the meeting state,
                // CanSave falling back to IsLocal; without an answer the caller still gets one, default, state.
                var service = new WhiteboardInteractionService(null);
                // A blocking collection, as the callback may come from the pipe's own thread.
                var states = new BlockingCollection<WhiteboardMeetingState>();
                service.GetCurrentWhiteboardState(states.Add);
                var stateRequest = JsonConvert.DeserializeObject<PipeClientRequest>(received.Take(new CancellationTokenSource(Wait).Token).Message);
                Assert.Equal("GetCurrentWhiteboardState", stateRequest.RequestKey);
                // This answer reuses the first, already answered RequestId and must not reach the
                // state callback.
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = request.RequestId, ResponseData = new { CurrentMeeting = new { IsLocal = false, HasData = false } }, Success = true }));
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = stateRequest.RequestId, ResponseData = new { CurrentMeeting = new { IsLocal = true, HasData = true } }, Success = true }));
                Assert.True(states.TryTake(out var state, Wait));
                Assert.True(state.IsLocal && state.HasData && state.CanSave);

                // This request is left unanswered and is taken off the queue before the close. Its
                // default state must arrive within Wait, so the service's own wait has to stay
                // shorter than that.
                service.GetCurrentWhiteboardState(states.Add);
                Assert.True(states.TryTake(out state, Wait));
                Assert.False(state.IsLocal || state.HasData || state.CanSave);
                // Exactly one state per call; a second callback within 500 ms fails.
                Assert.False(states.TryTake(out _, TimeSpan.FromMilliseconds(500)));

                // The whiteboard refuses a close: once the pipe gives up waiting, a later close is sent again.
                received.Take(new CancellationTokenSource(Wait).Token);
                var finished = new ManualResetEventSlim();
                service.CloseCurrentMeetingWithParams(false, false, "Meeting", finished.Set);
                var close = JsonConvert.DeserializeObject<PipeClientRequest>(received.Take(new CancellationTokenSource(Wait).Token).Message);
                Assert.Equal("CloseCurrentMeetingWithParams", close.RequestKey);
                // A refusal; finished must not be set by it.
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = close.RequestId, Success = false }));
                var again = default((NamedPipeConnection<string, string> Connection, string Message));
                // Close is called again every 250 ms until one reaches the server or Wait runs
                // out. Every call passes finished.Set, so whichever is answered ends the wait.
                for (var until = DateTime.UtcNow + Wait; again.Message == null && DateTime.UtcNow < until; )
                {
                    service.CloseCurrentMeetingWithParams(false, false, "Meeting", finished.Set);
                    received.TryTake(out again, TimeSpan.FromMilliseconds(250));
                }
                // A default tuple has a null Message, so null here means no close was resent.
                Assert.NotNull(again.Message);
                close = JsonConvert.DeserializeObject<PipeClientRequest>(again.Message);
                plain.Connection.PushMessage(JsonConvert.SerializeObject(new PipeServerResponse { RequestId = close.RequestId, Success = true }));
                Assert.True(finished.Wait(Wait));
            }
            finally
            {
                // Default is a single static client, so it is stopped even when an assert fails.
                client.Stop();
                server.Stop();
            }
        }

        [Fact]
        public async Task PipeWorkerService_WithoutPmcWorkerGivesFalseWithinItsLimit()
        {
            using (var service = new PipeWorkerService())
            {
                // No worker pipe runs during the test, so the send has to end with false within
                // five seconds rather than wait for one.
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
                // Shell scripts named like executables. Each appends its own name and the
                // arguments it got to args.txt beside it, for example "tool.exe -a -b".
                File.WriteAllText(Path.Combine(dir, name), "#!/bin/sh\necho \"$(basename \"$0\") $@\" >> \"$(dirname \"$0\")/args.txt\"\n");
                // Makes the script runnable; the wait ensures this is done before any launch.
                Process.Start("chmod", $"+x \"{Path.Combine(dir, name)}\"").WaitForExit();
            }
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepended so these scripts are found before any other chrome.exe. ":" is the Unix
            // PATH separator.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            var service = new MonitoredProcessService(new List<string>(), false, 0, new List<ScreenDefinition>());

            // The line the launch wrote, or null. Under Mono, listing the running processes first fails when one of them
            // exits meanwhile (the launch is then not tried nor remembered), so it is asked again. After starting, the
            // service waits for a window on the calling thread, so each launch runs on its own.
            string Launch(string appPath, string parameters, ApplicationType appType = ApplicationType.BROWSER, int tries = 5)
            {
                // The line count is read before each try, so only a line written by this launch
                // counts.
                for (var i = 0; i < tries; i++)
                {
                    var count = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
                    Task.Run(() => service.LaunchedAppAndMonitor(null, appPath, parameters, null, appType: appType));
                    // Each try polls every 50 ms for up to three seconds. The launch task is not
                    // awaited and keeps running.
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
                // A browser link goes to chrome.exe with --incognito --new-window ahead of the
                // caller's parameters.
                Assert.Equal("chrome.exe https://127.0.0.1/meeting --incognito --new-window --kiosk", Launch("https://127.0.0.1/meeting", "--kiosk"));
                // A VC link with empty parameters gets no added flags.
                Assert.Equal("chrome.exe https://127.0.0.1/conference", Launch("https://127.0.0.1/conference", "", ApplicationType.VC));
                // The path is split into the executable and its own arguments, and the parameters
                // follow: "tool.exe -a" + "-b" gives "tool.exe -a -b". The check below relies on
                // this launch being within the last ten seconds.
                Assert.Equal("tool.exe -a -b", Launch(Path.Combine(dir, "tool.exe") + " -a", "-b"));
                // The same path again within ten seconds is not started again.
                Assert.Null(Launch(Path.Combine(dir, "tool.exe") + " -a", "-b", tries: 1));
            }
            finally
            {
                // PATH and the monitoring flag are process-wide, so both are put back for the
                // other tests.
                Environment.SetEnvironmentVariable("PATH", path);
                MonitoredProcessService.KeepAliveVideoConferenceMonitoring = false;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FileUtils_DeletesAPathGivenWithAVariable_AndWritesABareFileName()
        {
            // A unique name keeps repeated or parallel runs from clashing.
            var name = "GalvitiaServiceTests." + Guid.NewGuid().ToString("N") + ".txt";
            var inAppFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            File.WriteAllText(inAppFolder, "old");
            try
            {
                // The file created in the base directory is gone, so {AppFolder} was expanded to
                // AppDomain.CurrentDomain.BaseDirectory.
                Assert.True(FileUtils.TryDelete("{AppFolder}/" + name, 500));
                Assert.False(File.Exists(inAppFolder));

                // A name without a folder is written to the working folder.
                FileUtils.WriteAllText(name, "text");
                // A relative read resolves against the current directory, so this checks where the
                // bare name was written.
                Assert.Equal("text", File.ReadAllText(name));
            }
            finally
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(inAppFolder);
                File.Delete(name);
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
            // The default arm serves "gotomeeting".
            Func<string, string, bool> canHandle = automation switch
            {
                "teams" => TeamsAutomation.Default.CanHandle,
                "webex" => WebexAutomation.Default.CanHandle,
                "meet" => GoogleMeetAutomation.Default.CanHandle,
                _ => GoToMeetingAutomation.Default.CanHandle,
            };

            // The link may come in either argument, as the meet case passes it as the path. The
            // gotomeeting case also expects a mixed-case host to match.
            Assert.Equal(expected, canHandle(path, parameters));
        }

        /// <summary>Records the calls made on a service; a call that takes a callback gets it answered with the given values.</summary>
        private class CallRecorder<T> : RealProxy
        {
            /// <summary>
            /// Each call as "Name(arg1,arg2)"; a null argument shows as empty text.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            private readonly object[] _answer;

            /// <summary>
            /// The answer values become the callback's arguments, so their count must match its
            /// parameters for DynamicInvoke.
            /// </summary>
            public CallRecorder(params object[] answer) : base(typeof(T)) { _answer = answer; }

            public T Service => (T)GetTransparentProxy();

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // A callback passed as the last argument is invoked synchronously, before the call
                // returns. The reply then carries no return value and no out arguments.
                Calls.Add(call.MethodName + "(" + string.Join(",", call.InArgs) + ")");
                (call.InArgs.LastOrDefault() as Delegate)?.DynamicInvoke(_answer);
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        // An instant meeting started with no meeting state, and the calendar gives no link: the default app opens.
        [Theory]
        [InlineData("meet")]
        [InlineData("webex")]
        public void Automation_InstantMeetingWithoutMeetingStateOrLink_OpensTheDefaultApp(string automation)
        {
            // The meet callback is answered with two empty strings and the webex callback with one
            // null, to match their parameter counts.
            var calendar = new CallRecorder<ICalendarSharingService>(automation == "meet" ? new object[] { "", "" } : new object[] { null });
            var system = new CallRecorder<ISystemResourceService>();
            IConferenceAutomationService service = automation == "meet" ? GoogleMeetAutomation.Default : (IConferenceAutomationService)WebexAutomation.Default;
            var updates = new List<string>();

            service.CreateInstantMeeting("app.exe", system.Service, calendar.Service, null, 30, false, 0, (id, url) => updates.Add(id + "|" + url));

            // Exactly one call: the launch with an empty first argument and app.exe second.
            Assert.StartsWith("LaunchSessionApplicationAsync(,app.exe,", Assert.Single(system.Calls));
            // One update, with an empty id and an empty url.
            Assert.Equal(new[] { "|" }, updates);
        }

        // The rule EnumScreenDefinitions applies to what Windows reports: only a small touch display beside the primary is the console.
        [Fact]
        public void ScreenHelper_SmallTouchDisplayBesideThePrimaryIsTheConsole()
        {
            var main = new ScreenDefinition { IsPrimary = true, IsTouchscreen = true, PhysicalSizeInInches = 27 };
            var large = new ScreenDefinition { IsTouchscreen = true, PhysicalSizeInInches = 75 };
            var plain = new ScreenDefinition { PhysicalSizeInInches = 24 };
            // A touch display without a known size is not taken as the console.
            var unknown = new ScreenDefinition { IsTouchscreen = true };
            var console = new ScreenDefinition { IsTouchscreen = true, PhysicalSizeInInches = 15 };

            // ScreenType is set in place on each definition in the list.
            ScreenHelper.AssignScreenTypes(new List<ScreenDefinition> { main, large, plain, unknown, console });

            Assert.Equal(ScreenDefinitionType.Main, main.ScreenType);
            Assert.Equal(ScreenDefinitionType.Console, console.ScreenType);
            Assert.All(new[] { large, plain, unknown }, s => Assert.Equal(ScreenDefinitionType.Extended, s.ScreenType));
        }

        // Cameras are told apart by the vendor and product ids of their device path, composite (&mi_00) or not.
        [Theory]
        [InlineData(@"\\?\usb#vid_046d&pid_0876&mi_00#7&1b2c&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global", CamDeviceType.Logitech)]
        [InlineData(@"\\?\usb#vid_046d&pid_0876#5&2f3a&0&2#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global", CamDeviceType.Logitech)]
        [InlineData(@"\\?\usb#vid_095d&pid_9160#5#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global", CamDeviceType.Poly)]
        public void CamDevice_TypeFromVendorAndProductIds(string moniker, CamDeviceType expected)
        {
            // The composite and the plain path of the same camera give the same type.
            Assert.Equal(expected, new CamDevice(moniker, "Camera").Type);
        }
    }
}

namespace Program.Tests
{
    using System.Linq;
    using System.Xml.Linq;
    using Galvitia.State.Data;
    using Microsoft.Exchange.WebServices.Data;

    /// <summary>
    /// Runs ExchangeServiceManager against a local HTTP server that answers EWS SOAP calls.
    /// </summary>
    public class ExchangeServiceManagerTests
    {
        /// <summary>
        /// Requests are read and answers written with the same types and messages namespaces.
        /// </summary>
        private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

        /// <summary>An EWS answer: one response message of the operation holding the given XML.</summary>
        private static (int, string) Answer(string operation, string inner, string responseClass = "Success", string code = "NoError") => (200,
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:m=\"" + M + "\" xmlns:t=\"" + T + "\"><s:Body>"
            + $"<m:{operation}Response><m:ResponseMessages><m:{operation}ResponseMessage ResponseClass=\"{responseClass}\"><m:ResponseCode>{code}</m:ResponseCode>"
            + $"{inner}</m:{operation}ResponseMessage></m:ResponseMessages></m:{operation}Response></s:Body></s:Envelope>");

        private static ExchangeServiceManager Connect(LoopbackServer server)
        {
            var ews = new ExchangeServiceManager("svc@example.org", "pw", server.Url + "EWS/Exchange.asmx", "room@example.org", null);
            ews.Initialize(ExchangeVersion.Exchange2013, TimeZoneInfo.Local, null);
            ews.SetConnection("svc@example.org", "pw", null, new Uri(server.Url + "EWS/Exchange.asmx"));
            return ews;
        }

        [Fact]
        public void RoomAppointments_ReadFromEws_OrganizerResolved_JoinLinkFromOrganizerCopy()
        {
            var day = DateTime.Today;
            var requests = new List<XElement>();
            using (var server = new LoopbackServer((request, body) =>
            {
                // The operation is the first child of the envelope's last child, the Body, which
                // follows any Header: Envelope, Header, Body, FindItem.
                var operation = XDocument.Parse(body).Root.Elements().Last().Elements().First();
                // Locked because the handler may run on a server thread.
                lock (requests) requests.Add(operation);
                // The first ItemId of the request, or null when there is none.
                var id = (string)operation.Descendants(T + "ItemId").FirstOrDefault()?.Attribute("Id");
                switch (operation.Name.LocalName)
                {
                    // A CalendarView marks the room's calendar query. The other FindItem is the
                    // inbox search.
                    case "FindItem" when operation.Element(M + "CalendarView") != null:
                        // Times are sent in UTC with Z. The asserts expect 9:00 and 10:00 local,
                        // so they are converted back.
                        return Answer("FindItem", "<m:RootFolder><t:Items><t:CalendarItem><t:ItemId Id=\"cal1\" ChangeKey=\"k1\"/><t:Subject>Budget</t:Subject>"
                            + $"<t:Start>{day.ToUniversalTime().AddHours(9):yyyy-MM-ddTHH:mm:ssZ}</t:Start><t:End>{day.ToUniversalTime().AddHours(10):yyyy-MM-ddTHH:mm:ssZ}</t:End>"
                            + "<t:Organizer><t:Mailbox><t:Name>ann</t:Name><t:EmailAddress>ann@example.org</t:EmailAddress></t:Mailbox></t:Organizer>"
                            + "<t:ConversationId Id=\"conv1\"/></t:CalendarItem></t:Items></m:RootFolder>");
                    case "ResolveNames":
                        return Answer("ResolveNames", "<m:ResolutionSet><t:Resolution><t:Mailbox><t:Name>Ann Lee</t:Name><t:EmailAddress>ann@example.org</t:EmailAddress></t:Mailbox>"
                            + "<t:Contact><t:DisplayName>Ann Lee</t:DisplayName></t:Contact></t:Resolution></m:ResolutionSet>");
                    case "FindItem":
                        return Answer("FindItem", "<m:RootFolder><t:Items><t:MeetingRequest><t:ItemId Id=\"msg1\"/></t:MeetingRequest></t:Items></m:RootFolder>");
                    // The room's copy holds the attendee but no link. The link is only in msg1, so
                    // the join URL proves the organizer's copy was read.
                    case "GetItem" when id == "cal1":
                        return Answer("GetItem", "<m:Items><t:CalendarItem><t:ItemId Id=\"cal1\" ChangeKey=\"k1\"/><t:TextBody>room copy</t:TextBody><t:RequiredAttendees>"
                            + "<t:Attendee><t:Mailbox><t:Name>Bob</t:Name><t:EmailAddress>bob@example.org</t:EmailAddress></t:Mailbox></t:Attendee></t:RequiredAttendees></t:CalendarItem></m:Items>");
                    case "GetItem":
                        return Answer("GetItem", "<m:Items><t:MeetingRequest><t:ItemId Id=\"msg1\"/><t:TextBody>Join https://acme.zoom.us/j/5550123 now</t:TextBody></t:MeetingRequest></m:Items>");
                    default:
                        return Answer(operation.Name.LocalName, "", "Error", "ErrorInvalidOperation");
                }
            }))
            using (var ews = Connect(server))
            {
                // The range covers the whole day, from 00:00 to 23:59.
                var appointment = ews.GetRoomAppointments("room@example.org", day, day.AddHours(23).AddMinutes(59)).Single();

                Assert.Equal("Budget", appointment.Subject);
                Assert.Equal(day.AddHours(9), appointment.Start);
                Assert.Equal(day.AddHours(10), appointment.End);
                Assert.Equal("Ann Lee", appointment.Organizer.FullName);
                Assert.Equal("bob@example.org", appointment.Participants.Single().Email);
                Assert.Equal("https://acme.zoom.us/j/5550123", appointment.JoinOnlineMeetingUrl);
                Assert.Equal(ConferenceSystemType.Zoom, appointment.JoinOnlineType);
                Assert.Equal("msg1", appointment.AttachmentsItemId);

                // The calendar is the room's; the organizer's copy is looked up in the inbox by sender and conversation.
                var calendar = requests[0];
                Assert.Equal("room@example.org", (string)calendar.Descendants(T + "EmailAddress").Single());
                var inbox = requests.First(r => (string)r.Descendants(T + "DistinguishedFolderId").FirstOrDefault()?.Attribute("Id") == "inbox");
                // The constants are in order: sender first, then conversation id.
                Assert.Equal(new[] { "ann@example.org", "conv1" }, inbox.Descendants(T + "Constant").Select(c => (string)c.Attribute("Value")));
            }
        }

        [Fact]
        public void ExtendEndAndInstantBooking_SendTheChangesTheCallerMeant()
        {
            var requests = new List<XElement>();
            using (var server = new LoopbackServer((request, body) =>
            {
                var operation = XDocument.Parse(body).Root.Elements().Last().Elements().First();
                lock (requests) requests.Add(operation);
                // A new item has no ItemId, so it gets "new1". Every answer echoes one item with
                // ChangeKey c2.
                var id = (string)operation.Descendants(T + "ItemId").FirstOrDefault()?.Attribute("Id") ?? "new1";
                var item = $"<m:Items><t:CalendarItem><t:ItemId Id=\"{id}\" ChangeKey=\"c2\"/><t:Subject>Review</t:Subject><t:IsMeeting>true</t:IsMeeting></t:CalendarItem></m:Items>";
                // A DeleteItem answer carries no items.
                return Answer(operation.Name.LocalName, operation.Name.LocalName == "DeleteItem" ? "" : item);
            }))
            using (var ews = Connect(server))
            {
                var start = DateTime.Today.AddHours(14);

                ews.ModifyAppointment("cal7", start.AddHours(2));
                // Only End changes, so there is a single SetItemField.
                var update = requests.Single(r => r.Name == M + "UpdateItem");
                // SendToAllAndSaveCopy sends the change to the attendees.
                Assert.Equal("SendToAllAndSaveCopy", (string)update.Attribute("SendMeetingInvitationsOrCancellations"));
                var change = update.Descendants(T + "SetItemField").Single();
                // End is sent as UTC; ToLocalTime brings it back for the comparison.
                Assert.Equal(start.AddHours(2), ((DateTime)change.Descendants(T + "End").Single()).ToLocalTime());

                ews.DeleteAppointment("cal7");
                // The delete is the latest request.
                var delete = requests.Last();
                // The item is moved to Deleted Items rather than hard-deleted.
                Assert.Equal(new[] { "MoveToDeletedItems", "cal7" }, new[] { (string)delete.Attribute("DeleteType"), (string)delete.Descendants(T + "ItemId").Single().Attribute("Id") });

                // The room is both the folder the item is saved in and its required attendee.
                var booked = ews.CreateAppointment(start, start.AddMinutes(30), "room@example.org", "Instant");
                Assert.Equal("new1", booked.Id);
                var create = requests.Single(r => r.Name == M + "CreateItem");
                Assert.Equal("room@example.org", (string)create.Element(M + "SavedItemFolderId").Descendants(T + "EmailAddress").Single());
                var created = create.Descendants(T + "CalendarItem").Single();
                Assert.Equal(new[] { "Instant", "room@example.org" }, new[] { "Subject", "RequiredAttendees" }.Select(name => created.Element(T + name).Value));
                // Start and End round-trip to the local times that were given.
                Assert.Equal(new[] { start, start.AddMinutes(30) }, new[] { "Start", "End" }.Select(name => ((DateTime)created.Element(T + name)).ToLocalTime()));
            }
        }
    }
}
