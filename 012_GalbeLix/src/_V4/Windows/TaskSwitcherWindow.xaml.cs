/*
 * Shows a shared switcher window listing the top-level windows of other processes, placed over a
 * spacer area of the taskbar window on a chosen monitor. Setup must run before the first show: it
 * stores the command handler and popup actor, adds the known app window handles, and subscribes to
 * the view model streams. Show and OpenTaskSwitcherOnCosoleScreen toggle the window. Each opening
 * picks a screen, repositions and resizes the window, and rebuilds the item list. Hiding disposes
 * the items and resets scrolling. Deactivation, popup state changes, app launches, item selection
 * and shell window removal all hide it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CoreLibraries.Extensions;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using GalbeLix.Actor;
using GalbeLix.ArtefactEx;
using GalbeLix.Service;
using GalbeLix.State.SubState;
using GalbeLix.ViewModel;

namespace GalbeLix._V4.Windows
{
    /// <summary>
    ///  Interaction logic for TaskSwitcherWindow.
    /// </summary>
    public partial class TaskSwitcherWindow
    {
        #region Fields

        /// <summary>
        /// Created on first access of Default and reused afterwards, so every caller shares one
        /// window and its subscriptions.
        /// </summary>
        private static TaskSwitcherWindow _instance;

        private readonly TaskSwitcherVM TaskSwitcherDataContext;

        private readonly int _currentProcessId;

        /// <summary>
        /// Starts empty and is only appended to by Setup; it is passed to the item builder on every
        /// refresh.
        /// </summary>
        private List<IntPtr> _appWindowsHandles;

        private IMainCommandHandler _mainCommandHandler;

        private PopupActor _popupActor;

        /// <summary>
        /// Built items from the last refresh. They are disposed before being replaced and again on
        /// every hide, so each list is disposed at least once.
        /// </summary>
        private List<TaskSwitcherItemData> _taskSwitcherItems;

        /// <summary>
        /// Native handle forced into existence at construction, before the window is ever shown, so
        /// SetWindowPos and the item builder can use it early.
        /// </summary>
        private IntPtr _handle;

        #endregion

        #region Constructors

        public static TaskSwitcherWindow Default
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_instance == null) _instance = new TaskSwitcherWindow();

                return _instance;
            }
        }


        /// <summary>
        ///  Initializes a new instance of the <see cref="TaskSwitcherWindow" / > class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TaskSwitcherWindow()
        {
            TaskSwitcherDataContext = new TaskSwitcherVM();
            _appWindowsHandles = new List<IntPtr>();
            InitializeComponent();

            _handle = new WindowInteropHelper(this).EnsureHandle();
            Interop.RemoveFromAltTab(_handle);

            _currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;

            DataContext = TaskSwitcherDataContext;

            MousePointerDevice.RegisterEvents(this);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Subscriptions are added, never removed. Calling Setup again appends the handles a second
        /// time and doubles every callback.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup(IEnumerable<IntPtr> appWindowsHandles, IMainCommandHandler mainCommandHandler, MainScreenVM mainScreenVM, PopupActor popupActor)
        {
            _mainCommandHandler = mainCommandHandler;
            _popupActor = popupActor;

            _appWindowsHandles.AddRange(appWindowsHandles);

            TaskSwitcherDataContext.CloseWindow.Subscribe(_ => HideTaskSwitcher());

            _popupActor.StateStream.Subscribe(PopupActorOnStateStreamCallback);
            mainScreenVM.Applications.Subscribe(pplicationsCallback);
            mainScreenVM.CanStartInstantMeeting.Subscribe(instantMeetingsAllowedCallback);
        }

        /// <summary>
        /// Acts as a toggle. A hidden window is positioned, refreshed and shown; a visible one is
        /// hidden.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(string screenOwner)
        {
            if (!IsVisible)
            {
                // Matches the enum name of the screen type case-insensitively, so "console"
                // selects the Console screen. If nothing matches, the primary screen is used; if
                // there is no primary either, the window keeps its last position.
                var screenDef = DataProvider.ScreenDefinitions.FirstOrDefault(sd => sd.ScreenType.ToString().Equals(screenOwner, StringComparison.OrdinalIgnoreCase));
                if (screenDef == null)
                {
                    screenDef = DataProvider.ScreenDefinitions.FirstOrDefault(sd => sd.IsPrimary);
                }

                if (screenDef != null)
                {
                    Keep_Taskswitcher_on_Secondaryscreen(screenDef);
                }

                RefreshTaskSwitcherItems();
                Show();
            }
            else
            {
                HideTaskSwitcher();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenTaskSwitcherOnCosoleScreen()
        {
            // Dispatcher.Invoke runs the toggle on the window's UI thread and blocks the caller
            // until it finishes.
            Dispatcher.Invoke(showTaskSwitcherOnConsoleFunctional);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Window_Deactivated(object sender, EventArgs e)
        {
            var handle = new WindowInteropHelper(this).EnsureHandle();
            // Deactivated also fires while this window remains foreground. Hiding only when
            // another window holds the foreground avoids closing the switcher in that case.
            if (Interop.GetForegroundWindow() != handle)
            {
                HideTaskSwitcher();
            }
        }


        /// <summary>
        /// Callback from the item builder. An added window refreshes the list only while visible; a
        /// removed window hides the switcher instead of updating the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShellChanged(IntPtr msg, bool add)
        {
            Dispatcher.Invoke(() =>
            {
                if (add)
                {
                    if (IsVisible) RefreshTaskSwitcherItems();
                }
                else
                {
                    HideTaskSwitcher();
                }
            });
        }
        #endregion

        #region Private methods

        #region Action methods
        //      Window Show/Hide

        /// <summary>
        /// Hides the task switcher window.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideTaskSwitcher()
        {
            // Items are disposed immediately on the calling thread, while hiding runs on the
            // dispatcher.
            _taskSwitcherItems?.ForEach(i => i.Dispose());

            Dispatcher.Invoke(() =>
            {
                Hide();

                // Every ScrollViewer inside is scrolled back to the start, so the next show opens
                // at the beginning of the lists.
                var scrollViewer = this.FindRecursiveChilds<ScrollViewer>(null).ToList();

                scrollViewer.ForEach(sv =>  sv.ScrollToHome());
            });
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Lists the other processes' windows again; choosing one restores it and hides the
        /// switcher, closing one hides the switcher too.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshTaskSwitcherItems()
        {
            _taskSwitcherItems?.ForEach(i => i.Dispose());
            // Items are built against this window's handle and the known app handles. Selecting
            // one calls HideTaskSwitcher and shell changes call ShellChanged. Windows of this
            // process are then filtered out.
            _taskSwitcherItems = TaskSwitcherItemHelper.BuildTaskbarItems(this, _handle, _appWindowsHandles, HideTaskSwitcher, ShellChanged)
                                                       .Where(filterCurrentWindow)
                                                       .ToList();
            TaskSwitcherDataContext.Items.Value = _taskSwitcherItems;
        }

        /// <summary>
        /// Looks for a TaskbarWindow whose nearest monitor equals the screen's monitor handle.
        /// Within it, it finds the element named TaskSwitcherSpacer and adopts its screen position
        /// and size. It stops at the first match; with no match the window is left unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Keep_Taskswitcher_on_Secondaryscreen(ScreenDefinition sd)
        {
            var windows = Application.Current.Windows.OfType<Window>();
            foreach (var window in windows)
            {
                if (window is TaskbarWindow)
                {
                    var windowHandle = new WindowInteropHelper(window).Handle;
                    var monitorHandle = Interop.MonitorFromWindow(windowHandle, Interop.MONITOR_DEFAULTTONEAREST);
                    if (sd.MonitorHandle == monitorHandle)
                    {
                        var spacerElement = window.FindRecursiveChild<FrameworkElement>(el => el.Name == "TaskSwitcherSpacer", 1000, false);

                        if (spacerElement != null)
                        {
                            // --- extract the magic info size + pos
                            var spacerBounds = spacerElement.TransformToVisual(window).TransformBounds(new Rect(0d, 0d, spacerElement.ActualWidth, spacerElement.ActualHeight));
                            var spacerOrigin = spacerElement.PointToScreen(new Point(0, 0));

                            // PointToScreen returns device pixels, which SetWindowPos expects.
                            // SWP_NOSIZE leaves sizing to the Width and Height assignments below,
                            // which use the device-independent spacer bounds.
                            Interop.SetWindowPos(_handle, IntPtr.Zero, (int) spacerOrigin.X, (int) spacerOrigin.Y, 0, 0, Interop.SWP_NOSIZE | Interop.SWP_NOZORDER);

                            Width = spacerBounds.Width;
                            Height = spacerBounds.Height;

                            return;
                        }
                    }
                }
            }
        }
        #endregion

        #region UI Events
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TaskSwitcherWindow_OnManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback handled stops WPF from shifting the window when touch panning
            // reaches the end of a scrollable list.
            e.Handled = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Border_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // make it responsive
            if (e.HeightChanged && e.NewSize.Height < ContentCnt.Height)
            {
                var scale = e.NewSize.Height / ContentCnt.Height;
                ContentCnt.LayoutTransform = new ScaleTransform
                {
                    ScaleY = scale,
                    ScaleX = scale
                };
            }
            else if (e.HeightChanged)
            {
                ContentCnt.LayoutTransform = null;
            }
        }
        #endregion

        #region Functional Helper
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopupActorOnStateStreamCallback(PopupState obj)
        {
            HideTaskSwitcher();
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void pplicationsCallback(IEnumerable<ViewModel.SubViewModel.ApplicationVM> obj)
        {
            // Every emission re-subscribes each app's LaunchApplication. An app object present in
            // several emissions therefore hides the switcher once per subscription.
            TaskSwitcherDataContext.Applications.Value = obj.Select(subscribeApp).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ViewModel.SubViewModel.ApplicationVM subscribeApp(ViewModel.SubViewModel.ApplicationVM a)
        {
            a.LaunchApplication.Subscribe(_ => HideTaskSwitcher());

            return a;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void instantMeetingsAllowedCallback(bool b)
        {
            TaskSwitcherDataContext.CanStartInstantMeeting.Value = b;
        }

        /// <summary>
        /// Console-only variant of Show. If there is no Console screen it does nothing, with no
        /// fallback to the primary screen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void showTaskSwitcherOnConsoleFunctional()
        {
            if (!IsVisible)
            {
                var screenDef = DataProvider.ScreenDefinitions.FirstOrDefault(sd => sd.ScreenType == ScreenDefinitionType.Console);
                if (screenDef != null)
                {
                    // Re-reads the native handle before positioning; EnsureHandle returns the
                    // existing handle once one has been created.
                    _handle = new WindowInteropHelper(this).EnsureHandle();
                    Keep_Taskswitcher_on_Secondaryscreen(screenDef);
                    RefreshTaskSwitcherItems();
                    Show();
                }
            }
            else
            {
                HideTaskSwitcher();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool filterCurrentWindow(TaskSwitcherItemData d)
        {
            // Compares process ids, so every window of this process is dropped, not only the
            // switcher itself.
            return !(d.Window.ProcessId == _currentProcessId);
        }

        #endregion
        #endregion
    }
}
