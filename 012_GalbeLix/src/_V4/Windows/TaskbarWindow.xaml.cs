using Galvitia.Core;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using static Galvitia.Service.Helper.Interop;
using Galvitia.State.Enum;
using CefSharp;
using CefSharp.Wpf;
using CoreLibraries.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GalbeLix.Behaviors;
using GalbeLix.Service;
using GalbeLix.State.Enum;
using GalbeLix.ViewModel;

namespace GalbeLix._V4.Windows
{
  /// <summary>
  /// Interaction logic for TaskbarWindow.xaml
  /// </summary>
  public partial class TaskbarWindow : ITaskbarWindow
  {
    private const int WM_ACTIVATE          = 0x0006;
    private const int WM_WINDOWPOSCHANGING = 0x0046;
    private const int WM_WINDOWPOSCHANGED  = 0x0047;

    private readonly List<IntPtr> _appWindowsHandles = new List<IntPtr>();
    private ScreenDefinition     _screen;
    private AppBarDockMode       _appBarSide = AppBarDockMode.Bottom;
    private Rectangle            _rect;
    private DispatcherTimer      _foregroundMonitorTimer;
    private CrestronJavaScript CrestronScript = new CrestronJavaScript();
    private bool                 _isWindowRegistered;
    private bool                 _isAlreadyInUpdate;


    public IntPtr WindowHandle { get; private set; }

    /// <summary>
    /// Gets if the current instance is running against the primary or secondery monitor
    /// </summary>
    public ScreenDefinitionType ScreenType { get; }

    public TaskbarWindow(TaskbarWindowVM content, 
                         IEnumerable<IntPtr> appWindowsHandles,
                         ScreenDefinition screen)
    {
      InitializeComponent();

      Title = "SMART TeamWorks";

      // Try and prevent a handle being created too early.
      // NB: Title needs to be set before EnsureHandle is called
      WindowHandle = new WindowInteropHelper(this).EnsureHandle();
      Interop.RemoveFromAltTab(WindowHandle);

      // The taskbar's own handle is in the list, so the foreground checks also count the taskbar
      // as an app window.
      _appWindowsHandles.Add(WindowHandle);
      _appWindowsHandles.AddRange(appWindowsHandles);

      _screen = screen;
      ScreenType = screen.ScreenType;

      // HACK-ish: If we don't maintain an height for the window there will be
      // a short moment at the first start of the application where is utterly
      // unusable due to how high the window is
      Resources["MainScreenVisibility"] = screen.ScreenType == ScreenDefinitionType.Main
        ? Visibility.Visible
        : Visibility.Collapsed;

      Resources["ConsoleScreenVisibility"] = screen.ScreenType == ScreenDefinitionType.Console
        ? Visibility.Visible
        : Visibility.Collapsed;

      // Console content is drawn 1.3 times larger than on the main screen.
      Resources["TaskbarContentScale"] = screen.ScreenType == ScreenDefinitionType.Console
        ? 1.3
        : 1;

      DataContext = content;
      Loaded += (s, e) =>
      {
        // The console window never registers as an appbar and never runs the topmost monitor. It
        // only positions itself.
        if (_screen.ScreenType == ScreenDefinitionType.Console)
          ReadaptUiInternal("Loaded");
        else
        {
          AttachWindowPositionChangeHook();
          InitializeTopAppMonitor();
        }

        if (DataProvider.CrestronEnabled)
        {
          InitializeCrestron(content);
        }
      };

      // Closing is always cancelled, so this window cannot be closed and stays for the app's
      // lifetime.
      Closing += (s, e) => { e.Cancel = true; };
    }

    private void AttachWindowPositionChangeHook()
    {
      var source = (HwndSource)PresentationSource.FromVisual(this);
      source.AddHook(WindowPositionChangeHook);

      var abd = CreateAppBar();
      // The appbar must be registered with New before ReserveAppBarArea sends SetPos.
      // _isWindowRegistered lets ResetTaskbarArea send Remove only once.
      Interop.SHAppBarMessage(AppBarMessages.New, ref abd);

      _isWindowRegistered = true;
      ReserveAppBarArea(nameof(AttachWindowPositionChangeHook));

      // Handle control sizing changes. Only for DPI awareness purpose
      var taskbarContent = this.FindRecursiveChild<ContentControl>(el => el.Name == "TaskbarControllerContent", 1000, false);
      if (taskbarContent != null)
      {
        // Removing the handler before adding it keeps a repeated attach from subscribing twice.
        taskbarContent.SizeChanged -= ControlSizeChanged;
        taskbarContent.SizeChanged += ControlSizeChanged;
      }
    }

