/*
 * Shows a full-screen maintenance notice on one monitor and lets the user close the whole
 * application by holding the left mouse button on an image. The constructor picks the message,
 * OnSourceInitialized hides the window from the taskbar and places and maximizes it on its screen,
 * and the two mouse handlers share a cancellation source that acts as a three-second hold timer.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Input;
using System.Threading.Tasks;

using ToolsLibraries;

namespace Lockscreen
{
    /// <summary>
    /// Interaction logic for LockerWindow.xaml
    /// </summary>
    public partial class LockerWindow : Window
    {
        private readonly Screen _openScreen;
        private readonly string _userName;
        /// <summary>
        /// Non-null only while a press is in progress; a release or a new press cancels it.
        /// </summary>
        private CancellationTokenSource unloadCTS;

        /// <summary>
        /// With no screen the window is not moved before maximizing, and with no name the generic
        /// message is shown.
        /// </summary>
        public LockerWindow() : this(null, null) { }
        public LockerWindow(Screen screen, string userName)
        {
            this._openScreen = screen;
            this._userName = userName;

            InitializeComponent();

            if (string.IsNullOrEmpty(this._userName))
            {
                this.MessageTxt.Text = LanguageDictionary.Default.GetValue("MaintenanceMessage", "Maintenance in progress...");
            }
            else
            {
                this.MessageTxt.Text = LanguageDictionary.Default.GetValue("UserMaintenanceMessage", "Maintenance by {userName} in progress...")
                    .Replace("{userName}", this._userName);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // ウィンドウハンドル取得
            WindowInteropHelper helper = new WindowInteropHelper(this);
            IntPtr myWindowHandle = helper.EnsureHandle();

            // タスクバーからボタンを消す
            int exStyle = (int)Win32.GetWindowLong(myWindowHandle, Win32.GWL_EXSTYLE);
            exStyle |= Win32.WS_EX_TOOLWINDOW;
            Win32.SetWindowLong(myWindowHandle, Win32.GWL_EXSTYLE, (IntPtr)exStyle);

            if (this._openScreen != null)
            {
                // Moves the window onto its screen first so the maximize below applies to that
                // monitor; a 1920x1080 screen at 0,0 gives position 1,1 and size 1918x1078.
                Win32.MoveWindow(myWindowHandle,
                    _openScreen.Bounds.Left + 1,
                    _openScreen.Bounds.Top + 1,
                    _openScreen.Bounds.Width - 2,
                    _openScreen.Bounds.Height - 2,
                    true);
            }

            this.WindowState = WindowState.Maximized; //最大化
        }

        private void Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.unloadCTS?.Cancel();
            this.unloadCTS?.Dispose();
            this.unloadCTS = new CancellationTokenSource();
            // The continuation runs off the UI thread, so Shutdown goes through the Dispatcher; a
            // release within 3000 ms cancels the delay, and the IsCanceled check then skips the
            // shutdown.
            Task.Delay(3000, this.unloadCTS.Token).ContinueWith((t) =>
            {
                if (t.IsCanceled)
                    return;

                this.Dispatcher.Invoke(() =>
                {
                    System.Windows.Application.Current.Shutdown();
                });
            });
        }

        private void Image_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.unloadCTS?.Cancel();
            this.unloadCTS?.Dispose();
            this.unloadCTS = null;
        }
    }
}
