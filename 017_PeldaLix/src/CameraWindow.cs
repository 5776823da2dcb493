/*
 * Hosts a live preview of a capture device: video goes through a UWP CaptureElement inside a
 * WindowsXamlHost, and audio is routed from a chosen input device to the default output through an
 * AudioGraph. The window is shown or hidden by broadcast messages, by stream-activity events from
 * a StreamCamDetector, or by its own frame-stop monitor, and it is hidden rather than closed.
 * TryActivateWindowAsync stops the detector, enumerates devices, then starts audio and video.
 * TryHideWindowAsync reverses this and restarts the detector. Each preview session owns a
 * CancellationTokenSource whose cancellation disposes that session's capture objects, so any Stop
 * call tears down everything its start method created.
 */
using Microsoft.Toolkit.Wpf.UI.XamlHost;
using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Helper;
using Galvitia.State.Enum;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Render;
using WinForms = System.Windows.Forms;
using WinMedia = Windows.Media.Audio;

namespace PeldaLix
{
    /// <summary>
    /// Interaction logic for CameraWindow.xaml
    /// </summary>
    public partial class CameraWindow : Window
    {
        #region Dependency Properties
        /// <summary>
        /// Name of the camera the preview should open. It is seeded from App settings in the
        /// constructor and overwritten with the actual device name each time a video preview
        /// starts.
        /// </summary>
        public static readonly DependencyProperty SelectedVideoDeviceNameProperty =
            DependencyProperty.Register(nameof(SelectedVideoDeviceName), typeof(string), typeof(CameraWindow), new PropertyMetadata(string.Empty));

        public string SelectedVideoDeviceName
        {
            get { return (string)GetValue(SelectedVideoDeviceNameProperty); }
            set { SetValue(SelectedVideoDeviceNameProperty, value); }
        }

        /// <summary>
        /// Name of the audio input routed to the speakers. It is set to null when the user picks
        /// the empty entry in the audio list.
        /// </summary>
        public static readonly DependencyProperty SelectedAudioDeviceNameProperty =
           DependencyProperty.Register(nameof(SelectedAudioDeviceName), typeof(string), typeof(CameraWindow), new PropertyMetadata(string.Empty));

        public string SelectedAudioDeviceName
        {
            get { return (string)GetValue(SelectedAudioDeviceNameProperty); }
            set { SetValue(SelectedAudioDeviceNameProperty, value); }
        }

        /// <summary>
        /// Borderless maximized mode. The change callback rewrites the window chrome, so the
        /// private setter and the F11 and double-tap toggles all go through InFullscreenChanged.
        /// </summary>
        public static readonly DependencyProperty InFullscreenProperty =
           DependencyProperty.Register(nameof(InFullscreen), typeof(bool), typeof(CameraWindow), new PropertyMetadata(false, InFullscreenChanged));

        public bool InFullscreen
        {
            get { return (bool)GetValue(InFullscreenProperty); }
            private set { SetValue(InFullscreenProperty, value); }
        }