    private APPBARDATA CreateAppBar()
    {
      return new APPBARDATA()
      {
        cbSize = (uint)Marshal.SizeOf(typeof(APPBARDATA)),
        hWnd = WindowHandle,
        uCallbackMessage = AppBarCallback,
        uEdge = (uint)_appBarSide,
      };
    }

    /// <summary>
    /// Registered lazily and cached. Registering the same string always yields the same message id,
    /// and zero means it has not been registered yet.
    /// </summary>
    private static uint AppBarCallback => _appBarCallback == 0
      ? (_appBarCallback = Interop.RegisterWindowMessage("AppBarMessage_EEDFB5206FC3"))
      : _appBarCallback;

    private static uint _appBarCallback;

    private IntPtr WindowPositionChangeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      // Moves made by this window itself run with _isAlreadyInUpdate set and pass through. Any
      // other move or resize gets SWP_NOSIZE and SWP_NOMOVE. The flags must be written back into
      // lParam, because the system reads that struct after the hook returns.
      if (msg == WM_WINDOWPOSCHANGING
        && !_isAlreadyInUpdate)
      {
        // If we're not manually resizing from the UI (see readaptUi()), we don't
        // want that the window can be resized by the user via the default mean
        var pos = Marshal.PtrToStructure<ScreenHelper.WINDOWPOS>(lParam);
        pos.flags |= ScreenHelper.SetWindowPosFlags.SWP_NOSIZE // Don't resize
                   | ScreenHelper.SetWindowPosFlags.SWP_NOMOVE; // Don't move
        Marshal.StructureToPtr(pos, lParam, false);
      }
      else if (msg == WM_ACTIVATE)
      {
        // Part of the appbar protocol: the shell is told when this window is activated or has
        // moved.
        var abd = CreateAppBar();
        Interop.SHAppBarMessage(AppBarMessages.Activate, ref abd);
      }
      else if (msg == WM_WINDOWPOSCHANGED)
      {
        var abd = CreateAppBar();
        Interop.SHAppBarMessage(AppBarMessages.WindowPosChanged, ref abd);
      }
      else if (msg == AppBarCallback)
      {
        switch ((AppBarMessage)(int)wParam)
        {
          case AppBarMessage.PosChanged:
            ReserveAppBarArea(nameof(WindowPositionChangeHook));
            // Only PosChanged is marked handled. Other appbar notifications fall through to
            // default processing.
            handled = true;
            break;
        }
      }

      return IntPtr.Zero;
    }

    private void ReserveAppBarArea(string source)
    {
      var abd = CreateAppBar();

      var screenInfo = new MonitorInfoEx();
      // GetMonitorInfo needs the struct size set before the call. Its result is ignored, so a
      // failed call leaves the rectangle as initialised.
      screenInfo.Size = Marshal.SizeOf(screenInfo);
      _ = Interop.GetMonitorInfo(_screen.MonitorHandle, ref screenInfo);
      abd.rc = screenInfo.Monitor;

      var taskbarHeight = PixelDipHeightAccordingToDPI(GetTaskbarActualHeight());

      // Only the docked edge is trimmed to the taskbar thickness, and the rest of the monitor
      // rectangle is kept. An unknown dock mode returns without reserving anything.
      switch (_appBarSide)
      {
        case AppBarDockMode.Top:
          abd.rc.Bottom = abd.rc.Top + taskbarHeight;
          break;
        case AppBarDockMode.Bottom:
          abd.rc.Top = abd.rc.Bottom - taskbarHeight;
          break;
        case AppBarDockMode.Right:
          abd.rc.Left = abd.rc.Right - taskbarHeight;
          break;
        case AppBarDockMode.Left:
          abd.rc.Right = abd.rc.Left + taskbarHeight;
          break;
        default:
          return;
      }

      // Only a changed rectangle is sent with SetPos. An unchanged one ends here, so PosChanged
      // callbacks and size changes that lead back into this method stop re-entering.
      if (_rect.Left != abd.rc.Left
          || _rect.Top != abd.rc.Top
          || _rect.Right != abd.rc.Right
          || _rect.Bottom != abd.rc.Bottom)
      {
        _rect = new Rectangle(abd.rc.Left, abd.rc.Top, abd.rc.Width, abd.rc.Height);
        Interop.SHAppBarMessage(AppBarMessages.SetPos, ref abd);

        ReadaptUiInternal(source);
      }

    }

