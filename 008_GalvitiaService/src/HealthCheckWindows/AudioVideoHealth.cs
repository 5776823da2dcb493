/*
 * Keeps a live table of microphone, speaker and camera devices and answers mute, volume and
 * presence queries against it. EnsureInitialized starts one device watcher per kind in turn and
 * waits for each to finish its first enumeration. The watchers keep running afterwards, so their
 * Added and Removed handlers go on updating the shared dictionary while getters and setters read
 * it through TryRunAction. Cancelling the token in Dispose stops every watcher and releases any
 * initialization still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Devices;
using Galvitia.Core;
using System.Runtime.InteropServices.WindowsRuntime;

namespace HealthCheckWindows
{
    public class AudioVideoHealth : IDisposable
    {
        /// <summary>
        /// Cancelled in Dispose; every watcher registers on its token to stop itself, and each
        /// initializer checks it before starting.
        /// </summary>
        private readonly CancellationTokenSource liveCTS;
        private readonly CancellationToken liveToken;

        /// <summary>
        /// Lazy gives one shared instance, created on first access to Default; the public
        /// constructor still allows separate instances with their own watchers.
        /// </summary>
        private static readonly Lazy<AudioVideoHealth> defaultInstance =
            new Lazy<AudioVideoHealth>(() => new AudioVideoHealth());
        public static AudioVideoHealth Default { get { return defaultInstance.Value; } }
        /// <summary>
        /// Until this is set, getters return fixed fallback answers (present, unmuted, level 100)
        /// and setters return false without touching any device.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// Pairs a watched device with its kind and, for audio devices, an initialized MediaCapture
        /// whose AudioDeviceController is used for mute and volume; cameras keep Capture null.
        /// </summary>
        private class DeviceMonitor
        {
            public DeviceInformation Device { get; set; }
            public DeviceType DeviceType { get; set; }
            public MediaCapture Capture { get; set; }

            //IsDefault does not work on Win7/Win8 and maybe not on more
            public bool GetIsDefault()
            {
                if (Device == null)
                {
                    return false;
                }

                // For a camera neither branch runs, so this placeholder is compared with the id
                // and only Device.IsDefault can make it true.
                string defaultValue = "dummy";
                if (DeviceType == DeviceType.Speaker)
                {
                    defaultValue = MediaDevice.GetDefaultAudioRenderId(Windows.Media.Devices.AudioDeviceRole.Default);
                }

                if (DeviceType == DeviceType.Microphone)
                {
                    defaultValue = MediaDevice.GetDefaultAudioCaptureId(Windows.Media.Devices.AudioDeviceRole.Default);
                }

                // Either the id matches the system default for the Default role, or the
                // enumeration flag says so.
                return string.Equals(defaultValue, Device.Id) || Device.IsDefault;
            }
        }

        private enum DeviceType
        {
            Speaker,
            Camera,
            Microphone
        }

        /// <summary>
        /// Keyed by device id, so a second Added for the same id is rejected by TryAdd. Watcher
        /// callbacks write it while callers read it from other threads.
        /// </summary>
        private ConcurrentDictionary<string, DeviceMonitor> devicesMonitors = new ConcurrentDictionary<string, DeviceMonitor>();

        public AudioVideoHealth()
        {
            this.liveCTS = new CancellationTokenSource();
            this.liveToken = liveCTS.Token;
        }

        public void Dispose()
        {
            // Cancelling runs the callbacks registered in the initializers, which stop the
            // watchers.
            liveCTS?.Cancel();
            liveCTS?.Dispose();
        }

        public bool GetHasMicrophone()
        {
            if (!isInitialized)
            {
                return true;
            }

            // True as soon as the action runs once, i.e. when at least one microphone entry
            // exists.
            var result = false;
            TryRunAction(DeviceType.Microphone, deviceMonitor =>
            {
                result = true;
            });

            return result;
        }

        public bool GetMicrophoneMute()
        {
            if (!isInitialized)
            {
                return false;
            }

            // Starts as muted and flips only if some microphone reports Muted == false; for
            // example, one muted and one unmuted microphone give false, and no microphones give
            // true.
            bool result = true;
            TryRunAction(DeviceType.Microphone, deviceMonitor =>
            {
                if (deviceMonitor.Capture?.AudioDeviceController?.Muted == false)
                {
                    result = false;
                }
            });
            return result;
        }

        public float GetMicrophoneLevel()
        {
            if (!isInitialized)
            {
                return 100;
            }

            // Only default devices write the result, and a later one overwrites an earlier one;
            // with no default microphone the answer stays 0. For example, a default microphone at
            // 40 percent yields 40.
            float result = 0;
            TryRunAction(DeviceType.Microphone, deviceMonitor =>
            {
                if (deviceMonitor.GetIsDefault())
                {
                    result = deviceMonitor.Capture?.AudioDeviceController?.VolumePercent ?? 0;
                }
            });
            return result;
        }

        public bool GetHasCamera()
        {
            if (!isInitialized)
            {
                return true;
            }

            var result = false;
            TryRunAction(DeviceType.Camera, deviceMonitor =>
            {
                result = true;
            });

            return result;
        }

        public bool GetHasSpeaker()
        {
            if (!isInitialized)
            {
                return true;
            }

            var result = false;
            TryRunAction(DeviceType.Speaker, deviceMonitor =>
            {
                result = true;
            });

            return result;
        }

        public bool GetSpeakerMute()
        {
            if (!isInitialized)
            {
                return false;
            }

            // Same rule as the microphone: unmuted if any speaker entry reports Muted == false,
            // muted otherwise, including when none exist.
            bool result = true;
            TryRunAction(DeviceType.Speaker, deviceMonitor =>
            {
                if (deviceMonitor.Capture?.AudioDeviceController?.Muted == false)
                {
                    result = false;
                }
            });
            return result;
        }

        public float GetSpeakerLevel()
        {
            if (!isInitialized)
            {
                return 100;
            }

            float result = 0;
            TryRunAction(DeviceType.Speaker, deviceMonitor =>
            {
                if (deviceMonitor.GetIsDefault())
                {
                    result = deviceMonitor.Capture?.AudioDeviceController?.VolumePercent ?? 0;
                }
            });
            return result;
        }

        public bool SetMicrophoneMute(bool value)
        {
            if (!isInitialized)
            {
                return false;
            }

            // The value is written to every microphone that has a controller, not just the
            // default; true means at least one accepted it.
            bool result = false;
            TryRunAction(DeviceType.Microphone, deviceMonitor =>
            {
                if (deviceMonitor.Capture?.AudioDeviceController != null)
                {
                    deviceMonitor.Capture.AudioDeviceController.Muted = value;
                    result = true;
                }
            });
            return result;
        }

        public bool SetMicrophoneLevel(float value)
        {
            if (!isInitialized)
            {
                return false;
            }

            bool result = false;
            TryRunAction(DeviceType.Microphone, deviceMonitor =>
            {
                if (deviceMonitor.Capture?.AudioDeviceController != null)
                {
                    deviceMonitor.Capture.AudioDeviceController.VolumePercent = value;
                    result = true;
                }
            });
            return result;
        }

        public bool SetSpeakerLevel(float value)
        {
            if (!isInitialized)
            {
                return false;
            }

            bool result = false;
            TryRunAction(DeviceType.Speaker, deviceMonitor =>
            {
                if (deviceMonitor.Capture?.AudioDeviceController != null)
                {
                    deviceMonitor.Capture.AudioDeviceController.VolumePercent = value;
                    result = true;
                }
            });
            return result;
        }

        public bool SetSpeakerMute(bool value)
        {
            if (!isInitialized)
            {
                return false;
            }

            bool result = false;
            TryRunAction(DeviceType.Speaker, deviceMonitor =>
            {
                if (deviceMonitor.Capture?.AudioDeviceController != null)
                {
                    deviceMonitor.Capture.AudioDeviceController.Muted = value;
                    result = true;
                }
            });
            return result;
        }

        /// <summary>
        /// Copies the dictionary with ToArray before filtering, so changes made by watcher
        /// callbacks during the loop do not affect the iteration. Each device's failure is logged
        /// and skipped so the rest still run. Returns whether the action finished for any device.
        /// </summary>
        private bool TryRunAction(DeviceType deviceType, Action<DeviceMonitor> action)
        {
            bool anyActionSucceeded = false;

            try
            {
                foreach (var device in devicesMonitors.ToArray().Where(kv => kv.Value.DeviceType == deviceType).Select(kv => kv.Value).ToList())
                {
                    try
                    {
                        action.Invoke(device);
                        anyActionSucceeded = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug("TryRunAction loop error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("TryRunAction error: " + ex.Message);
            }

            return anyActionSucceeded;
        }

        /// <summary>
        /// The three kinds are enumerated one after another, and the flag is set only after all
        /// three awaits return. As an async void method it returns to its caller at the first
        /// await, before the devices are known.
        /// </summary>
        public async void EnsureInitialized()
        {
            if (isInitialized)
            {
                return;
            }

            await InitializeMicrophoneDevicesAsync();
            await InitializeSpeakerDevicesAsync();
            await InitializeCameraDevicesAsync();

            isInitialized = true;
        }

        private async Task InitializeMicrophoneDevicesAsync()
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            // Completed with true by EnumerationCompleted or with false by cancellation;
            // RunContinuationsAsynchronously keeps the awaiting code off the watcher's callback
            // thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var captureWatcher = DeviceInformation.CreateWatcher(MediaDevice.GetAudioCaptureSelector());
            // The handler returns at its first await, so a monitor may be added after
            // EnumerationCompleted has already fired. A monitor created after cancellation, or for
            // an id already present, has its capture disposed instead of being stored.
            captureWatcher.Added += async (sx, device) =>
            {
                var deviceMonitor = await TryCreateDeviceMonitorAsync(DeviceType.Microphone, device);
                if (deviceMonitor != null)
                {
                    if (liveToken.IsCancellationRequested || !devicesMonitors.TryAdd(device.Id, deviceMonitor))
                    {
                        deviceMonitor?.Capture?.Dispose();
                    }
                }
            };
            // Removing the entry before disposing means later TryRunAction snapshots no longer see
            // the device.
            captureWatcher.Removed += (sx, deviceInformation) =>
            {
                if (devicesMonitors.TryRemove(deviceInformation.Id, out var deviceMonitor))
                {
                    deviceMonitor?.Capture?.Dispose();
                }
            };
            captureWatcher.EnumerationCompleted += (sx, ex) => tcs.TrySetResult(true);
            captureWatcher.Start();

            // The second argument asks for the callback to run on the current synchronization
            // context. It stops the watcher and ends the wait if cancellation comes before
            // enumeration completes.
            liveToken.Register(() =>
            {
                captureWatcher.Stop();
                tcs.TrySetResult(false);
            }, true);

            await tcs.Task;
        }

        private async Task InitializeSpeakerDevicesAsync()
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Speakers are found with the render selector but get a capture object built from
            // their id, in TryCreateDeviceMonitorAsync, just like microphones.
            var captureWatcher = DeviceInformation.CreateWatcher(MediaDevice.GetAudioRenderSelector());
            captureWatcher.Added += async (sx, device) =>
            {
                var deviceMonitor = await TryCreateDeviceMonitorAsync(DeviceType.Speaker, device);
                if (deviceMonitor != null)
                {
                    if (liveToken.IsCancellationRequested || !devicesMonitors.TryAdd(device.Id, deviceMonitor))
                    {
                        deviceMonitor?.Capture?.Dispose();
                    }
                }
            };
            captureWatcher.Removed += (sx, deviceInformation) =>
            {
                if (devicesMonitors.TryRemove(deviceInformation.Id, out var deviceMonitor))
                {
                    deviceMonitor?.Capture?.Dispose();
                }
            };
            captureWatcher.EnumerationCompleted += (sx, ex) => tcs.TrySetResult(true);
            captureWatcher.Start();

            liveToken.Register(() =>
            {
                captureWatcher.Stop();
                tcs.TrySetResult(false);
            }, true);

            await tcs.Task;
        }

        private async Task InitializeCameraDevicesAsync()
        {
            if (liveToken.IsCancellationRequested)
            {
                return;
            }

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var captureWatcher = DeviceInformation.CreateWatcher(MediaDevice.GetVideoCaptureSelector());
            // Cameras are stored straight from the event without opening a MediaCapture, so
            // presence checks work but no controller exists for them.
            captureWatcher.Added += (sx, device) => devicesMonitors.TryAdd(device.Id, new DeviceMonitor() { Device = device, DeviceType = DeviceType.Camera });
            captureWatcher.Removed += (sx, deviceInformation) =>
            {
                if (devicesMonitors.TryRemove(deviceInformation.Id, out var deviceMonitor))
                {
                    deviceMonitor?.Capture?.Dispose();
                }
            };
            captureWatcher.EnumerationCompleted += (sx, ex) => tcs.TrySetResult(true);
            captureWatcher.Start();

            liveToken.Register(() =>
            {
                captureWatcher.Stop();
                tcs.TrySetResult(false);
            }, true);

            await tcs.Task;
        }

        /// <summary>
        /// Returns null for a null or disabled device and for any failure during initialization,
        /// which is logged as a warning. Callers treat null as "do not track".
        /// </summary>
        private async Task<DeviceMonitor> TryCreateDeviceMonitorAsync(DeviceType type, DeviceInformation device)
        {
            try
            {
                if (!(device?.IsEnabled ?? false))
                {
                    return null;
                }

                var capture = new MediaCapture();

                // SharedReadOnly opens the device without exclusive control, so other applications
                // can keep using it; the Cpu preference is applied to media buffers.
                var initSettings = new MediaCaptureInitializationSettings
                {
                    SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu
                };

                // The device id goes into the video or audio slot depending on the kind, and the
                // streaming mode is limited to match.
                if (type == DeviceType.Camera)
                {
                    initSettings.VideoDeviceId = device.Id;
                    initSettings.StreamingCaptureMode = StreamingCaptureMode.Video; // No need for audio
                }
                else
                {
                    initSettings.AudioDeviceId = device.Id;
                    initSettings.StreamingCaptureMode = StreamingCaptureMode.Audio;
                }

                // If initialization throws, the MediaCapture is not stored and the catch below
                // returns null.
                await capture.InitializeAsync(initSettings);

                var deviceMonitor = new DeviceMonitor() { Device = device, DeviceType = type, Capture = capture };
                return deviceMonitor;
            }
            catch (Exception ex)
            {
                Logger.Warn("TryCreateDeviceMonitorAsync error: " + ex.Message);
            }
            return null;
        }
    }
}
