/*
 * Runs a side menu window pinned to the top-left of the primary screen's working area. Its
 * BorderCnt panel slides horizontally open or closed when IsClosed changes, and can be dragged
 * vertically. Whether MainGrid is shown follows isDesktopMenuActive, which messenger actions,
 * whiteboard activation and meeting changes set before calling ResetGridVisibility. While the grid
 * is shown, a global mouse hook watches clicks: one outside the grid collapses the apps panel and,
 * with the whiteboard active, closes the menu after 200 ms unless a click inside cancels it.
 * OnLoaded wires this up, and OnUnloaded drops the hook, the timer and the property subscriptions.
 */
using Artefact.Animation;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using WhiteboardBase;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Resources;

namespace GarlaNix
{
    /// <summary>
    /// Interaction logic for MenuWindow.xaml
    /// </summary>
    public partial class MenuWindow : BaseWindow, IFixedWindow, IAlwaysActiveWindow
    {
        /// <summary>
        /// Defaults to true, so the menu starts closed; WPF does not run the change callback for a
        /// default value, which is why OnLoaded calls the instance OnIsClosedChanged itself.
        /// </summary>
        public static readonly DependencyProperty IsClosedProperty = DependencyProperty.Register(nameof(IsClosed), typeof(bool), typeof(MenuWindow), new PropertyMetadata(true, OnIsClosedChanged));
        /// <summary>
        /// Exists only while MainGrid is active; ResetGridVisibility creates it and
        /// DisposeMouseHook releases it.
        /// </summary>
        private MouseHook mouseHook;
        /// <summary>
        /// Non-null while a delayed close from CloseWithDelay may be pending; StopAutoClose cancels
        /// and clears it.
        /// </summary>
        private CancellationTokenSource autoCloseCTS;
        /// <summary>
        /// Starts true so the first ResetGridVisibility in OnLoaded shows MainGrid while layout
        /// sizes are measured.
        /// </summary>
        private bool isDesktopMenuActive = true;

        #region Events
        public event EventHandler IsClosedChanged;
        #endregion

        #region Properties
        public bool IsClosed
        {
            get { return (bool)GetValue(IsClosedProperty); }
            private set { SetValue(IsClosedProperty, value); }
        }
        #endregion

        #region Constructors
        public MenuWindow() : base(true)
        {
            this.InitializeComponent();
            ManipulationUtils.NormalizeMatrixTransform(BorderCnt);
        }
        #endregion

        #region ContentControl Event Handlers

        protected override void OnInitialized()
        {
            // Clearing Owner keeps the menu from being minimized, closed or kept on top together
            // with another window.
            this.Owner = null;
        }

        protected override void OnLoaded()
        {
           
            base.OnLoaded();
            TouchUtils.MousePointerDevice.RegisterEvents(this);

            SetPosition();

            ActivateApplicationCommands();
           
            AppBase.Current.PropertyChanged += Application_PropertyChanged;
            ApplicationManager.Default.PropertyChanged += ApplicationManager_PropertyChanged;
            ResetGridVisibility();

            // Layout is forced while MainGrid is still visible, because a collapsed grid reports
            // ActualHeight 0. With grid height G and panel height B, the bounding rect starts at y
            // = -(G - B)/2 - B/2 and is G + B tall; for example, G 1000 and B 400 give y from -500
            // to 900.
            UpdateLayout();

            // setup all manipulation options
            ManipulationUtils.SetManipulationOptions(BorderCnt, new ManipulationOptions()
            { 
                ManipulationModes = ManipulationModes.TranslateY,
                LimitDragInBounding = false, 
                BoundingMode = BoundingMode.InsideBoundaries,
                
                BoundingRect = new Rect(
                    0,
                    -(MainGrid.ActualHeight - BorderCnt.ActualHeight) / 2 - BorderCnt.ActualHeight / 2,
                    BorderCnt.ActualWidth,
                    MainGrid.ActualHeight + BorderCnt.ActualHeight
                    ),

            });

            // Clears BorderCnt's in-manipulation flag, stores the decomposed current transform as
            // its manipulation data and marks the event handled; it is inserted at position 0 of
            // the ManipulationCompleted handlers.
            EventHandler<ManipulationCompletedEventArgs> manipulationCompletedHandler = delegate (object sender, ManipulationCompletedEventArgs e)
            {
                BorderCnt.SetValue(ManipulationUtils.IsInManipulationPropertyKey, false);
                Transformation2D data = BorderCnt.RenderTransform.Value.Decompose2D();
                ManipulationUtils.SetManipulationData(BorderCnt, data);
                e.Handled = true;
            };

            BorderCnt.InsertRouteEventHandler("ManipulationCompleted", manipulationCompletedHandler, 0);

            // Applies the initial closed state with a zero time value, so the panel is placed at
            // its closed offset without a visible slide.
            OnIsClosedChanged(0d);
            // Once measuring is done the grid is collapsed again, which also disposes the mouse
            // hook started during setup.
            isDesktopMenuActive = false;
            ResetGridVisibility();
            UpdateLayout();
            HideFromTaskBar(this.Handle);

            // IsVisibleChanged also fires when the window itself is hidden or shown; the direct
            // call below sends the starting state.
            MainGrid.IsVisibleChanged += (sx, ex) =>
            {
                SendMenuVisibility();
            };
            SendMenuVisibility();
        }