        /// <summary>
        /// Switches between borderless and framed chrome. Clearing Style drops the template's
        /// custom frame in fullscreen, and leaving fullscreen reloads "CameraWindowStyle", which
        /// rebuilds the template and its buttons through OnApplyTemplate.
        /// </summary>
        private static void InFullscreenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CameraWindow @this)
            {
                if ((bool)e.NewValue)
                {
                    @this.ResizeMode = ResizeMode.NoResize;
                    @this.WindowStyle = WindowStyle.None;
                    @this.Style = null;

                    // Once the window has a handle, it is sent through Normal and then Maximize
                    // with native calls so it is maximized again after the style change. Before
                    // initialization, setting WindowState is enough.
                    if (@this.IsInitialized)
                    {
                        var hwnd = new WindowInteropHelper(@this).EnsureHandle();
                        Interop.ShowWindow(hwnd, ShowWindowCommands.Normal);
                        Interop.ShowWindow(hwnd, ShowWindowCommands.Maximize);
                    }
                    else
                    {
                        @this.WindowState = WindowState.Maximized;
                    }
                }
                else
                {
                    @this.ResizeMode = ResizeMode.CanResize;
                    @this.WindowStyle = WindowStyle.SingleBorderWindow;
                    @this.WindowState = WindowState.Maximized;
                    @this.Style = @this.TryFindResource("CameraWindowStyle") as Style;
                }
            }
        }
        #endregion

        /// <summary>
        /// Single XAML host reused across sessions. It is created lazily by
        /// InitializeCaptureElement, and its child is always the CaptureElement.
        /// </summary>
        private WindowsXamlHost windowHost;
        /// <summary>
        /// Token source for the current video session. Cancelling it disposes that session's
        /// MediaCapture, frame reader and timer through the callbacks registered in
        /// StartVideoPreviewAsync and AddFrameStopHandler.
        /// </summary>
        private CancellationTokenSource startVideoCTS;
        /// <summary>
        /// Token source for the current audio session. Cancelling it disposes the AudioGraph built
        /// in StartAudioPreviewAsync.
        /// </summary>
        private CancellationTokenSource startAudioCTS;
        /// <summary>
        /// Stays null unless HDMI monitoring is enabled and a video device name is configured.
        /// Every use checks for null first.
        /// </summary>
        private StreamCamDetector streamCamDetector;

        /// <summary>
        /// Last value received in a "CanStartInstantMeeting=..." broadcast. It decides whether
        /// detected stream activity opens the window or asks the other side to show a popup
        /// instead.
        /// </summary>
        private bool _canStartInstantMeeting = true;

        public ObservableCollection<DeviceInformation> VideoDeviceList { get; } = new ObservableCollection<DeviceInformation>();

        /// <summary>
        /// The list starts with a null entry during enumeration, which stands for "no audio" in the
        /// device switcher.
        /// </summary>
        public ObservableCollection<DeviceInformation> AudioDeviceList { get; } = new ObservableCollection<DeviceInformation>();

        public CameraWindow()
        {
            // The App values must be copied before InitializeComponent so bindings and the
            // fullscreen chrome see them on first layout.
            SelectedVideoDeviceName = App.HdmiVideoDeviceName;
            SelectedAudioDeviceName = App.HdmiAudioDeviceName;
            InFullscreen = App.InFullscreen;

            InitializeComponent();

            Logger.Debug($"Hdmi VideoDeviceName: {SelectedVideoDeviceName}, AudioDeviceName: {SelectedAudioDeviceName}, MonitorEnebled: {App.HdmiMonitorEnabled}, InFullscreen: {App.InFullscreen}");
            // When the window is not shown at load, it starts hidden and builds the XAML host
            // early, so a later activation can reuse it. Otherwise activation runs once the window
            // is loaded.
            if (!App.ShowOnLoad)
            {
                this.Visibility = Visibility.Hidden;
                InitializeCaptureElement();
            }
            else
            {
                this.Loaded += Window_Loaded;
            }

            if (App.HdmiMonitorEnabled && !string.IsNullOrEmpty(SelectedVideoDeviceName))
            {
                InitializeStreamCamDetector(SelectedVideoDeviceName);
            }
        }


        private HwndSource _hwndSource;
        /// <summary>
        /// EnsureHandle creates the HWND without showing the window, so broadcast messages can be
        /// received while the window is still hidden.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            var hwnd = new WindowInteropHelper(this).EnsureHandle();
            _hwndSource = Interop.AttachBroadcastMessage(hwnd, OnBroadcastMessage);
            Interop.SendMessageToPod("CameraWindowInitialized");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TryActivateWindowAsync(SelectedVideoDeviceName, SelectedAudioDeviceName);
        }

        /// <summary>
        /// Disposes the message hook, cancels both preview sessions and disposes the detector.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            _hwndSource?.Dispose();
            StopVideoPreview();
            StopAudioPreview();
            streamCamDetector?.Dispose();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is always cancelled, so the window only hides and stays available for the
            // next broadcast or detector event.
            e.Cancel = true;
            TryHideWindowAsync();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F11)
            {
                this.InFullscreen = !this.InFullscreen;
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Template parts are looked up by name and wired only if present. The fullscreen style
        /// clears Style, so some of these parts may be missing.
        /// </summary>
        public override void OnApplyTemplate()
        {
            var minimizeButton = this.GetTemplateChild("minimizeButton") as Button;
            if (minimizeButton is not null)
            {
                minimizeButton.Click += MinimizeButton_Click;
            }

            var restoreButton = this.GetTemplateChild("restoreButton") as Button;
            if (restoreButton is not null)
            {
                restoreButton.Click += RestoreButton_Click;
            }

            var closeButton = this.GetTemplateChild("closeButton") as Button;
            if (closeButton is not null)
            {
                closeButton.Click += CloseButton_Click;
            }

            var moveRectangle = this.GetTemplateChild("moveRectangle") as Rectangle;
            if (moveRectangle is not null)
            {
                moveRectangle.PreviewMouseDown += MoveRectangle_PreviewMouseDown;
            }

            base.OnApplyTemplate();
        }

        /// <summary>
        /// Returns the shared CaptureElement. On first use it shows the "Loading" placeholder and
        /// pumps messages with DoEvents so the placeholder is painted before the XAML host is
        /// built. Later calls return the existing child.
        /// </summary>
        private Windows.UI.Xaml.Controls.CaptureElement InitializeCaptureElement()
        {
            Windows.UI.Xaml.Controls.CaptureElement capturePreview = null;

            if (windowHost is null)
            {
                MainPanel.Child = new Control() { Style = this.TryFindResource("Loading") as Style };
                this.UpdateLayout();
                WinForms.Application.DoEvents();

                windowHost = new WindowsXamlHost();
                capturePreview = new Windows.UI.Xaml.Controls.CaptureElement();
                windowHost.Child = capturePreview;
                capturePreview.DoubleTapped += CapturePreview_DoubleTapped;
            }
            else
            {
                capturePreview = windowHost.Child as Windows.UI.Xaml.Controls.CaptureElement;
            }

            return capturePreview;
        }

        private void CapturePreview_DoubleTapped(object sender, Windows.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            this.InFullscreen = !this.InFullscreen;
        }

        /// <summary>
        /// Subscribes before starting so activity reported right after start is not missed.
        /// TryStartAsync is not awaited here.
        /// </summary>
        private void InitializeStreamCamDetector(string deviceName)
        {
            streamCamDetector = new StreamCamDetector(deviceName);
            streamCamDetector.StreamActiveChanged += StreamCamDetector_StreamActiveChanged;
            streamCamDetector.TryStartAsync();
        }
        /// <summary>
        /// Parses "Command" or "Command=bool" broadcasts. For example,
        /// "CanStartInstantMeeting=true" splits into two parts and sets boolValue to true. A
        /// message with no '=' or an unparsable value leaves boolValue false. Every action is
        /// marshalled to the UI dispatcher because the window and its fields are only used there.
        /// </summary>
        private void OnBroadcastMessage(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                var boolValue = false;
                var messages = message.Split('=');
                if (messages.Length > 1)
                {
                    bool.TryParse(messages[1], out boolValue);
                }

                if (string.Equals(messages[0], "ToggleHdmiCamera", StringComparison.OrdinalIgnoreCase))
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (this.IsVisible)
                        {
                            TryHideWindowAsync();
                        }
                        else
                        {
                            TryActivateWindowAsync(SelectedVideoDeviceName, SelectedAudioDeviceName);
                        }
                    });
                }
                else if (string.Equals(messages[0], "CloseHdmiCamera", StringComparison.OrdinalIgnoreCase))
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        TryHideWindowAsync();
                    });
                }
                else if (string.Equals(messages[0], "CanStartInstantMeeting", StringComparison.OrdinalIgnoreCase))
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        _canStartInstantMeeting = boolValue;
                        // Becoming allowed while hidden opens the window at once if the detector
                        // already reports an active stream. It uses the detector's camera name
                        // rather than the configured one.
                        if (_canStartInstantMeeting && !this.IsVisible)
                        {
                            if (streamCamDetector is not null && streamCamDetector.IsStarted && streamCamDetector.StreamActive)
                            {
                                TryActivateWindowAsync(streamCamDetector.CamDevice.Name, SelectedAudioDeviceName);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Shows the window before any device work so the loading state is visible. Topmost is
        /// turned on only to bring the window to the front and is always turned off again in
        /// finally. Audio starts before video, and errors are logged, not rethrown.
        /// </summary>
        private async Task TryActivateWindowAsync(string videoDeviceName, string audioDeviceName)
        {
            try
            {
                Show();
                MaximizeToMain();
                Activate();
                this.UpdateLayout();
                WinForms.Application.DoEvents();
                Topmost = true;

                InFullscreen = App.InFullscreen;
                this.Focus();

                //Stop stream cam detection
                if (streamCamDetector is not null)
                {
                    await streamCamDetector.TryStopAsync();
                }

                await EnumerateDevicesAsync();
                await InitializeAudioPreviewAsync(audioDeviceName);
                await InitializeVideoPreviewAsync(videoDeviceName);

                // Sleep is disabled only after the previews have been started, and the other side
                // is told that mirroring is active.
                SleepModeService.Default.Disable();
                SendScreenMirroringToPod(true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(TryActivateWindowAsync));
            }
            finally
            {
                Topmost = false;
            }
        }

        /// <summary>
        /// Reverses TryActivateWindowAsync: it reports mirroring off, hides the window, cancels
        /// both sessions and restarts detection. Putting the "Loading" placeholder back removes the
        /// XAML host from MainPanel, which the frame-stop action checks before hiding again.
        /// </summary>
        private async Task TryHideWindowAsync()
        {
            try
            {
                SendScreenMirroringToPod(false);

                this.Hide();
                StopVideoPreview();
                StopAudioPreview();

                MainPanel.Child = new Control() { Style = this.TryFindResource("Loading") as Style };

                // Start stream cam detection
                if (streamCamDetector is not null)
                {
                    await streamCamDetector.TryStartAsync();
                }

                SleepModeService.Default.Restore();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(TryHideWindowAsync));
            }
            finally
            {
                // A full blocking collection runs after every hide, even a failed one, and
                // releases the objects the cancelled sessions dropped.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                Topmost = false;
            }
        }

        /// <summary>
        /// Refills both lists from a fresh device query on each activation.
        /// </summary>
        private async Task EnumerateDevicesAsync()
        {
            try
            {
                var videoDevices = await DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture);
                VideoDeviceList.Clear();
                for (int i = 0; i < videoDevices.Count; i++)
                {
                    VideoDeviceList.Add(videoDevices[i]);
                }

                var audioDevices = await DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.AudioCapture);
                AudioDeviceList.Clear();
                // The leading null entry is the "no audio" choice, and InitializeAudioPreviewAsync
                // skips it through r?.Name.
                AudioDeviceList.Add(null);
                for (int i = 0; i < audioDevices.Count; i++)
                {
                    AudioDeviceList.Add(audioDevices[i]);
                }

                var switchBtn = this.GetTemplateChild("switchButton") as FrameworkElement;
                if (switchBtn is not null)
                {
                    // The switch button is visible when there is a choice to make. With one camera
                    // and one microphone, AudioDeviceList holds 2 entries, including the null
                    // entry, so the button shows. With one camera and no microphone it stays
                    // hidden.
                    switchBtn.Visibility = (VideoDeviceList?.Count > 1 || AudioDeviceList?.Count > 1) ? Visibility.Visible : Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(EnumerateDevicesAsync));
            }
        }

        private void SetTitle(string title)
        {
            this.Title = title ?? string.Empty;
        }

        /// <summary>
        /// Places the application's main window, not this one, in the center of the primary
        /// screen's working area and then maximizes it. For a 1920x1080 working area at (0,0), this
        /// gives half sizes 960x540 and a rectangle at (480,270) sized 960x540.
        /// </summary>
        private void MaximizeToMain()
        {
            var primaryScreen = WinForms.Screen.AllScreens.FirstOrDefault(s => s.Primary);
            if (primaryScreen is not null)
            {
                var ownerHwnd = new WindowInteropHelper(Application.Current.MainWindow).EnsureHandle();
                Interop.ShowWindow(ownerHwnd, ShowWindowCommands.Normal);

                var windowHeight = primaryScreen.WorkingArea.Height / 2;
                var windowWidth = primaryScreen.WorkingArea.Width / 2;
                Interop.SetWindowPos(
                                           ownerHwnd,
                                           IntPtr.Zero,
                                           primaryScreen.WorkingArea.Left + windowWidth / 2,
                                           primaryScreen.WorkingArea.Top + windowHeight / 2,
                                           primaryScreen.WorkingArea.Width - windowWidth,
                                           primaryScreen.WorkingArea.Height - windowHeight,
                                           0x0040); // 0x0040 = SWP_SHOWWINDOW
                Interop.ShowWindow(ownerHwnd, ShowWindowCommands.Maximize);
            }
        }

        /// <summary>
        /// Picks a camera by case-insensitive name. If no name matches and exactly one camera
        /// exists, that camera is used. With several cameras and no match, the selector is shown.
        /// With none, "NoCamera" is shown. The preview gets one retry.
        /// </summary>
        private async Task InitializeVideoPreviewAsync(string videoDeviceName)
        {
            try
            {
                StopVideoPreview();

                if (VideoDeviceList.Count > 0)
                {
                    var videoDevice = VideoDeviceList.FirstOrDefault(r => !string.IsNullOrEmpty(videoDeviceName) &&
                        string.Equals(r.Name, videoDeviceName, StringComparison.OrdinalIgnoreCase));
                    if (videoDevice is null && VideoDeviceList.Count == 1)
                    {
                        videoDevice = VideoDeviceList[0];
                    }
                    if (videoDevice is null)
                    {
                        MainPanel.Child = new Control() { Style = this.TryFindResource("CameraSelector") as Style };
                        return;
                    }
                    await StartVideoPreviewAsync(videoDevice, 1);
                }
                else
                {
                    MainPanel.Child = new Control() { Style = this.TryFindResource("NoCamera") as Style };
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(InitializeVideoPreviewAsync));
            }
        }

        /// <summary>
        /// Starts one video session. attemptsLeft counts retries after a failure, and delay is
        /// waited, with cancellation, before starting. Because the method begins with
        /// StopVideoPreview, each call or retry cancels the previous session and disposes its
        /// MediaCapture first.
        /// </summary>
        private async Task StartVideoPreviewAsync(DeviceInformation videoDevice, int attemptsLeft = 0, TimeSpan? delay = null)
        {
            StopVideoPreview();
            startVideoCTS = new CancellationTokenSource();
            var defaultWaitTime = TimeSpan.FromMilliseconds(200);
            var cancel = startVideoCTS.Token;
            MediaCapture mediaCapture = null;

            try
            {
                if (delay is not null)
                {
                    await Task.Delay(delay.Value, cancel);
                }

                this.SetTitle(videoDevice.Name);
                this.SelectedVideoDeviceName = videoDevice.Name;

                var preview = this.InitializeCaptureElement();

                // The source is cleared before the host is put back into the panel, so the element
                // never shows a disposed capture.
                preview.Source = null;
                if (MainPanel.Child != windowHost)
                {
                    MainPanel.Child = windowHost;
                }

                // Video only, with no audio device. Shared read-only mode avoids taking exclusive
                // control of the camera. Frames stay in CPU memory, so the frame reader in
                // AddFrameStopHandler receives SoftwareBitmap data.
                var settings = new MediaCaptureInitializationSettings()
                {
                    AudioDeviceId = "",
                    VideoDeviceId = videoDevice?.Id ?? "",
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                };

                DisplayInformation.AutoRotationPreferences = DisplayOrientations.None;

                mediaCapture = new MediaCapture();
                // The callback runs on the UI context, so a cancel disposes this session's capture
                // there even while InitializeAsync is still pending.
                cancel.Register(() =>
                {
                    mediaCapture?.Dispose();
                }, useSynchronizationContext: true);

                mediaCapture.Failed += MediaCapture_Failed;
                // Failures reported after start use the same retry rule as the catch block below.
                // With attemptsLeft 1, the first failure retries after 200 ms with 0 left, and a
                // second failure shows the error view. The retry is not awaited, and it cancels
                // this session.
                void MediaCapture_Failed(MediaCapture sx, MediaCaptureFailedEventArgs ex)
                {
                    Logger.Error(new Exception("MediaCapture.Failed: " + ex.Message), nameof(StartVideoPreviewAsync));
                    if (!cancel.IsCancellationRequested)
                    {
                        if (attemptsLeft > 0)
                        {
                            this.StartVideoPreviewAsync(videoDevice, --attemptsLeft, defaultWaitTime);
                        }
                        else
                        {
                            this.ShowError();
                        }
                    }
                }

                await mediaCapture.InitializeAsync(settings);
                preview.Source = mediaCapture;
                await mediaCapture.StartPreviewAsync();

                // Frame-stop monitoring is attached only when the previewed camera's Id matches
                // the detector's device key, compared case-insensitively. The action hides the
                // window only while the live preview is in the panel.
                if (streamCamDetector != null)
                {
                    if (string.Equals(streamCamDetector.CamDevice?.Key, videoDevice.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        AddFrameStopHandler(mediaCapture, streamCamDetector.CamDevice, streamCamDetector.EmptyFrameInfo,
                            new Action(async () =>
                            {
                                try
                                {
                                    if (MainPanel.Child == windowHost)
                                    {
                                        await TryHideWindowAsync();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Errors seen after cancellation are expected during teardown
                                    // and are not logged.
                                    if (!cancel.IsCancellationRequested)
                                    {
                                        Logger.Error(ex, $"{nameof(AddFrameStopHandler)}.Action");
                                    }
                                }
                            }),
                            cancel);
                    }
                }
                preview = null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(StartVideoPreviewAsync));
                // A cancelled session never retries or shows an error, so a stop or device switch
                // ends it quietly.
                if (!cancel.IsCancellationRequested)
                {
                    if (attemptsLeft > 0)
                    {
                        this.StartVideoPreviewAsync(videoDevice, --attemptsLeft, defaultWaitTime);
                    }
                    else
                    {
                        this.ShowError();
                    }
                }
            }
        }

        /// <summary>
        /// Cancelling runs the disposal callbacks registered for the session. The source is then
        /// disposed and cleared, so a second call does nothing.
        /// </summary>
        private void StopVideoPreview()
        {
            startVideoCTS?.TryCancel();
            startVideoCTS?.Dispose();
            startVideoCTS = null;
        }

        private void ShowError()
        {
            // Invoke marshals the call to the UI thread because ShowError can be reached from the
            // MediaCapture.Failed callback. It stops both sessions so nothing keeps running behind
            // the error view.
            this.Dispatcher.Invoke(() =>
            {
                StopVideoPreview();
                StopAudioPreview();
                MainPanel.Child = new Control() { Style = this.TryFindResource("Error") as Style };
            });
        }

        /// <summary>
        /// Watches a running capture and posts action to the caller's context when the stream looks
        /// stopped. This happens either when a sampled frame's info equals emptyFrameInfo, or when
        /// no frame has arrived for over a second. Both checks wait 2.5 s after start. All
        /// resources are tied to cancel.
        /// </summary>
        private async void AddFrameStopHandler(MediaCapture mediaCapture, CamDevice camDevice, string emptyFrameInfo, Action action, CancellationToken cancel)
        {
            MediaFrameReader frameReader = null;
            DispatcherTimer checkTimer = null;
            try
            {
                cancel.ThrowIfCancellationRequested();
                // Captured before the first await, while still on the caller's UI context. The
                // frame handler and timer post action here, so it runs on that thread.
                var context = SynchronizationContext.Current;

                var startDate = DateTimeOffset.Now;
                var lastFrameDate = DateTimeOffset.Now;
                var lastFrameInfoProcessDate = DateTimeOffset.MinValue;
                var minStartTime = TimeSpan.FromSeconds(2.5);

                bool frameProcessing = false;

                var frameSource = mediaCapture.FrameSources.Values.FirstOrDefault();
                // Picks the largest-area format no wider than 1920. From 1280x720, 1920x1080 and
                // 3840x2160, this chooses 1920x1080. If no format qualifies, no reader is created,
                // and only the timer below can trigger action.
                var format = frameSource?.SupportedFormats.Where(x => x.VideoFormat.Width <= 1920).OrderByDescending(x => x.VideoFormat.Width * x.VideoFormat.Height).FirstOrDefault();
                if (format != null)
                {
                    await frameSource.SetFormatAsync(format);

                    cancel.ThrowIfCancellationRequested();

                    //Create FrameReader
                    frameReader = await mediaCapture.CreateFrameReaderAsync(frameSource, format.Subtype);
                    cancel.ThrowIfCancellationRequested();

                    // Every frame refreshes lastFrameDate for the timer. Content sampling runs
                    // only for devices with a continuous stream, after the 2.5 s warm-up, at most
                    // once every 3 s, and never while a previous sample is still being processed.
                    frameReader.FrameArrived += async (reader, args) =>
                    {
                        lastFrameDate = DateTimeOffset.Now;

                        if (!frameProcessing && camDevice.HasContinuousStream)
                        {
                            if (DateTimeOffset.Now - startDate > minStartTime &&
                                DateTimeOffset.Now - lastFrameInfoProcessDate > TimeSpan.FromSeconds(3))
                            {
                                try
                                {
                                    frameProcessing = true;
                                    using var frame = reader.TryAcquireLatestFrame();
                                    if (frame != null)
                                    {
                                        var bitmap = frame.VideoMediaFrame.SoftwareBitmap;
                                        if (bitmap != null)
                                        {
                                            // The frame is converted to Rgba8 before
                                            // GetFrameInfoAsync. An empty result never counts as a
                                            // match.
                                            using (var convertedBitmap = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Rgba8))
                                            {
                                                var lastFrameInfo = await VideoInputDeviceHelper.GetFrameInfoAsync(convertedBitmap, cancel);
                                                lastFrameInfo = VideoInputDeviceHelper.NormalizeNullValueForDevice(lastFrameInfo, camDevice);
                                                if (!string.IsNullOrEmpty(lastFrameInfo) &&
                                                    string.Equals(lastFrameInfo, emptyFrameInfo, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    context.Post(new SendOrPostCallback((o) =>
                                                    {
                                                        action?.Invoke();
                                                    }), null);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (!cancel.IsCancellationRequested)
                                    {
                                        Logger.Debug("FrameArrived failed: " + ex.Message);
                                    }
                                }
                                finally
                                {
                                    // Set in finally, so a failed sample also waits 3 s before the
                                    // next attempt.
                                    lastFrameInfoProcessDate = DateTimeOffset.Now;
                                    frameProcessing = false;
                                }
                            }
                        }
                    };

                    await frameReader.StartAsync();
                    cancel.ThrowIfCancellationRequested();
                    cancel.Register(() =>
                    {
                        frameReader?.Dispose();
                    }, useSynchronizationContext: true);
                }

                // Ticks every second on the dispatcher. After the warm-up, a gap of more than 1 s
                // since the last frame posts action. lastFrameDate is then reset, so a stalled
                // stream posts action again only after another full gap.
                checkTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                checkTimer.Tick += (source, e) =>
                {
                    if (DateTimeOffset.Now - startDate > minStartTime && DateTimeOffset.Now - lastFrameDate > TimeSpan.FromSeconds(1))
                    {
                        lastFrameDate = DateTimeOffset.Now;
                        context.Post(new SendOrPostCallback((o) =>
                        {
                            action?.Invoke();
                        }), null);
                    }
                };
                checkTimer.Start();
                cancel.Register(() =>
                {
                    checkTimer?.Stop();
                }, useSynchronizationContext: true);
            }
            catch (Exception ex)
            {
                // Partial setup is undone here, because the cancel registrations may not have been
                // made yet.
                if (!cancel.IsCancellationRequested)
                {
                    Logger.Error(ex, nameof(AddFrameStopHandler));
                }
                frameReader?.Dispose();
                checkTimer?.Stop();
            }
        }

        /// <summary>
        /// Audio is optional. No name, no match or only the null entry means no graph is started,
        /// and video still proceeds.
        /// </summary>
        private async Task InitializeAudioPreviewAsync(string audioDeviceName)
        {
            try
            {
                StopAudioPreview();

                if (AudioDeviceList.Count > 0)
                {
                    var audioDevice = AudioDeviceList.FirstOrDefault(r => !string.IsNullOrEmpty(audioDeviceName) &&
                        string.Equals(r?.Name, audioDeviceName, StringComparison.OrdinalIgnoreCase));

                    if (audioDevice is not null)
                    {
                        await StartAudioPreviewAsync(audioDevice);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, nameof(InitializeAudioPreviewAsync));
            }
        }

        /// <summary>
        /// Builds a lowest-latency AudioGraph that routes the chosen input device to the default
        /// output. Each step's status is checked, and a failure throws into the catch, which logs
        /// it unless the session was cancelled. The graph is disposed when the session token is
        /// cancelled.
        /// </summary>
        private async Task StartAudioPreviewAsync(DeviceInformation audioDevice)
        {
            StopAudioPreview();
            startAudioCTS = new CancellationTokenSource();
            var cancel = startAudioCTS.Token;

            try
            {
                this.SelectedAudioDeviceName = audioDevice.Name;

                var audioGraphSettings = new AudioGraphSettings(AudioRenderCategory.Media);
                audioGraphSettings.QuantumSizeSelectionMode = QuantumSizeSelectionMode.LowestLatency;
                CreateAudioGraphResult audioGraphResult = await AudioGraph.CreateAsync(audioGraphSettings);
                if (audioGraphResult.Status != AudioGraphCreationStatus.Success)
                {
                    throw new Exception($"Error on create graph {audioGraphResult.Status}");
                }

                WinMedia.AudioGraph audioGraph = audioGraphResult.Graph;

                cancel.Register(() =>
                {
                    audioGraph?.Dispose();
                }, useSynchronizationContext: true);

                CreateAudioDeviceOutputNodeResult audioDeviceOutputNodeResult = await audioGraph.CreateDeviceOutputNodeAsync();
                if (audioDeviceOutputNodeResult.Status != AudioDeviceNodeCreationStatus.Success)
                {
                    throw new Exception($"Error on create output node {audioDeviceOutputNodeResult.Status}");
                }
                AudioDeviceOutputNode audioDeviceOutput = audioDeviceOutputNodeResult.DeviceOutputNode;

                CreateAudioDeviceInputNodeResult audioDeviceInputNodeResult = await audioGraph.CreateDeviceInputNodeAsync(MediaCategory.Other, audioGraph.EncodingProperties, audioDevice);
                if (audioDeviceInputNodeResult.Status != AudioDeviceNodeCreationStatus.Success)
                {
                    throw new Exception($"Error on create input node {audioDeviceInputNodeResult.Status}");
                }
                audioDeviceInputNodeResult.DeviceInputNode.AddOutgoingConnection(audioDeviceOutput);

                audioGraph.Start();

                // If the session was cancelled during the awaits, the method exits through the
                // catch without logging, leaving the panel unchanged.
                cancel.ThrowIfCancellationRequested();

                if (MainPanel.Child != windowHost)
                {
                    MainPanel.Child = windowHost;
                }
            }
            catch (Exception ex)
            {
                if (!cancel.IsCancellationRequested)
                {
                    Logger.Error(ex, nameof(StartAudioPreviewAsync));
                }
            }
        }

        private void StopAudioPreview()
        {
            startAudioCTS?.TryCancel();
            startAudioCTS?.Dispose();
            startAudioCTS = null;
        }

        /// <summary>
        /// Sends "ScreenMirroring=True" or "ScreenMirroring=False" to the other side.
        /// </summary>
        private void SendScreenMirroringToPod(bool value)
        {
            if (value)
            {
                Interop.SendMessageToPod("ScreenMirroring=True");
            }
            else
            {
                Interop.SendMessageToPod("ScreenMirroring=False");
            }
        }

        #region TryStart/TryStop stream-cam

        /// <summary>
        /// Only transitions to an active stream matter, and only while the window is hidden. If
        /// instant meetings are allowed, the window opens on the detector's camera. Otherwise the
        /// other side is asked to show its popup.
        /// </summary>
        private void StreamCamDetector_StreamActiveChanged(object sender, EventArgs e)
        {
            var streamCamDetector = sender as StreamCamDetector;
            if (streamCamDetector?.StreamActive == true)
            {
                this.Dispatcher.InvokeAsync(() =>
                {
                    if (!this.IsVisible)
                    {
                        if (_canStartInstantMeeting)
                        {
                            TryActivateWindowAsync(streamCamDetector.CamDevice.Name, SelectedAudioDeviceName);
                        }
                        else
                        {
                            Interop.SendMessageToPod("openmeetingrequiredpopup");
                        }
                    }
                });
            }
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// A device in the button's Tag starts that camera with one retry. A null Tag stops video
        /// and leaves the empty host in place.
        /// </summary>
        private async void SwitchVideoButton_Click(object sender, RoutedEventArgs e)
        {
            var device = (sender as FrameworkElement)?.Tag as DeviceInformation;
            if (device is not null)
            {
                await StartVideoPreviewAsync(device, 1);
            }
            else
            {
                StopVideoPreview();
                if (MainPanel.Child != windowHost)
                {
                    MainPanel.Child = windowHost;
                }
            }
        }

        /// <summary>
        /// A null Tag is the "no audio" entry. It clears the selected name and stops the graph,
        /// while video keeps running.
        /// </summary>
        private async void SwitchAudioButton_Click(object sender, RoutedEventArgs e)
        {
            var device = (sender as FrameworkElement)?.Tag as DeviceInformation;
            if (device is not null)
            {
                await StartAudioPreviewAsync(device);
            }
            else
            {
                SelectedAudioDeviceName = null;
                StopAudioPreview();
                if (MainPanel.Child != windowHost)
                {
                    MainPanel.Child = windowHost;
                }
            }
        }

        /// <summary>
        /// Toggles the selector: if the named container is found in the visual tree, it is replaced
        /// by the preview host. Otherwise the "CameraSelector" view is shown.
        /// </summary>
        private void DevicesSelector_Click(object sender, RoutedEventArgs e)
        {
            var elem = this.FindRecursiveChild<FrameworkElement>(g => g.Name == "CameraSelectorCnt", 1000, false);
            if (elem is null)
            {
                MainPanel.Child = new Control() { Style = this.TryFindResource("CameraSelector") as Style };
            }
            else
            {
                MainPanel.Child = windowHost;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = (this.WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// A double click toggles maximize. Holding the left button then drags the window, and
        /// DragMove only runs while that button is down.
        /// </summary>
        private void MoveRectangle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                this.WindowState = (this.WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
            }

            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        #endregion
    }
}