    private int PixelDipHeightAccordingToDPI(double p) 
    {
      var dpi = VisualTreeHelper.GetDpi(this);
      // Converts DIPs to device pixels, rounding up. For example, 90 DIPs at 1.5 pixels per DIP
      // gives 135, and at 1.25 gives 112.5, which becomes 113.
      return (int)Math.Ceiling(p * dpi.PixelsPerDip);
    }

    private void ReadaptUiInternal(string source)
    {
      if (!_isAlreadyInUpdate)
      {
        _isAlreadyInUpdate = true;
        try
        {

          if (_screen != null)
          {
            // NB: This is a bit weird and I grabbed it from here: https://social.msdn.microsoft.com/Forums/en-US/c5558ad6-73ec-4177-a8c6-6124ff12c450/taskbar-move-and-resize-is-unstable-with-fullscreen-apps-causing-resize-loop?forum=wpf
            // Right now I don't understand why setting the position before shamessage, and also setting it once again afterwards, fixes the difference of pixels between the separated monitors.
            Visibility = Visibility.Visible;
            // A maximized window ignores Left and Top. It is set to Normal first, then moved onto
            // the target screen, then maximized there.
            WindowState = WindowState.Normal;
            Left = _screen.Left / _screen.MainRatio.X + 1;
            Top = _screen.Top / _screen.MainRatio.Y + 1;
            WindowState = WindowState.Maximized;
            
          }
        }
        catch (Exception ex)
        {
          Logger.Error(ex, $"{nameof(TaskbarWindow)}.{nameof(ReadaptUiInternal)}({source})");
        }
        finally
        {
          _isAlreadyInUpdate = false;
        }
      }
    }

    public void ReadaptUi(string source)
    {
      // If no screen matches this window's type, the primary screen is used instead.
      _screen = DataProvider.ScreenDefinitions.FirstOrDefault(s => s.ScreenType == ScreenType)
           ?? DataProvider.ScreenDefinitions.FirstOrDefault(s => s.IsPrimary);

      ReadaptUiInternal(source);

      if (_screen.ScreenType == ScreenDefinitionType.Main)
      {
        ReserveAppBarArea(source);
      }
    }

    public void MoveAfterWhiteboard()
    {
      // HACK-ish
      // We don't want top-moost window up there at all in console mode
      if (_screen.ScreenType == ScreenDefinitionType.Console) return;

      try
      {
        // Looks at no more than five windows below the taskbar in z-order. An exception, for
        // example from a process that no longer exists, is logged and ends the search.
        var numOfParents = 5;
        IntPtr visibleWindow = WindowHandle;
        int processId = 0;
        while (numOfParents-- > 0)
        {
          visibleWindow = Interop.GetWindow(visibleWindow, GetWindowCmd.GW_HWNDNEXT);
          Interop.GetWindowThreadProcessId(visibleWindow, out processId);
          Process proc = Process.GetProcessById(processId);
          if (proc.ProcessName == "Whiteboard")
          {
            // SWP_NOSIZE | SWP_NOMOVE means only the z-order changes. The
            // taskbar is placed directly below the Whiteboard window.
            Interop.SetWindowPos(WindowHandle, visibleWindow, 0, 0, 0, 0, (uint)(ScreenHelper.SetWindowPosFlags.SWP_NOSIZE | ScreenHelper.SetWindowPosFlags.SWP_NOMOVE));
            break;
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, nameof(MoveAfterWhiteboard));
      }
    }

    public void ResetTaskbarArea()
    {
      if (_isWindowRegistered)
      {
        var abd = CreateAppBar();
        Interop.SHAppBarMessage(AppBarMessages.Remove, ref abd);
        _isWindowRegistered = false;
      }
    }

    public int GetTaskbarActualHeight()
    {
      if (this.FindRecursiveChild<ContentControl>(el => el.Name == "TaskbarControllerContent", 1000, false) is ContentControl content)
      {
        return (int)content.GetBounds().Height;
      }

      // Fallback thickness in DIPs when the content control is not found.
      return 90;
    }

    public ScreenDefinitionType GetScreen() => _screen.ScreenType;

    private void ControlSizeChanged(object sender, SizeChangedEventArgs e) => ReserveAppBarArea(nameof(ControlSizeChanged));

    // HACK-ish: When there are topmost applications in forefront the application won't come back to foregrount. Therefore, we monitor
    // the situation and will bring back it to forefront in the event mentioned
    private void InitializeTopAppMonitor()
    {
      _foregroundMonitorTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(200) };
      _foregroundMonitorTimer.Tick += (s, e) =>
      {
        // If the current foregrount window isn't any of the application's forms
        if (!_appWindowsHandles.Contains(Interop.GetForegroundWindow()) || !IsWindowAfterOurForms())
        {
          Interop.SetForegroundWindow(WindowHandle);
        }
      };

      // Disable when showing context menu or any popup
      (DataContext as TaskbarWindowVM).MainScreenContent
                                      .PopupState
                                      .Select(p => p.StateValue)
                                      .DistinctUntilChanged()
                                      .Subscribe(p =>
                                      {
                                        // DistinctUntilChanged keeps a repeated state from
                                        // restarting the timer. AboutSettings pauses the monitor,
                                        // None resumes it, and any other popup pulls focus once.
                                        if (p == PopupEnum.AboutSettings) _foregroundMonitorTimer.Stop();
                                        else if (p == PopupEnum.None) _foregroundMonitorTimer.Start();
                                        else Interop.SetForegroundWindow(WindowHandle);
                                      });
    }

