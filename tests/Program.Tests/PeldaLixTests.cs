using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Galvitia.Core;
using Galvitia.Service.Helper;
using PeldaLix;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// PeldaLix (017) below its window: the HDMI stream detector over 008's VideoInputDeviceHelper on the
    /// WinRT stand-in, which has no camera.
    /// </summary>
    public class PeldaLixTests
    {
        /// <summary>
        /// Posts continuations to a dispatcher thread, as the window's DispatcherSynchronizationContext does
        /// (Mono's cannot be constructed; its BeginInvoke needs a priority).
        /// </summary>
        private class DispatcherContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public DispatcherContext(Dispatcher dispatcher)
            {
                this.dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(DispatcherPriority.Normal, d, state);
        }

        private static Dispatcher StartDispatcher()
        {
            Dispatcher dispatcher = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    SynchronizationContext.SetSynchronizationContext(new DispatcherContext(dispatcher));
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true };
                thread.Start();
                ready.Wait();
            }
            return dispatcher;
        }

        private static Task<T> OnDispatcher<T>(Dispatcher dispatcher, Func<Task<T>> func)
        {
            var result = new TaskCompletionSource<T>();
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
            {
                try { result.SetResult(await func()); }
                catch (Exception ex) { result.SetException(ex); }
            }));
            return result.Task;
        }

        [Fact]
        public async Task StreamCamDetector_DoesNotStartWhenTheNamedCameraIsMissing()
        {
            using (var detector = new StreamCamDetector("HDMI Capture"))
            {
                Assert.Null(detector.CamDevice);
                Assert.False(await detector.TryStartAsync());
                Assert.False(detector.IsStarted);
            }
        }

        [Fact]
        public void StreamCamDetector_DisposedOnTheDispatcherWhileStarting_DoesNotBlockIt()
        {
            // A dispatcher in a frame of its own: under Mono, Dispatcher.Run serves one dispatcher per process.
            Dispatcher dispatcher = null;
            var frame = new DispatcherFrame();
            using (var ready = new ManualResetEventSlim())
            {
                new Thread(() =>
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    SynchronizationContext.SetSynchronizationContext(new DispatcherContext(dispatcher));
                    ready.Set();
                    Dispatcher.PushFrame(frame);
                }) { IsBackground = true }.Start();
                ready.Wait();
            }
            var detector = new StreamCamDetector(new CamDevice(@"\\?\usb#vid_046d&pid_0876&mi_00#1#{e5323777}", "HDMI Capture"));

            // The window disposes the detector when unloaded, maybe while a start still reads the cache file.
            var started = OnDispatcher(dispatcher, () =>
            {
                var start = detector.TryStartAsync();
                detector.Dispose();
                return start;
            });

            Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(detector.IsStarted);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
        }

        [Fact]
        public async Task StreamCamDetector_PollsUntilStopped_AndACameraWithoutFramesStaysInactive()
        {
            var dispatcher = StartDispatcher();
            try
            {
                // A Logitech id (vid 046d, pid 0876) polls every 2 s.
                var detector = new StreamCamDetector(new CamDevice(@"\\?\usb#vid_046d&pid_0876&mi_00#1#{e5323777}", "HDMI Capture"));
                var streamChanges = 0;
                var startedChanges = 0;
                detector.StreamActiveChanged += (s, e) => streamChanges++;
                detector.IsStartedChanged += (s, e) => startedChanges++;

                Assert.True(await OnDispatcher(dispatcher, () => detector.TryStartAsync()));
                Assert.True(detector.IsStarted);

                // Each tick's frame read fails on the camera-less stand-in and is logged: the log counts the polls.
                int FailedFrameReads()
                {
                    var log = Path.Combine(ConstantData.CacheFolder, "Galvitia.log");
                    // Nothing logged yet: on a fresh machine neither the log nor its folder exists.
                    if (!File.Exists(log))
                        return 0;
                    using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return Regex.Matches(reader.ReadToEnd(), @"\[ERROR\] GetCamDeviceFrameInfoAsync").Count;
                }
                var polls = FailedFrameReads();
                for (var i = 0; i < 20 && FailedFrameReads() - polls < 2; i++)
                    await Task.Delay(500);

                // Ticks read no frame statistics from the camera: the stream is not reported active.
                Assert.True(FailedFrameReads() - polls >= 2);
                Assert.False(detector.StreamActive);
                Assert.Equal(0, streamChanges);

                Assert.True(await OnDispatcher(dispatcher, () => detector.TryStopAsync()));
                Assert.False(detector.IsStarted);
                Assert.Equal(2, startedChanges);

                // A read already under way when stopping may still log; then no tick follows.
                await Task.Delay(500);
                polls = FailedFrameReads();
                await Task.Delay(TimeSpan.FromSeconds(2.5));
                Assert.Equal(polls, FailedFrameReads());
            }
            finally
            {
                dispatcher.InvokeShutdown();
            }
        }
    }
}
