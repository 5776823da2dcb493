/*
 * Drives ZoomService over its "ZoomAutomationService" named pipe as a room client would: a Session
 * builds the service under a single pump thread, connects a NamedPipeClient and queues every JSON
 * message carrying an EventKey. Requests go out through SendPipeClientRequestAsync, then the test
 * pulls the expected events in order with Next, which skips others. Each test first runs
 * InitializeAndJoinAsync, since the camera, share and leave requests are checked only once the
 * service reports being in a meeting. Every wait is bounded by the ten-second Wait.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using NamedPipeWrapper;
using Newtonsoft.Json;
using Xunit;
using ZoomAutomationService.Models;
using ZoomAutomationService.Services;

namespace Program.Tests
{
    /// <summary>
    /// 013's ZoomService behind its pipe "ZoomAutomationService", driven the way 008's ZoomAutomation drives it:
    /// PipeClientRequests through SendPipeClientRequestAsync, events read as PipeServerEvent.
    /// </summary>
    public class ZoomAutomationServiceTests
    {
        /// <summary>
        /// Bounds the client connection, each request and each single event read.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// One thread that runs what is posted to it, as the helper's dispatcher does (Mono's dispatcher context throws).
        /// </summary>
        private sealed class PumpContext : SynchronizationContext, IDisposable
        {
            private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

            public PumpContext()
            {
                new Thread(() =>
                {
                    // The pump thread installs this context on itself, so awaits inside posted
                    // work resume on the same thread.
                    SetSynchronizationContext(this);
                    // Blocks until work arrives; the loop ends once CompleteAdding is called and
                    // the queue is drained.
                    foreach (var work in queue.GetConsumingEnumerable())
                        work();
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Post only enqueues; nothing runs inline on the caller's thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

            public void Dispose() => queue.CompleteAdding();
        }

        /// <summary>
        /// A started ZoomService, a connected client and the events it received.
        /// </summary>
        private sealed class Session : IDisposable
        {
            private readonly PumpContext pump = new PumpContext();
            private readonly BlockingCollection<PipeServerEvent> events = new BlockingCollection<PipeServerEvent>();

            public Session()
            {
                var previous = SynchronizationContext.Current;
                // ZoomService is built with the pump as current context, so a context it captures
                // while constructing posts to the pump; the previous context is restored right
                // after.
                SynchronizationContext.SetSynchronizationContext(pump);
                Service = new ZoomService();
                SynchronizationContext.SetSynchronizationContext(previous);

                Client = new NamedPipeClient<string>("ZoomAutomationService");
                // As ZoomAutomation.PipeClient_ServerMessage picks events out of the messages.
                Client.ServerMessage += (c, message) =>
                {
                    // Only JSON object text naming "EventKey" is taken as an event; other
                    // messages, such as request answers, are not queued.
                    if (message.StartsWith("{") && message.IndexOf("\"EventKey\"", StringComparison.OrdinalIgnoreCase) > 0)
                        events.Add(JsonConvert.DeserializeObject<PipeServerEvent>(message));
                };
                Client.Start();
                Client.WaitForConnection(Wait);
            }

            public ZoomService Service { get; }

            public NamedPipeClient<string> Client { get; }

            public async Task<PipeServerResponse> SendAsync(string key, object data, bool attendResponse = true)
            {
                return await Client.SendPipeClientRequestAsync(new PipeClientRequest { RequestKey = key, RequestData = data, AttendResponse = attendResponse }, Wait);
            }

            /// <summary>
            /// The next event with this key; events with other keys before it are skipped.
            /// </summary>
            public object Next(string key)
            {
                // Each TryTake waits up to Wait on its own, so one call can take longer than 10 s
                // if other events keep arriving; skipped events are gone for later calls.
                while (events.TryTake(out PipeServerEvent evt, Wait))
                {
                    if (evt.EventKey == key)
                        return evt.EventData;
                }
                // No matching event in time, or none arrived at all.
                throw new TimeoutException(key);
            }

            public void Dispose()
            {
                // The client is stopped before the service and the pump is ended last, after the
                // service is disposed.
                Client.Stop();
                Service.Dispose();
                pump.Dispose();
            }
        }

        /// <summary>
        /// Initialize with the payload ZoomAutomation.TryInitializePipeClient sends, then the join request App forwards for a
        /// vzoommtg link (SystemResourceService.LaunchOnlineMeeting's form).
        /// </summary>
        private static async Task InitializeAndJoinAsync(Session session)
        {
            var handshake = await session.SendAsync("Initialize", new { AppKey = "KEY", AppSecret = "SECRET", RoomName = "ROOM-7", EnableDualScreenMode = true });
            // Initialize answers with Success and a true ResponseData, then an
            // AuthenticationReturn event follows.
            Assert.True(handshake.Success && (bool)handshake.ResponseData);
            Assert.Equal("AUTHRET_SUCCESS", session.Next("AuthenticationReturn"));

            // The link carries the conference number and password the join request expects; a
            // successful join emits InMeetingChanged true, then MEETING_STATUS_INMEETING.
            var join = await session.SendAsync("OpenUrl", "vzoommtg://zoom.us/join?confno=123456789&pwd=secret&zc=0&token=");
            Assert.True(join.Success && (bool)join.ResponseData);
            Assert.True((bool)session.Next("InMeetingChanged"));
            Assert.Equal("MEETING_STATUS_INMEETING", session.Next("MeetingStatusChanged"));
        }

        [Fact]
        public async Task ZoomService_JoinsTogglesCameraAndLeavesOnTheRoomProgramsRequests()
        {
            using (var session = new Session())
            {
                await InitializeAndJoinAsync(session);
                // The private zoomSettings field is read by reflection to confirm the Initialize
                // payload was stored.
                var settings = (ZoomSettings)typeof(ZoomService).GetField("zoomSettings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(session.Service);
                Assert.Equal("ROOM-7", settings.RoomName);
                Assert.True(settings.EnableDualScreenMode);

                // PressCameraButton sends no value: each request flips the camera from the state the SDK last reported.
                await session.SendAsync("ToggleCamera", null, attendResponse: false);
                Assert.Equal("VideoStatus_Off", session.Next("CurrentUserVideoStatusChanged"));
                await session.SendAsync("ToggleCamera", null, attendResponse: false);
                Assert.Equal("VideoStatus_On", session.Next("CurrentUserVideoStatusChanged"));

                // Leaving emits InMeetingChanged false, then the disconnecting and ended statuses
                // in that order.
                await session.SendAsync("StopMeeting", null, attendResponse: false);
                Assert.False((bool)session.Next("InMeetingChanged"));
                Assert.Equal("MEETING_STATUS_DISCONNECTING", session.Next("MeetingStatusChanged"));
                Assert.Equal("MEETING_STATUS_ENDED", session.Next("MeetingStatusChanged"));
            }
        }

        [Fact]
        public async Task ZoomService_ShareRequestFollowsTheWantedStateNotAToggle()
        {
            using (var session = new Session())
            {
                await InitializeAndJoinAsync(session);

                // PressShareButton(activate: false) stops sharing even when the helper saw no share begin.
                var off = await session.SendAsync("ToggleMonitorShare", new { MonitorId = @"\\.\DISPLAY1", Value = false });
                Assert.True(off.Success && off.ResponseData == true);
                Assert.Equal("Sharing_Self_Send_End", session.Next("SharingStatusChanged"));

                var on = await session.SendAsync("ToggleMonitorShare", new { MonitorId = @"\\.\DISPLAY1", Value = true });
                Assert.True(on.Success && on.ResponseData == true);
                Assert.Equal("Sharing_Self_Send_Begin", session.Next("SharingStatusChanged"));
            }
        }
    }
}
