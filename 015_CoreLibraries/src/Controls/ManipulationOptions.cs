/*
 * Gathers touch-manipulation settings into one object: zoom size limits, inertia velocities and
 * decelerations, allowed modes, bounding behaviour and when manipulation events count as handled.
 * Each setting is a dependency property, so it can be set, styled or bound from XAML. All of them
 * register the same static change callback. That callback forwards to the instance, which raises a
 * single Changed event. A consumer can therefore subscribe once and react to any setting without
 * watching each property separately.
 */
using System.Windows;
using System.Windows.Input;

namespace CoreLibraries.Controls;

/// <summary>
/// Deriving from DependencyObject rather than a plain class is what lets these values take bindings
/// and raise change callbacks through the property system.
/// </summary>
public class ManipulationOptions : DependencyObject
{
    public double AnimationTime
    {
        get { return (double)GetValue(AnimationTimeProperty); } set { SetValue(AnimationTimeProperty, value); }
    }

    /// <summary>
    /// Together with MaxZoomSize this bounds zoom by size rather than by scale factor; the default
    /// lower bound is 100 by 100.
    /// </summary>
    public Size MinZoomSize
    {
        get { return (Size)GetValue(MinZoomSizeProperty); } set { SetValue(MinZoomSizeProperty, value); }
    }

    /// <summary>
    /// The default is int.MaxValue in both dimensions, converted to double by the Size constructor,
    /// so zoom is effectively unbounded upward unless set.
    /// </summary>
    public Size MaxZoomSize
    {
        get { return (Size)GetValue(MaxZoomSizeProperty); } set { SetValue(MaxZoomSizeProperty, value); }
    }

    /// <summary>
    /// The default linear pair is 2.7 and 0.003, and the angular pair is 0.3 and 0.0003. The
    /// angular deceleration default is one tenth of the linear one.
    /// </summary>
    public double MaxLinearVelocity
    {
        get { return (double)GetValue(MaxLinearVelocityProperty); } set { SetValue(MaxLinearVelocityProperty, value); }
    }

    public double MaxAngularVelocity
    {
        get { return (double)GetValue(MaxAngularVelocityProperty); } set { SetValue(MaxAngularVelocityProperty, value); }
    }

    public double LinearDeceleration
    {
        get { return (double)GetValue(LinearDecelerationProperty); } set { SetValue(LinearDecelerationProperty, value); }
    }

    public double AngularDeceleration
    {
        get { return (double)GetValue(AngularDecelerationProperty); } set { SetValue(AngularDecelerationProperty, value); }
    }

    public ManipulationModes ManipulationModes
    {
        get { return (ManipulationModes)GetValue(ManipulationModesProperty); } set { SetValue(ManipulationModesProperty, value); }
    }

    public bool SingleTouchRotation
    {
        get { return (bool)GetValue(SingleTouchRotationProperty); } set { SetValue(SingleTouchRotationProperty, value); }
    }

    public int BoundingPadding
    {
        get { return (int)GetValue(BoundingPaddingProperty); } set { SetValue(BoundingPaddingProperty, value); }
    }

    public BoundingMode BoundingMode
    {
        get { return (BoundingMode)GetValue(BoundingModeProperty); } set { SetValue(BoundingModeProperty, value); }
    }

    public bool LimitDragInBounds
    {
        get { return (bool)GetValue(LimitDragInBoundsProperty); } set { SetValue(LimitDragInBoundsProperty, value); }
    }

    public bool LimitInertiaInBounds
    {
        get { return (bool)GetValue(LimitInertiaInBoundsProperty); } set { SetValue(LimitInertiaInBoundsProperty, value); }
    }

    public bool DisableInertia
    {
        get { return (bool)GetValue(DisableInertiaProperty); } set { SetValue(DisableInertiaProperty, value); }
    }

    public bool KeepElementInParentBounds
    {
        get { return (bool)GetValue(KeepElementInParentBoundsProperty); } set { SetValue(KeepElementInParentBoundsProperty, value); }
    }

    public ManipulationHandledMode ManipulationHandledMode
    {
        get { return (ManipulationHandledMode)GetValue(ManipulationHandledModeProperty); } set { SetValue(ManipulationHandledModeProperty, value); }
    }

