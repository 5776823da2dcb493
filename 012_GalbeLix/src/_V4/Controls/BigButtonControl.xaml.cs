/*
 * A button-style user control that exposes seven dependency properties: a brush, an icon template
 * and its size, a corner radius, an action object with its parameter, and child content. The
 * static constructor registers every property once for the type, and each CLR property only
 * forwards to GetValue or SetValue, so values set by bindings, styles or XAML go through the
 * property system and never run these wrappers. The ContentProperty attribute sends any child
 * written inside the control's tag in XAML to ChildContent rather than to the UserControl's own
 * Content.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace GalbeLix._V4.Controls;

/// <summary>
/// Interaction logic for BigButtonControl.xaml
/// </summary>
[ContentProperty(nameof(ChildContent))]
public partial class BigButtonControl : UserControl
{
    /// <summary>
    /// Each identifier here is assigned in the static constructor, which runs before any instance
    /// exists, so the wrappers below never see one that is null.
    /// </summary>
    public static readonly DependencyProperty ColorProperty;

    public static readonly DependencyProperty IconProperty;

    public static readonly DependencyProperty IconSizeProperty;

    public static readonly DependencyProperty CornerRadiusProperty;

    public static readonly DependencyProperty ActionProperty;

    public static readonly DependencyProperty ActionParameterProperty;

    public static readonly DependencyProperty ChildContentProperty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BigButtonControl()
    {
        InitializeComponent();
    }

    public Brush Color
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return (Brush)GetValue(ColorProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(ColorProperty, value);
        }
    }
    public ControlTemplate Icon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return (ControlTemplate)GetValue(IconProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(IconProperty, value);
        }
    }

    /// <summary>
    /// The getter unboxes straight to double, which holds because the registered default is a
    /// double and the property system rejects values of any other type.
    /// </summary>
    public double IconSize
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return (double)GetValue(IconSizeProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(IconSizeProperty, value);
        }
    }

    public CornerRadius CornerRadius
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return (CornerRadius)GetValue(CornerRadiusProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(CornerRadiusProperty, value);
        }
    }
    /// <summary>
    /// Action and ActionParameter are typed object, so any value, including null, is accepted.
    /// </summary>
    public object Action
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return GetValue(ActionProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(ActionProperty, value);
        }
    }

    public object ActionParameter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return GetValue(ActionParameterProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(ActionParameterProperty, value);
        }
    }
    public object ChildContent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return GetValue(ChildContentProperty);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            SetValue(ChildContentProperty, value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static BigButtonControl()
    {
        // Casting null to PropertyChangedCallback picks the overload that takes only a callback,
        // here none, so the default stays the type's own default, which is null for Brush.
        ColorProperty = DependencyProperty.Register("Color", typeof(Brush), typeof(BigButtonControl), new FrameworkPropertyMetadata((PropertyChangedCallback)null));
        IconProperty = DependencyProperty.Register("Icon", typeof(ControlTemplate), typeof(BigButtonControl), new FrameworkPropertyMetadata(null));
        // The (object) cast selects the default-value overload; the literal must be the double
        // 40.0, because an int 40 would fail the property's type check when it is registered.
        IconSizeProperty = DependencyProperty.Register("IconSize", typeof(double), typeof(BigButtonControl), new FrameworkPropertyMetadata((object)40.0));
        // A default CornerRadius has all four corners at zero, so corners stay square until a
        // radius is set.
        CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(BigButtonControl), new FrameworkPropertyMetadata(new CornerRadius()));
        ActionProperty = DependencyProperty.Register("Action", typeof(object), typeof(BigButtonControl), new FrameworkPropertyMetadata(null));
        ActionParameterProperty = DependencyProperty.Register("ActionParameter", typeof(object), typeof(BigButtonControl), new FrameworkPropertyMetadata((PropertyChangedCallback)null));
        ChildContentProperty = DependencyProperty.Register("ChildContent", typeof(object), typeof(BigButtonControl), new FrameworkPropertyMetadata(null));
    }
}
