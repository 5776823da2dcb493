namespace GalbeLix.Behaviors
{
  using System;
  using System.Windows;

  using CefSharp.Wpf;
  using Microsoft.Xaml.Behaviors;

  /// <summary>
  /// Cef sharp Behavior.
  /// </summary>
  public class CefSharpDisplayBehavior
    : Behavior<ChromiumWebBrowser>
  {
    /// <summary>
    /// Target Url property.
    /// The targeted Url that shall be shown through the instance of ChromiumWebBrowser that this behavior will be attached to.
    /// </summary>
    /// <remarks>
    /// Binding property can be used either because OneWay option has been set.
    /// </remarks>
    public static readonly DependencyProperty TargetUrlProperty
        = DependencyProperty.Register("TargetUrl",
                                        typeof(string),
                                        typeof(CefSharpDisplayBehavior),
                                        new FrameworkPropertyMetadata(
                                            string.Empty,
                                            new PropertyChangedCallback(OnTargetUrlPropertyChanged)));

    /// <summary>
    /// Gets or sets the target URL that shall be set for this instance.
    /// </summary>
    /// <remarks>
    /// Changes made to the TargetUrl property has to be made in that way to force XAML engine making updates to
    /// bind object as well.
    /// </remarks>
    public string TargetUrl
    {
      get
      {
        return (string)GetValue(TargetUrlProperty);
      }

      set
      {
        SetValue(TargetUrlProperty, value);
      }
    }

    /// <summary>
    /// React to the event where Target Url changes.
    /// </summary>
    /// <param name="oldTargetUrl">The old Target Url before the change operaiton.</param>
    /// <param name="newTargetUrl">The new Target Url as the result of Target Usrl change operaiton.</param>
    protected virtual void OnTargetUrlChanged(string oldTargetUrl,
                                                string newTargetUrl)
    {
      LoadTargetUrl();
    }

    /// <summary>
    /// Invoked when the <see cref="T:System.Windows.Interactivity.Behavior`1"/> is attached to the
    /// associated
    /// object.
    /// </summary>
    protected override void OnAttached()
    {
      base.OnAttached();

      // Covers a TargetUrl set before attaching, when the change callback found no browser to load
      // into.
      LoadTargetUrl();
    }

    private static void OnTargetUrlPropertyChanged(DependencyObject d,
                                                   DependencyPropertyChangedEventArgs e)
    {
      var behavior = (CefSharpDisplayBehavior)d;
      string oldTargetUrl = (string)e.OldValue;
      // Reads the property rather than e.NewValue, so the current effective value is passed on.
      string newTargetUrl = behavior.TargetUrl;
      behavior.OnTargetUrlChanged(oldTargetUrl, newTargetUrl);
    }

    private void LoadTargetUrl()
    {
      // A null or whitespace URL loads nothing and the page stays as it was; with no browser
      // attached, loading waits for OnAttached.
      if (AssociatedObject != null
          && !string.IsNullOrWhiteSpace(TargetUrl))
      {
        // The browser cannot load before it is initialized, so loading is deferred to its
        // Initialized event.
        if (!AssociatedObject.IsInitialized)
          AssociatedObject.Initialized += OnAssociatedObjectInitialized;
        else
        {
          AssociatedObject.Load(TargetUrl);
        }
      }
    }

    private void OnAssociatedObjectInitialized(object d, EventArgs e)
    {
      // Reads TargetUrl when initialization finishes, so the latest value is loaded, not the one
      // current at subscription.
      AssociatedObject.Load(TargetUrl);
    }
  }
}