    /// <summary>
    /// The first PropertyMetadata argument is each setting's default. WPF does not invoke the
    /// callback for a default, or when a value is set equal to the current one. A listener
    /// therefore has to read the current values itself when it first attaches, and cannot rely on
    /// Changed for the initial state.
    /// </summary>
    public static readonly DependencyProperty AnimationTimeProperty = DependencyProperty.Register("AnimationTime", typeof(double), typeof(ManipulationOptions), new PropertyMetadata(0.2, OnChanged));
    public static readonly DependencyProperty MinZoomSizeProperty = DependencyProperty.Register("MinZoomSize", typeof(Size), typeof(ManipulationOptions), new PropertyMetadata(new Size(100, 100), OnChanged));
    public static readonly DependencyProperty MaxZoomSizeProperty = DependencyProperty.Register("MaxZoomSize", typeof(Size), typeof(ManipulationOptions), new PropertyMetadata(new Size(int.MaxValue, int.MaxValue), OnChanged));
    public static readonly DependencyProperty MaxLinearVelocityProperty = DependencyProperty.Register("MaxLinearVelocity", typeof(double), typeof(ManipulationOptions), new PropertyMetadata(2.7, OnChanged));
    public static readonly DependencyProperty MaxAngularVelocityProperty = DependencyProperty.Register("MaxAngularVelocity", typeof(double), typeof(ManipulationOptions), new PropertyMetadata(0.3, OnChanged));
    public static readonly DependencyProperty LinearDecelerationProperty = DependencyProperty.Register("LinearDeceleration", typeof(double), typeof(ManipulationOptions), new PropertyMetadata(0.003, OnChanged));
    public static readonly DependencyProperty AngularDecelerationProperty = DependencyProperty.Register("AngularDeceleration", typeof(double), typeof(ManipulationOptions), new PropertyMetadata(0.0003, OnChanged));
    public static readonly DependencyProperty ManipulationModesProperty = DependencyProperty.Register("ManipulationModes", typeof(ManipulationModes), typeof(ManipulationOptions), new PropertyMetadata(ManipulationModes.All, OnChanged));
    public static readonly DependencyProperty SingleTouchRotationProperty = DependencyProperty.Register("SingleTouchRotation", typeof(bool), typeof(ManipulationOptions), new PropertyMetadata(true, OnChanged));
    /// <summary>
    /// The padding is an int, unlike the double-typed velocity and timing settings, and defaults to
    /// 80.
    /// </summary>
    public static readonly DependencyProperty BoundingPaddingProperty = DependencyProperty.Register("BoundingPadding", typeof(int), typeof(ManipulationOptions), new PropertyMetadata(80, OnChanged));
    public static readonly DependencyProperty BoundingModeProperty = DependencyProperty.Register("BoundingMode", typeof(BoundingMode), typeof(ManipulationOptions), new PropertyMetadata(BoundingMode.Contained, OnChanged));
    /// <summary>
    /// Both limit flags default to false, while KeepElementInParentBounds below defaults to true.
    /// </summary>
    public static readonly DependencyProperty LimitDragInBoundsProperty = DependencyProperty.Register("LimitDragInBounds", typeof(bool), typeof(ManipulationOptions), new PropertyMetadata(false, OnChanged));
    public static readonly DependencyProperty LimitInertiaInBoundsProperty = DependencyProperty.Register("LimitInertiaInBounds", typeof(bool), typeof(ManipulationOptions), new PropertyMetadata(false, OnChanged));
    public static readonly DependencyProperty DisableInertiaProperty = DependencyProperty.Register("DisableInertia", typeof(bool), typeof(ManipulationOptions), new PropertyMetadata(false, OnChanged));
    public static readonly DependencyProperty KeepElementInParentBoundsProperty = DependencyProperty.Register("KeepElementInParentBounds", typeof(bool), typeof(ManipulationOptions), new PropertyMetadata(true, OnChanged));
    public static readonly DependencyProperty ManipulationHandledModeProperty = DependencyProperty.Register("ManipulationHandledMode", typeof(ManipulationHandledMode), typeof(ManipulationOptions), new PropertyMetadata(ManipulationHandledMode.Always, OnChanged));

    /// <summary>
    /// The cast with the null-conditional call skips any object that is not a ManipulationOptions,
    /// so no exception is thrown if one of these properties ends up set on another
    /// DependencyObject.
    /// </summary>
    private static void OnChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        (obj as ManipulationOptions)?.OnChanged(e);
    }

    /// <summary>
    /// The original event args are passed through unchanged. Handlers can use e.Property to tell
    /// which setting changed and read e.OldValue and e.NewValue directly.
    /// </summary>
    private void OnChanged(DependencyPropertyChangedEventArgs e)
    {
        Changed?.Invoke(this, e);
    }

    /// <summary>
    /// Changed is raised once per effective value change and carries no aggregate state, so setting
    /// several properties in a row produces one event for each.
    /// </summary>
    public event DependencyPropertyChangedEventHandler Changed;
}
