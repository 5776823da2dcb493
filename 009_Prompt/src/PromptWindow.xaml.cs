/*
 * Shows a full-screen countdown prompt once per monitor, asking the user to allow a machine
 * restart or a screenshot. The constructor stores the settings and fills the message and button
 * texts from the language dictionary. OnSourceInitialized then keeps the window off the taskbar
 * and places it on its assigned screen before maximizing. App's timer calls SetRemainingTime each
 * second to refresh the countdown. The choice reaches the launcher through the process exit code:
 * Yes exits with 1, Cancel with 0, and holding the left mouse button for three seconds also exits
 * with 0.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Prompt
{
    /// <summary>
    /// MessageType enumeration
    /// </summary>
    public enum MessageType
    {
        RestartMachine,
        Screenshot,
    }

    /// <summary>
    /// PromptWindow class
    /// </summary>
    public partial class PromptWindow : Window
    {
        /// <summary>
        /// Sets the show state of the window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        // hide the window
        const int SW_HIDE = 0;

        readonly System.Windows.Forms.Screen _openScreen; // The screen that opened the current window.
        readonly MessageType _messageType;
        readonly string _userName;
        /// <summary>
        /// Seconds left, replaced by SetRemainingTime and rendered by ResetMessageTxt.
        /// </summary>
        double _remainingTime;
        int _exitCode;

        /// <summary>
        /// PromptWindow constructor
        /// </summary>
        public PromptWindow() : this(null, null, MessageType.RestartMachine, 10, 0) { }

        /// <summary>
        /// PromptWindow constructor
        /// </summary>
        /// <param name="screen"></param>
        /// <param name="userName"></param>
        /// <param name="messageType"></param>
        /// <param name="maxSeconds"></param>
        /// <param name="exitCode"></param>
        public PromptWindow(System.Windows.Forms.Screen screen, string userName, MessageType messageType, double maxSeconds, int exitCode)
        {
            _openScreen = screen;
            _userName = userName;
            _messageType = messageType;
            _remainingTime = maxSeconds;
            _exitCode = exitCode;

            InitializeComponent();

            // Must follow InitializeComponent, since MessageTxt and TimeTxt only exist once the
            // XAML is loaded; the first text shows maxSeconds.
            ResetMessageTxt();

            if (_messageType == MessageType.RestartMachine)
            {
                YesTxt.Content = ToolsLibraries.LanguageDictionary.Default.GetValue("RestartNow", "Restart now");
            }
            else
            {
                YesTxt.Content = ToolsLibraries.LanguageDictionary.Default.GetValue("ScreenshotNow", "Screenshot now");
            }
            NoTxt.Content = ToolsLibraries.LanguageDictionary.Default.GetValue("Cancel", "Cancel");

            var baseStyle = TryFindResource("DefaultButton") as System.Windows.Style;

            // The button whose exit code matches the timeout's code gets the default style: Yes
            // exits with 1, so an exitCode of 1 highlights Yes, while any other value, e.g. 0 or
            // 2, highlights Cancel.
            if (exitCode == 1)
            {
                YesTxt.Style = baseStyle;
            }
            else
            {
                NoTxt.Style = baseStyle;
            }
        }
               

        /// <summary>
        /// Source Initialized
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var helper = new WindowInteropHelper(this);
            // The HWND already exists by this point, so the native calls below act on the real
            // window before it is first shown.
            nint handle = helper.EnsureHandle();
            int value = (int)ToolsLibraries.Win32.GetWindowLong(handle, ToolsLibraries.Win32.GWL_EXSTYLE);
            // Adding WS_EX_TOOLWINDOW keeps each per-screen copy off the taskbar and out of the
            // Alt+Tab list.
            value |= ToolsLibraries.Win32.WS_EX_TOOLWINDOW;
            ToolsLibraries.Win32.SetWindowLong(handle, ToolsLibraries.Win32.GWL_EXSTYLE, (IntPtr)value);

            // Windows built with the parameterless constructor have no screen, so they skip
            // placement and maximize on whichever monitor they opened on.
            if (_openScreen != null)
            {
                ToolsLibraries.Win32.MoveWindow(handle, _openScreen.Bounds.Left + 1, _openScreen.Bounds.Top + 1, _openScreen.Bounds.Width - 2, _openScreen.Bounds.Height - 2, true);//It cannot fill the entire screen.
            }

            // Maximizing fills the monitor the window currently sits on, which is why the move
            // onto _openScreen must come first.
            this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// The Remaining Time
        /// </summary>
        /// <param name="remainingTime"></param>
        public void SetRemainingTime(double remainingTime)
        {
            _remainingTime = remainingTime;
            // Rebuilds both the message and the countdown text, since ResetMessageTxt always
            // writes MessageTxt and TimeTxt together.
            ResetMessageTxt();
        }

        /// <summary>
        /// Button_Yes_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Yes_Click(object sender, RoutedEventArgs e)
        {
            // Exit code 1 reports acceptance to the launching process; Shutdown closes every
            // per-screen window.
            Application.Current.Shutdown(1);
        }

        /// <summary>
        /// Button_No_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_No_Click(object sender, RoutedEventArgs e)
        {
            // Shutdown with no argument exits with code 0.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// ResetMessageTxt
        /// </summary>
        private void ResetMessageTxt()
        {
            // With no user name the generic wording is used; otherwise the {userName} placeholder
            // in the looked-up text is replaced with the name.
            if (string.IsNullOrEmpty(_userName))
            {
                if (_messageType == MessageType.RestartMachine)
                {
                    MessageTxt.Text = ToolsLibraries.LanguageDictionary.Default.GetValue("ShutdownMessage", "Your computer will restart in ");
                }
                else
                {
                    MessageTxt.Text = ToolsLibraries.LanguageDictionary.Default.GetValue("ScreenshotMessage", "Would you like to allow to take screenshot? ");
                }
            }
            else
            {
                if (_messageType == MessageType.RestartMachine)
                {
                    MessageTxt.Text = ToolsLibraries.LanguageDictionary.Default.GetValue("UserShutdownMessage", "{userName} will restart your computer in ").Replace("{userName}", _userName);
                }
                else
                {
                    MessageTxt.Text = ToolsLibraries.LanguageDictionary.Default.GetValue("UserScreenshotMessage", "Would you like to allow {userName} to take a screenshot? ").Replace("{userName}", _userName);
                }
            }

            // The "#" format rounds to a whole number with no decimals, e.g. 6.98 becomes "7" and
            // 10 stays "10"; a value below 0.5 formats as an empty string.
            TimeTxt.Text = ToolsLibraries.LanguageDictionary.Default.GetValue("TimeMessage", Environment.NewLine + "{number} seconds").Replace("{number}", _remainingTime.ToString("#"));
        }








        /// <summary>
        /// Holds the token source for the pending three-second hold; it is null before the first
        /// press and after each release.
        /// </summary>
        CancellationTokenSource unloadCTS; // documentation: https://learn.microsoft.com/en-us/dotnet/standard/parallel-programming/task-cancellation
        /// <summary>
        /// Pressing the left button starts a 3000 ms delay that ends the app unless the button is
        /// released first.
        /// </summary>
        private void Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Cancel anything you want by using the CancellationTokenSource.
            unloadCTS?.Cancel();
            // Cancelling before replacing the source makes any earlier pending delay finish as
            // cancelled, so only the newest press can end the app.
            unloadCTS?.Dispose();
            unloadCTS = new CancellationTokenSource();


            // CancellationTokenSource can't be directly integrated into UI elements.
            // documentation: https://learn.microsoft.com/en-us/dotnet/api/system.threading.cancellationtokensource?view=net-8.0
            Task.Delay(3000, unloadCTS.Token).ContinueWith((t) =>
            {
                // The continuation runs when the delay ends either way, on a thread-pool thread;
                // only a delay that was not cancelled, meaning the button was still held after
                // 3000 ms, goes on to shut down.
                if (!t.IsCanceled)
                {
                    // Update UI in main thread.
                    // documentation (dispatcher): https://github.com/dotnet/wpf/blob/main/src/Microsoft.DotNet.Wpf/src/WindowsBase/System/Windows/Threading/DispatcherObject.cs
                    this.Dispatcher.Invoke(() =>
                    {
                        // Exits with code 0, the same result as Cancel.
                        Application.Current.Shutdown();
                    });
                }
            });
        }

        /// <summary>
        /// Releasing within 3000 ms cancels the delay, so its continuation sees IsCanceled and does
        /// nothing; clearing the field lets the next press start fresh.
        /// </summary>
        private void Image_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Cancel anything you want by using the CancellationTokenSource.
            unloadCTS?.Cancel();
            unloadCTS?.Dispose();
            unloadCTS = null;
        }


    }
}
