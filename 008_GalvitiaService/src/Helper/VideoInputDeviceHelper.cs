/*
 * Lists capture devices through Windows.Devices.Enumeration and samples one camera frame into a
 * text summary of image statistics. The device lookups block on the WinRT async calls through
 * .Result, returning device names or a CamDevice matched by name. GetCamDeviceFrameInfoAsync opens
 * a shared read-only MediaCapture on that device and starts a frame reader. It completes on the
 * first frame that is converted to BGRA8, JPEG-encoded in memory by GetFrameInfoAsync and measured
 * by GetFrameInfo with AForge statistics. NormalizeNullValueForDevice replaces a missing result
 * with the static fallback string, which is the only shared state.
 */
using AForge.Imaging;
using Galvitia.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Galvitia.Service.Helper
{
    public static class VideoInputDeviceHelper
    {
        
        #region Public Members

        /// <summary>
        /// Returns one pair per video capture device, with the device name as both key and value.
        /// An enumeration failure is logged and the method returns whatever entries were gathered
        /// before it.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetVideoInputDevices()
        {
            List<KeyValuePair<string, string>> deviceInfo = new List<KeyValuePair<string, string>>();
            try
            {
                DeviceInformationCollection cameraDevices = DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().Result;
                foreach (DeviceInformation device in cameraDevices)
                {
                    deviceInfo.Add(new KeyValuePair<string, string>(device.Name, device.Name));
                }
            }
            catch(Exception ex) 
            {
                Console.WriteLine(ex.Message);
                Logger.Error(ex, "Error while reading VideoInputDevices");
            }            
            return deviceInfo;
        }

        /// <summary>
        /// Works the same way as the video list, but for audio capture devices. Names are not
        /// deduplicated, so two devices sharing a name give two identical pairs.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetAudioInputDevices()
        {
            List<KeyValuePair<string, string>> deviceInfo = new List<KeyValuePair<string, string>>();
            try 
            { 
                DeviceInformationCollection audioDevices = DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).AsTask().Result;
                foreach (DeviceInformation device in audioDevices)
                {
                    deviceInfo.Add(new KeyValuePair<string, string>(device.Name, device.Name));
                }
            }
            catch (Exception ex) 
            { 
                Console.WriteLine(ex.Message);
                Logger.Error(ex, "Error while reading AudioInputDevices"); 
            }

            
            return deviceInfo;
        }

        /// <summary>
        /// Runs the name lookup on a thread-pool task and discards the device it finds. Lookup
        /// exceptions are logged rather than rethrown, so the returned task completes normally.
        /// </summary>
        public static async Task CreateEmptyValueAsync(string deviceName)
        {
            try
            {
                await Task.Run(() =>
                {
                    GetCamDevice(deviceName);
                });
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "CreateEmptyValueAsync");
            }
        }

        /// <summary>
        /// Returns the first video capture device whose name matches, ignoring case, wrapping its
        /// system Id and name; returns null when none matches. It blocks the caller until
        /// enumeration finishes and, unlike the list methods, lets enumeration exceptions
        /// propagate.
        /// </summary>
        public static CamDevice GetCamDevice(string deviceName)
        {
            var cameraDevices = DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).AsTask().Result;
            foreach (DeviceInformation device in cameraDevices)
            {
                if (string.Equals(device.Name, deviceName, StringComparison.OrdinalIgnoreCase))
                    return new CamDevice(device.Id, device.Name);
            }
            return null;
        }


        #endregion

        #region Private Members
        /// <summary>
        /// Fallback summary used when sampling yields a null or empty result.
        /// NormalizeNullValueForDevice compares results against it by exact string equality.
        /// </summary>
        private static string EmptyDeviceFrameInfo = "PXB:0$SAT:0.000$LUM:0.000$R:0.000$G:0.000$B:0.000";

        /// <summary>
        /// The local async function owns the capture, reader and cancellation source for one call
        /// and disposes them in its finally block. The result is null on cancellation, timeout or
        /// any error; otherwise it is the normalized summary of the first processed frame.
        /// </summary>
        public static Task<string> GetCamDeviceFrameInfoAsync(CamDevice camDevice, CancellationToken cancel = default) 
        {
            async Task<string> ProcessFrameAsync()
            {
                MediaCapture capture = null;
                MediaFrameReader reader = null;
                try
                {
                    // The linked source adds a 5 second timeout on top of the caller's token, and
                    // cancelling either one ends the wait.
                    using (var linkedCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    {
                        // Checking before any device work means an already-cancelled caller opens
                        // no capture.
                        linkedCancelTokenSource.Token.ThrowIfCancellationRequested();
                        linkedCancelTokenSource.CancelAfter(TimeSpan.FromMilliseconds(5000));
                        bool frameProcessing = false;
                        // RunContinuationsAsynchronously keeps the awaiting code from running
                        // inline on the thread that completes the task, such as the frame event
                        // handler.
                        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                        var settings = new MediaCaptureInitializationSettings
                        {
                            AudioDeviceId = "",
                            VideoDeviceId = camDevice.Key,
                            StreamingCaptureMode = StreamingCaptureMode.Video,
                            SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                            MemoryPreference = MediaCaptureMemoryPreference.Cpu
                        };

                        capture = new MediaCapture();
                        // A capture failure completes the wait with null, which
                        // NormalizeNullValueForDevice then turns into the fallback string.
                        capture.Failed += delegate(MediaCapture sx, MediaCaptureFailedEventArgs ex)
                        {
                            Logger.Debug("MediaCapture failed: " + ex.Message);
                            tcs.TrySetResult(null);
                        };

                        await capture.InitializeAsync(settings);
                        linkedCancelTokenSource.Token.ThrowIfCancellationRequested();


                        // Takes the first frame source and picks the largest-area format no wider
                        // than 1920 pixels. Among 1280x720, 1920x1080 and 3840x2160, for example,
                        // it chooses 1920x1080.
                        MediaFrameSource frameSource = capture.FrameSources.Values.First();
                        var supportedFormats = frameSource.SupportedFormats.Where(x => x.VideoFormat.Width <= 1920);
                        var format = supportedFormats.OrderByDescending(x => x.VideoFormat.Width * x.VideoFormat.Height).FirstOrDefault();
                        
                        await frameSource.SetFormatAsync(format);
                        linkedCancelTokenSource.Token.ThrowIfCancellationRequested();

                        reader = await capture.CreateFrameReaderAsync(frameSource, format.Subtype);
                        linkedCancelTokenSource.Token.ThrowIfCancellationRequested();

                        frameProcessing = false;
                        
                        var linkedToken = linkedCancelTokenSource.Token;
                        // The frameProcessing flag drops frames that arrive while an earlier one
                        // is still being analysed. It is reset in finally, even when analysis
                        // throws.
                        reader.FrameArrived += async delegate(MediaFrameReader render, MediaFrameArrivedEventArgs args)
                        {
                            if (!frameProcessing)
                            {
                                try
                                {
                                    frameProcessing = true;
                                    linkedCancelTokenSource.Token.ThrowIfCancellationRequested();

                                    using MediaFrameReference reference = render.TryAcquireLatestFrame();
                                    // TryAcquireLatestFrame can return null; that event then
                                    // yields nothing and a later frame gets its turn.
                                    if (reference != null)
                                    {
                                        SoftwareBitmap originalBitmap = reference.VideoMediaFrame.SoftwareBitmap;
                                        if (originalBitmap != null)
                                        {
                                            // The converted copy is disposed after analysis, while
                                            // the original bitmap stays with the frame reference
                                            // disposed above.
                                            using (SoftwareBitmap convertedBitmap = SoftwareBitmap.Convert(originalBitmap, BitmapPixelFormat.Bgra8))
                                            {
                                                string result = await GetFrameInfoAsync(convertedBitmap, linkedCancelTokenSource.Token);
                                                // Only the first completion counts, so later frames
                                                // or a late timeout leave the result unchanged.
                                                tcs.TrySetResult(result);
                                            }
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // Errors raised after cancellation come from teardown and are
                                    // not logged.
                                    if (!linkedToken.IsCancellationRequested)
                                    {
                                        Logger.Debug("FrameArrived failed: " + exc.Message);
                                    }
                                }
                                finally
                                {
                                    frameProcessing = false;
                                }
                            }
                        };

                        await reader.StartAsync();
                        linkedCancelTokenSource.Token.ThrowIfCancellationRequested();


                        // Registering after StartAsync makes a timeout or caller cancellation
                        // fault the wait with OperationCanceledException, which is caught below
                        // and returns null.
                        linkedCancelTokenSource.Token.Register(() => tcs.TrySetCanceled());
                        string result = await tcs.Task;
                        return NormalizeNullValueForDevice(result, camDevice);

                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception exc)
                {
                    Logger.Error(exc, "GetCamDeviceFrameInfoAsync");
                }
                finally
                {
                    // The reader is disposed before the capture it was created from. Either can be
                    // null if setup stopped early.
                    reader?.Dispose();
                    capture?.Dispose();
                }
                return null;
            }
            return ProcessFrameAsync();
        }

        /// <summary>
        /// Encodes the bitmap to JPEG in an in-memory stream and loads it back as a System.Drawing
        /// Bitmap for the AForge statistics. A null bitmap gives null.
        /// </summary>
        public static Task<string> GetFrameInfoAsync(SoftwareBitmap softwareBitmap, CancellationToken cancel)
        {
            async Task<string> ProcessFrameAsync()
            {
                if (softwareBitmap != null)
                {
                    using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                    {
                        var bitmapEncoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, stream);
                        bitmapEncoder.SetSoftwareBitmap(softwareBitmap);
                        await bitmapEncoder.FlushAsync();
                        // Rewinding is needed because writing leaves the position at the end,
                        // where the Bitmap constructor would find no image data.
                        stream.Seek(0);
                        using (var bitmap = new Bitmap(stream.AsStream()))
                        {
                            return GetFrameInfo(bitmap);
                        }
                    }                    
                }
                return null;
            }
            return ProcessFrameAsync();
        }
        


        /// <summary>
        /// Null or empty results become the fallback string. For the device type checked below,
        /// that fallback is then swapped for a second fixed string, so that device never reports
        /// the plain fallback.
        /// </summary>
        public static string NormalizeNullValueForDevice(string result, CamDevice camDevice)
        {
            if (String.IsNullOrEmpty(result))
            {
                result = EmptyDeviceFrameInfo;
            }

            // needed because of driver workaround - when turning screen black, sometimes the Lenovo CamDevice reports black screen, sometimes it doesn't and reports white screen 
            // if we always name it black screen, it will work most of the time
            if (camDevice.Type == CamDeviceType.Lenovo && String.Equals(result, EmptyDeviceFrameInfo))
            {
                result = "PXB:2073600$SAT:0.000$LUM:0.000$R:1.000$G:1.000$B:1.000";
            }

            return result;
        }

        /// <summary>
        /// Builds a $-separated list of key:value pairs: the count of non-black pixels, then the
        /// HSL and RGB channel means. The means use N3 with EN-GB culture, so they always have
        /// three decimals and a dot separator. For example, a red mean of 127.25 prints as
        /// R:127.250.
        /// </summary>
        public static string GetFrameInfo(Bitmap bitmap)
        {
            if (bitmap != null)
            {
                ImageStatistics statistics = new ImageStatistics(bitmap);
                ImageStatisticsHSL statisticsHSL = new ImageStatisticsHSL(bitmap);

                CultureInfo ci = new CultureInfo("EN-GB");
                
                return $"PXB:{statistics.PixelsCountWithoutBlack}" +
                        $"$SAT:{statisticsHSL.Saturation.Mean.ToString("N3", ci)}$LUM:{statisticsHSL.Saturation.Mean.ToString("N3", ci)}" +
                        $"$R:{statistics.Red.Mean.ToString("N3", ci)}$G:{statistics.Green.Mean.ToString("N3", ci)}$B:{statistics.Blue.Mean.ToString("N3", ci)}";
            }
            return null;

        }
        #endregion

    }
}