        private void SendMenuVisibility()
        {
            Messenger.Default.Notify("AppPipeEvents", new object[] { "MainMenuVisibility:" + MainGrid.IsVisible.ToString() });
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            // The hook and any pending close are stopped along with the property subscriptions
            // made in OnLoaded.
            DisposeMouseHook();
            StopAutoClose();
            AppBase.Current.PropertyChanged -= Application_PropertyChanged;
            ApplicationManager.Default.PropertyChanged -= ApplicationManager_PropertyChanged;
        }
        #endregion

        private void SetPosition()
        {
            var size = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // The width is divided by the DPI factor and truncated, so Width 100 with factor 1.5
            // gives cx 66. The height is the full working-area height, and the position is its
            // top-left corner.
            double dpiRatio = this.GetDpiFactor();
            int cx = (int)(this.Width / dpiRatio);
            int cy = size.Height;
            SystemUtils.SetWindowPos(this.Handle, 0, size.Left, size.Top, cx, cy, 4 | 16 | 512);
        }

        /// <summary>
        /// Each action runs on the UI thread; Dispatcher.Invoke at Send priority blocks the sender
        /// until the handler has finished.
        /// </summary>
        private void ActivateApplicationCommands()
        {

            Messenger.Default.RegisterAction(this, "AppScreencaptureStarted", new Action(delegate ()
            {
                Dispatcher.Invoke(delegate ()
                {
                    this.TryHide();
                }, System.Windows.Threading.DispatcherPriority.Send);

            }));

            Messenger.Default.RegisterAction(this, "AppScreencaptureEnded", new Action(delegate ()
            {
                Dispatcher.Invoke(delegate ()
                {
                    this.TryShow();
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));

            // reset visibility of main menu on the UI thread when the meeting ends
            Messenger.Default.RegisterAction(this, "AppUserEndMeeting", new Action(delegate ()
            {
                Dispatcher.Invoke(delegate ()
                {
                    isDesktopMenuActive = false;
                    ResetGridVisibility();
                }, System.Windows.Threading.DispatcherPriority.Send);
            }));

            // Returns the InvokeAsync task, so a sender awaiting it resumes only after the new
            // visibility has been applied.
            Messenger.Default.RegisterAction(this, "SetDesktopMenuVisible", new Func<bool, Task>((visible) =>
            {
                return Dispatcher.InvokeAsync(() => {
                    isDesktopMenuActive = visible;
                    ResetGridVisibility();
                }).Task;
            }));

        }

       
        /// <summary>
        /// Keeps visibility, the mouse hook and the auto-close timer in step with
        /// isDesktopMenuActive; the null check stops repeated calls from starting a second hook.
        /// </summary>
        private void ResetGridVisibility()
        {
            MainGrid.Visibility = isDesktopMenuActive ? Visibility.Visible : Visibility.Collapsed;
            if (isDesktopMenuActive)
            {
                if (mouseHook == null)
                {
                    mouseHook = new MouseHook();
                    mouseHook.MouseDown += HookMouseDownEvent;
                    mouseHook.Start();
                }
            }
            else
            {
                DisposeMouseHook();
                StopAutoClose();
            }
        }

        private static void HideFromTaskBar(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return;
            // Reads the extended style at index -20 and ORs in bit 0x80, writing back only when
            // that bit was not already set; a zero handle is ignored.
            var exstyle = SystemUtils.GetWindowLong(hwnd, -20);
            var newstyle = exstyle | 0x00000080;
            if (exstyle != newstyle)
            {
                SystemUtils.SetWindowLong(hwnd, -20, newstyle);
            }
        }

        /// <summary>
        /// Also false when the window itself is hidden, because IsVisible takes ancestors into
        /// account, not only the grid's own Visibility.
        /// </summary>
        public bool IsMenuActive
        {
            get { return MainGrid.IsVisible; }
        }

        private void DisposeMouseHook()
        {
            if (mouseHook != null)
            {
                // The handler is detached before disposal and the field nulled, so the next
                // ResetGridVisibility creates a fresh hook.
                mouseHook.MouseDown -= HookMouseDownEvent;
                mouseHook.Dispose();
                mouseHook = null;
            }
        }

        private void StopAutoClose()
        {
            // The null-conditional calls do nothing when no close is pending; cancelling before
            // disposing sets the token that CloseWithDelay checks.
            autoCloseCTS?.TryCancel();
            autoCloseCTS?.Dispose();
            autoCloseCTS = null;
        }

        private async void CloseWithDelay(TimeSpan delay)
        {
            // A new call cancels any earlier pending close, so only the latest delay counts.
            StopAutoClose();
            autoCloseCTS = new CancellationTokenSource();
            CancellationToken cancel = autoCloseCTS.Token;
            
            // The empty continuation absorbs the cancellation of Task.Delay so the await never
            // throws; the token is checked instead.
            await Task.Delay(delay, cancel).ContinueWith(t => { });
            if (cancel.IsCancellationRequested)
            {
                return;
            }
            IsClosed = true;
        }

        /// <summary>
        /// Does nothing while closed. A click outside MainGrid collapses the apps panel and, with
        /// the whiteboard active, starts a 200 ms close; a click inside cancels that close, so
        /// clicking back in within 200 ms keeps the menu open.
        /// </summary>
        private void HookMouseDownEvent(object sender, HookMouseEvent e)
        {
            if (IsClosed)
            {
                return;
            }
            if (!MainGrid.IsPointOverElement(SystemUtils.GetCursorPos(MainGrid)))
            {
                if(AppBase.Current.IsWhiteboardActive)
                {
                    CloseWithDelay(TimeSpan.FromMilliseconds(200));
                }
                CloseAppsBars();
            }
            else
            {
                StopAutoClose();
            }
        }

        private void Application_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AppBase.Current.IsWhiteboardActive))
            {
                if (AppBase.Current.IsWhiteboardActive)
                {
                    isDesktopMenuActive = true;
                    ResetGridVisibility();
                    System.Windows.Forms.Application.DoEvents();
                   
                    // With zero delay the close happens as soon as the continuation runs, so
                    // activating the whiteboard leaves the grid shown but the panel slid closed.
                    CloseWithDelay(TimeSpan.FromMilliseconds(0));
                }
                else
                {
                    // Assigning true when IsClosed is already true raises no change callback, so
                    // the explicit StopAutoClose below is still needed to cancel a pending close.
                    IsClosed = true;
                    // if the whiteboard is closed : stop closetimer
                    StopAutoClose();
                }
            }
        }

