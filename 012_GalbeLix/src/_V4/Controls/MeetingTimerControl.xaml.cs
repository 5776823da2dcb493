/*
 * An elapsed-time control: while IsRunning is true, a DispatcherTimer keeps setting Time to the
 * span between now and StartDateTime, and when IsRunning turns false the timer is stopped and
 * dropped. ValidateTimer is the only code that creates or removes the timer; it is reached from
 * OnInitialized and from the IsRunning change callback, and its null checks make a repeated call
 * with the same value do nothing. Time keeps its last value after stopping.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GalbeLix._V4.Controls;

/// <summary>
/// Interaction logic for MeetingTimerControl.xaml
/// </summary>
public partial class MeetingTimerControl : UserControl
{
    /// <summary>
    /// Non-null exactly while a timer is running; ValidateTimer uses it as its running state.
    /// </summary>
    private DispatcherTimer dispatcherTimer;

    public static DependencyProperty IsRunningProperty;

    public static DependencyProperty StartDateTimeProperty;

    public static DependencyProperty TimeProperty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MeetingTimerControl()
    {
        dispatcherTimer = null;
        InitializeComponent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Starts the timer if IsRunning is already true at initialization; if the change callback
        // has already made one, the null check makes this call a no-op.
        ValidateTimer(this.IsRunning);
    }

    public bool IsRunning
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return (bool)GetValue(IsRunningProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(IsRunningProperty, value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnIsRunningPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (MeetingTimerControl)d;
        var oldValue = (bool)e.OldValue;
        var newValue = (bool)e.NewValue;
        if (oldValue != newValue)
        {
            control.OnIsRunningChanged(oldValue, newValue);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnIsRunningChanged(bool oldValue, bool newValue)
    {
        ValidateTimer(newValue);
    }

    public DateTime StartDateTime
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return (DateTime)GetValue(StartDateTimeProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(StartDateTimeProperty, value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OnStartDateTimePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
    }

    public TimeSpan Time
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return (TimeSpan)GetValue(TimeProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(TimeProperty, value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ValidateTimer(bool isRunning)
    {
        if (isRunning && dispatcherTimer == null)
        {
            dispatcherTimer = new DispatcherTimer();
            // 900 ms is under a second, so at the nominal rate each whole second of elapsed time
            // gets at least one refresh.
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(900.0);
            dispatcherTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            dispatcherTimer.Start();
        }
        else if (!isRunning && dispatcherTimer != null)
        {
            dispatcherTimer.Stop();
            // The handler is detached and the field cleared, so the next start builds a fresh
            // timer instead of reusing this one.
            dispatcherTimer.Tick -= new EventHandler(DispatcherTimer_Tick);
            dispatcherTimer.Interval = TimeSpan.Zero;
            dispatcherTimer = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DispatcherTimer_Tick(object sender, EventArgs e)
    {
        // Example: with StartDateTime at 10:00:00 and a tick at 10:05:30, Time becomes 00:05:30; a
        // StartDateTime in the future gives a negative span.
        Time = DateTime.Now - StartDateTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static MeetingTimerControl()
    {
        IsRunningProperty = DependencyProperty.Register("IsRunning", typeof(bool), typeof(MeetingTimerControl), new PropertyMetadata(false, OnIsRunningPropertyChanged));
        // DateTime.Now is read once, when the type is initialized, so every instance that never
        // sets StartDateTime shares that same default moment.
        StartDateTimeProperty = DependencyProperty.Register("StartDateTime", typeof(DateTime), typeof(MeetingTimerControl), new PropertyMetadata(DateTime.Now, OnStartDateTimePropertyChanged));
        TimeProperty = DependencyProperty.Register("Time", typeof(TimeSpan), typeof(MeetingTimerControl), new FrameworkPropertyMetadata(TimeSpan.Zero));
    }
}
