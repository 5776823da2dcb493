/*
 * A single settings window that slides in on the monitor under the cursor and slides out instead
 * of closing. Setup must run first: it builds the view model, sets it as DataContext and
 * subscribes to the main actor's open-settings event, whose handler toggles the window through
 * FocusWindow or Close. Closing is always cancelled and replaced by a slide-out animation that
 * hides the window at its end, so the instance survives for reuse, and the static isShown flag
 * decides which way the next toggle goes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Artefact.Animation;
using Galvitia.Service.Actors.Interface;
using Galvitia.Service.Interface;
using GalbeLix.Actor;
using GalbeLix.ViewModel;
using Interop = Galvitia.Service.Helper.Interop;

namespace GalbeLix._V4.Windows;

/// <summary>
/// Interaction logic for SettingsWindow.xaml
/// </summary>
public partial class SettingsWindow : Window
{
    private static bool isShown;

    private static SettingsWindow instance;

    private SettingsWindowVM settingsWindowVM;

    private MainActor mainActor;

    /// <summary>
    /// Created on first access; instance is assigned only here, and Close never really closes the
    /// window, so the same object is reused.
    /// </summary>
    public static SettingsWindow Default
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (instance == null)
            {
                instance = new SettingsWindow();
            }
            return instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SettingsWindow()
    {
        InitializeComponent();
        // Prepares MainGrid's transforms so the OffsetTo calls have a translation to animate, then
        // places the grid at an offset of 380 along x as its start position.
        MainGrid.NormalizeTransformGroup();
        MainGrid.OffsetTo(380.0, 0.0);
        base.PreviewMouseUp += new MouseButtonEventHandler(Window_PreviewMouseUp);
        base.Closing += new CancelEventHandler(OnClosing);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnClosing(object sender, CancelEventArgs e)
    {
        // Cancelling keeps the window alive; hit testing is switched off so no input reaches it
        // while it slides out.
        e.Cancel = true;
        base.IsHitTestVisible = false;
        MainGrid.OffsetTo(380.0, 0.0, 0.3, AnimationTransitions.SineEaseOut, 0.0)
            .OnComplete(new EaseObjectHandler(OnCloseAnimationComplete));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Window_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Any mouse release in the window, children included since this is the preview event,
        // starts the slide-out, and isShown is cleared at once rather than when the animation
        // ends.
        Close();
        isShown = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FocusWindow()
    {
        global::Galvitia.Service.Helper.POINT point = default;
        Interop.GetCursorPos(ref point);
        IntPtr monitorHandle = Interop.MonitorFromPoint(point, Interop.MONITOR_DEFAULTTONEAREST);
        Interop.MonitorInfoEx monitorInfoEx;
        monitorInfoEx = default;
        // GetMonitorInfo requires the structure's size field to be set before the call.
        monitorInfoEx.Size = Marshal.SizeOf<Interop.MonitorInfoEx>(monitorInfoEx);
        Interop.GetMonitorInfo(monitorHandle, ref monitorInfoEx);
        IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
        // Makes the window topmost and stretches it over the full bounds of the monitor found
        // above.
        Interop.SetWindowPos(hwnd, Interop.HWND_TOPMOST, monitorInfoEx.Monitor.Left, monitorInfoEx.Monitor.Top, monitorInfoEx.Monitor.Width, monitorInfoEx.Monitor.Height, 64u);
        base.IsHitTestVisible = true;
        Show();
        // Resets the grid to the 380 offset so each opening slides in from the same position, then
        // animates it back to zero.
        MainGrid.OffsetTo(380.0, 0.0);
        MainGrid.OffsetTo(0.0, 0.0, 0.4, AnimationTransitions.SineEaseOut, 0.1);
        isShown = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(MainActor mainActor, ISystemResourceService systemResourceService, IWhiteboardPipeServerCommandHandler whiteboardPipeServerCommandHandler)
    {
        this.mainActor = mainActor;
        settingsWindowVM = new SettingsWindowVM(mainActor, mainActor.StateStream, systemResourceService, whiteboardPipeServerCommandHandler);
        this.DataContext = settingsWindowVM;
        this.mainActor.OpenSettingsRaised += new EventHandler(MainActor_OpenSettingsRaised);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCloseAnimationComplete(EaseObject easeObject, double v)
    {
        Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MainActor_OpenSettingsRaised(object sender, EventArgs e)
    {
        if (!isShown)
        {
            FocusWindow();
        }
        else
        {
            Close();
            isShown = false;
        }
    }
}