        private void ApplicationManager_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ApplicationManager.Default.ScreenBounds))
            {
                SetPosition();
            }
            else if(e.PropertyName == nameof(ApplicationManager.Default.CurrentMeeting))
            {
                // Without DeleteFoldersOnDispose the grid is activated; otherwise the current
                // isDesktopMenuActive value is applied unchanged.
                if(!ApplicationManager.Default.CurrentMeeting.DeleteFoldersOnDispose)
                {
                    isDesktopMenuActive = true;
                }
                ResetGridVisibility();
            }
        }

        private async void BarButton_Click(object sender, RoutedEventArgs e)
        {
            // Hit testing stays off for about 450 ms, so repeated taps cannot toggle the panel
            // again while it slides.
            IsHitTestVisible = false;
            await Task.Delay(50);
            System.Windows.Forms.Application.DoEvents();
            IsClosed = !IsClosed;
            await Task.Delay(400);
            IsHitTestVisible = true;
        }

        private void BorderCnt_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            CloseAppsBars();
        }

        private void ButtonApps_Click(object sender, RoutedEventArgs e)
        {
            if (this.AppsCnt.IsVisible)
            {
                CloseAppsBars();
            }
            else
            {
                // AppButton ignores input while the apps panel is open; CloseAppsBars restores it.
                AppButton.IsHitTestVisible = false;
                AppsCnt.AutoAlphaCollapsedTo(1);
                AppsCnt.SwapToFront();

            }
        }

        private void CloseAppsBars()
        {
            AppsCnt.AutoAlphaCollapsedTo(0);
            AppButton.IsHitTestVisible = true;
        }

        private async void AppsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AppsList.SelectedItem is AppItem app)
            {
                try
                {
                    // The selected app's Id is sent as a string. The panel closes only if the
                    // notification completes without throwing, and failures are logged when a
                    // logger can be resolved.
                    await Messenger.Default.NotifyAsync("StartApplicationMessage", new object[] { app.Id.ToString() });
                    CloseAppsBars();
                }
                catch (Exception ex)
                {
                    var log = ServiceLocator.Default.Resolve<ILogger>();
                    log?.Trace($"AppList selection  error: {ex.Message}");
                }
            }
        }

        private void ButtonTaskSwitcher_Click(object sender, RoutedEventArgs e)
        {
            SystemUtils.SimulateTaskSwitcherAsync();
        }

        private async void ButtonHome_Click(object sender, RoutedEventArgs e)
        {
            IsHitTestVisible = false;
            await Task.Delay(50);
            System.Windows.Forms.Application.DoEvents();
            AppBase.Current.IsWhiteboardActive = !AppBase.Current.IsWhiteboardActive;
            // Check if the ZORDER option is activated
            if ((AppBase.Current.IsWhiteboardActive == false) && ApplicationManager.Default.SetWhiteboardInBottom)
            {
                // Whiteboard is closed, so minimize all other windows
                var layerWindow = (from win in Application.Current.Windows.Cast<Window>() where win is LayerWindow select (LayerWindow)win).FirstOrDefault();
                // layerWindow?.Handle yields null when no LayerWindow is open, and then nothing is
                // minimized.
                var layer = layerWindow?.Handle;
                if (layer != null)
                {
                    SystemUtils.MinimizeOtherWindows((IntPtr)layer);
                }                
            }

            await Task.Delay(400);
            IsHitTestVisible = true;
        }


        /// <summary>
        /// Forwards every IsClosed change to the instance handler with its default 0.5 time value.
        /// </summary>
        private static void OnIsClosedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MenuWindow).OnIsClosedChanged();
        }

        /// <summary>
        /// Cancels any pending close and collapses the apps panel, then eases BorderCnt to a new
        /// matrix that keeps the current vertical drag offset. When closed, X moves left by
        /// ToolsCnt's width plus both horizontal margins, so width 80 with margins 10 and 10 gives
        /// -100; when open, X returns to 0. The new matrix carries translation only.
        /// </summary>
        private void OnIsClosedChanged(double delay = 0.5)
        {
            StopAutoClose();
            CloseAppsBars();

            double prevOffsetY;
            double offsetX;
            if (IsClosed)
            {
                Matrix transform = BorderCnt.RenderTransform.Value;
                prevOffsetY = transform.OffsetY;
                offsetX = -(ToolsCnt.ActualWidth + ToolsCnt.Margin.Right + ToolsCnt.Margin.Left);
                ArtefactAnimator.AddEase(BorderCnt.RenderTransform, MatrixTransform.MatrixProperty, new Matrix { OffsetX = offsetX, OffsetY = prevOffsetY }, delay, AnimationTransitions.SineEaseOut, 0d);
            }
            else
            {
                Matrix transform = BorderCnt.RenderTransform.Value;
                prevOffsetY = transform.OffsetY;
                offsetX = 0;
                ArtefactAnimator.AddEase(BorderCnt.RenderTransform, MatrixTransform.MatrixProperty, new Matrix { OffsetX = offsetX, OffsetY = prevOffsetY }, delay, AnimationTransitions.SineEaseOut, 0d);
            }
            IsClosedChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