    /// <summary>
    /// Determines whether the most forefornt window is any of the app window or any of the app top-most window in general
    /// That's because the main app can be superseded by the console, thank things like the kickbar, for example, or any
    /// other top-most application that however it's the most in our defined z-index. For the moment we just filter out
    /// the snippingtool
    ///  
    /// </summary>
    private bool IsWindowAfterOurForms()
    {
      // We're interested into finding out whether our app forms are visible and are
      // right after the most topost window in the monitored Z-index till now
      IntPtr currentWindow = Interop.GetForegroundWindow();
      if (WindowHandle != currentWindow)
        return _appWindowsHandles.Contains(currentWindow);
      if (WindowHandle == currentWindow)
      {
        while ((currentWindow = Interop.GetWindow(currentWindow, GetWindowCmd.GW_HWNDNEXT)) != IntPtr.Zero)
        {
          if (Interop.IsWindowVisible(currentWindow))
          {
            return _appWindowsHandles.Contains(currentWindow);
          }
        }
      }

      return false;
    }

    private void InitializeCrestron(TaskbarWindowVM content)
    {
      if (_screen.ScreenType == ScreenDefinitionType.Console)
      {
        ChromiumWebBrowser chromiumWebBrowser = new ChromiumWebBrowser();
        chromiumWebBrowser.LoadingStateChanged += LoadingStateChanged;
        chromiumWebBrowser.MenuHandler = new CefCustomMenuHandler();
        Border border = this.FindRecursiveChild<Border>(el => el.Name == "CefBrowserContainer", 1000, false);

        if (border != null)
        {
          border.Child = chromiumWebBrowser;
          void ToggleCrestronContainer() {
            content.ShowThirdPartyCrestron.Value = !content.ShowThirdPartyCrestron.Value;

            if (content.ShowThirdPartyCrestron.Value)
            {
              // The address is set every time the panel is shown, so each opening loads the panel
              // URL again.
              chromiumWebBrowser.Address = DataProvider.CrestronUrl;
            }
          }
          content.ThridPartyCrestronToggle.Subscribe(ToggleCrestronContainer);
        }
      }


    }

    private void LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
    {

      Dispatcher.Invoke(async () =>
      {
        var browser = sender as ChromiumWebBrowser;
        Grid loadingImage = this.FindRecursiveChild<Grid>(el => el.Name == "LoadingImage", 1000, false);
        
        if (e.IsLoading)
        {
          // Runs on the UI thread through the Dispatcher, because this event is not raised on it.
          loadingImage.Visibility = Visibility.Visible;
        }
        else
        {
          loadingImage.Visibility = Visibility.Collapsed;
          if (!string.IsNullOrWhiteSpace(DataProvider.CrestronUsername) && !string.IsNullOrWhiteSpace(DataProvider.CrestronPassword))
          {
            // The login script runs at most once per window, and only after a finished load with
            // both username and password present. Afterwards the panel URL is loaded again.
            if (!CrestronScript.Executed)
            {
              string source = await browser.GetSourceAsync();
              CrestronScript.Execute(source, e.Browser, DataProvider.CrestronUsername, DataProvider.CrestronPassword);
              System.Threading.Thread.Sleep(3000);
              Dispatcher.Invoke(() => browser.Address = DataProvider.CrestronUrl);
            }
          }
        }
      });
    }
  }
}
