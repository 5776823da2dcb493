/*
 * Polls a camera on a dispatcher timer and reports whether it carries a real stream. It does this
 * by comparing each frame-info string with a reference "empty" value, which comes from a cache
 * file or, failing that, from the first non-empty poll. Start, stop and dispose share one
 * semaphore and one cancellation source. Cancelling that source detaches the timer and the
 * power-event handlers set up by the start that created it. The timer pauses on system suspend and
 * restarts on resume.
 */
using Galvitia.Core;
using Galvitia.Service.Helper;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace PeldaLix
{
    public class StreamCamDetector : IDisposable
    {
        /// <summary>
        /// TryStartAsync checks this flag both before and after taking the lock.
        /// </summary>
        private bool isDisposed = false;
        /// <summary>
        /// Each successful start creates a fresh source. Cancelling it runs the cleanup callback
        /// registered in TryStartAsync.
        /// </summary>
        private CancellationTokenSource startCTS;
        /// <summary>
        /// This one-slot semaphore serializes start, stop and dispose, and it can be awaited
        /// without blocking a thread.
        /// </summary>
        private readonly SemaphoreSlim myLock = new SemaphoreSlim(1, 1);

        public event EventHandler StreamActiveChanged;
        public event EventHandler IsStartedChanged;

        private bool _IsStarted;
        public bool IsStarted
        {
            get => _IsStarted;
            private set
            {
                // Assigning the same value raises nothing, so handlers see only real transitions.
                if (_IsStarted == value)
                    return;

                _IsStarted = value;
                IsStartedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool _StreamActive;
        public bool StreamActive
        {
            get => _StreamActive;
            private set
            {
                if (_StreamActive == value)
                    return;

                _StreamActive = value;
                StreamActiveChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public CamDevice CamDevice { get; }
        /// <summary>
        /// Holds the frame-info string that means "no stream". It is null or empty until the cache
        /// file or the first non-empty poll supplies it.
        /// </summary>
        public string EmptyFrameInfo { get; private set; }

        public StreamCamDetector(CamDevice camDevice)
        {
            CamDevice = camDevice;
        }
        /// <summary>
        /// If the lookup yields null, every start throws "Cam not found" internally and returns
        /// false.
        /// </summary>
        public StreamCamDetector(string camDeviceName) : this(VideoInputDeviceHelper.GetCamDevice(camDeviceName))
        {
        }

        public async Task<bool> TryStartAsync()
        {
            try
            {
                if (isDisposed) throw new ObjectDisposedException(nameof(StreamCamDetector));
                // This is an unlocked fast path. The check is repeated after the lock is taken,
                // because another call may have started in between.
                if (IsStarted)
                    return true;

                await myLock.WaitAsync();

                try
                {
                    if (isDisposed) throw new ObjectDisposedException(nameof(StreamCamDetector));
                    if (CamDevice == null) throw new Exception("Cam not found");

                    // If a start finished while this call waited for the lock, this call returns
                    // false.
                    if (IsStarted)
                    {
                        return false;
                    }

                    startCTS?.TryCancel();
                    startCTS?.Dispose();
                    startCTS = new CancellationTokenSource();

                    var cancel = startCTS.Token;

                    // If Dispose cancels the source during this read, the next line throws and the
                    // outer handler returns false.
                    EmptyFrameInfo = await GetEmptyFrameInfoAsync(cancel);
                    if (string.IsNullOrEmpty(EmptyFrameInfo))
                        Logger.Warn("Empty value not set");

                    cancel.ThrowIfCancellationRequested();

                    var checkTimer = new DispatcherTimer(DispatcherPriority.Background)
                    {
                        Interval = CamDevice.HasContinuousStream ? TimeSpan.FromMilliseconds(4000) : TimeSpan.FromMilliseconds(2000)
                    };

                    var onTick = new EventHandler(async (source, e) =>
                    {
                        try
                        {
                            // Stopping the timer first keeps ticks from overlapping while the
                            // query is pending. The finally block restarts it, so each interval
                            // counts from the end of the previous check.
                            checkTimer.Stop();
                            // The query takes no token, so it finishes even after a stop, and its
                            // result is discarded once cancellation is requested.
                            var newFrameInfo = await VideoInputDeviceHelper.GetCamDeviceFrameInfoAsync(CamDevice, default(CancellationToken));
                            if (!cancel.IsCancellationRequested)
                            {
                                if (!string.IsNullOrEmpty(newFrameInfo))
                                {
                                    // For example, with no reference and a poll returning "X", "X"
                                    // becomes the reference and StreamActive keeps its value. If a
                                    // later poll returns "x", it matches ignoring case and
                                    // StreamActive becomes false; "Y" sets it true.
                                    if (string.IsNullOrEmpty(EmptyFrameInfo))
                                    {
                                        EmptyFrameInfo = newFrameInfo;
                                        return;
                                    }
                                    StreamActive = !string.Equals(newFrameInfo, EmptyFrameInfo, StringComparison.OrdinalIgnoreCase);
                                }
                                else
                                {
                                    // A null or empty result counts as no stream.
                                    StreamActive = false;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, $"Error in StreamCamDetector.onTick");
                        }
                        finally
                        {
                            if (!cancel.IsCancellationRequested)
                                checkTimer.Start();
                        }
                    });

                    var onPowerModeChanged = new Microsoft.Win32.PowerModeChangedEventHandler((sx, ex) =>
                    {
                        // Only Suspend and Resume act; other power modes leave the timer as it is.
                        if (ex.Mode == Microsoft.Win32.PowerModes.Suspend)
                            checkTimer.Stop();
                        else if (ex.Mode == Microsoft.Win32.PowerModes.Resume)
                            checkTimer.Start();
                    });

                    checkTimer.Tick += onTick;
                    Microsoft.Win32.SystemEvents.PowerModeChanged += onPowerModeChanged;

                    checkTimer.Start();

                    // The callback runs on the synchronization context current at registration
                    // rather than on the thread that cancels.
                    cancel.Register(() =>
                    {
                        checkTimer.Tick -= onTick;
                        Microsoft.Win32.SystemEvents.PowerModeChanged -= onPowerModeChanged;
                        checkTimer.Stop();
                    }, useSynchronizationContext: true);

                    // StreamActive is reset before the start is reported, so the first true value
                    // can only come from a tick.
                    StreamActive = false;
                    IsStarted = true;
                    return true;
                }
                finally
                {
                    myLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error in {nameof(StreamCamDetector)}.{nameof(TryStartAsync)}");
                return false;
            }
        }

        public async Task<bool> TryStopAsync()
        {
            try
            {
                // This is an unlocked fast path, and the check is repeated under the lock.
                if (!IsStarted)
                    return true;

                await myLock.WaitAsync();

                try
                {
                    if (!IsStarted)
                    {
                        return true;
                    }

                    // Cancelling here unhooks the timer and the power handler through the
                    // registered callback.
                    startCTS?.TryCancel();
                    startCTS?.Dispose();
                    startCTS = null;

                    StreamActive = false;
                    IsStarted = false;
                    return true;
                }
                finally
                {
                    myLock.Release();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error in {nameof(StreamCamDetector)}.TryStop");
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                if (isDisposed)
                    return;

                // Set first so that later start calls throw ObjectDisposedException internally and
                // return false.
                isDisposed = true;

                // Takes the semaphore only if it is free. A start awaiting on this thread cannot
                // release it while this call blocks, so it is cancelled instead; that start then
                // releases the semaphore and returns false.
                if (!myLock.Wait(0))
                {
                    startCTS?.TryCancel();
                    return;
                }

                try
                {
                    startCTS?.TryCancel();
                    startCTS?.Dispose();
                    startCTS = null;

                    StreamActive = false;
                    IsStarted = false;
                }
                finally
                {
                    // The semaphore is disposed only on this path, where this call itself holds
                    // it.
                    myLock.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }

        private Task<string> GetEmptyFrameInfoAsync(CancellationToken cancel)
        {
            // The file is read on the thread pool, and the token is checked only before the read.
            // The result is the whole file text, or null when the file is absent, which leaves the
            // reference to be set by the first poll.
            return Task.Run(() =>
            {
                cancel.ThrowIfCancellationRequested();

                var cacheFilePath = Path.Combine(ConstantData.CacheFolder, "WiredHdmi.cache");
                if (File.Exists(cacheFilePath))
                    return File.ReadAllText(cacheFilePath);

                return null;
            });
        }
    }
}
