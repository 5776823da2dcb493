/*
 * Image control that loads its picture from ImageUri on a background task, can decode it to
 * DecodePixelSize and fade it in over ShowAlphaTime, and raises a direct SourceChanged routed
 * event whenever Source changes. A load starts when ImageUri changes or the control is loaded, and
 * it is cancelled when the control unloads or a newer load starts. The loadCTS field links these
 * steps. IsLoading is true while a load for a non-null uri is running.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artefact.Animation;
using CoreLibraries.Common;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public class ImageEx : Image
    {
        public static readonly RoutedEvent SourceChangedEvent = EventManager.RegisterRoutedEvent("SourceChanged", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(ImageEx));
        /// <summary>
        /// Overrides Source metadata only for ImageEx, so the change callback runs for this type
        /// and leaves plain Image unaffected.
        /// </summary>
        static ImageEx() { SourceProperty.OverrideMetadata(typeof(ImageEx), new FrameworkPropertyMetadata(SourcePropertyChanged)); }

        public event RoutedEventHandler SourceChanged
        {
            add { AddHandler(SourceChangedEvent, value); }
            remove { RemoveHandler(SourceChangedEvent, value); }
        }

        /// <summary>
        /// Runs on every Source change, including Source being set to null at the end of a failed
        /// load.
        /// </summary>
        private static void SourcePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var image = obj as Image;
            if (image != null) image.RaiseEvent(new RoutedEventArgs(SourceChangedEvent));
        }

        /// <summary>
        /// Zero turns the fade off. Any positive duration fades the new image from transparent to
        /// opaque.
        /// </summary>
        public static readonly DependencyProperty ShowAlphaTimeProperty = DependencyProperty.Register(nameof(ShowAlphaTime), typeof(TimeSpan), typeof(ImageEx), new PropertyMetadata(TimeSpan.Zero));
        public TimeSpan ShowAlphaTime
        {
            get { return (TimeSpan)GetValue(ShowAlphaTimeProperty); }
            set { SetValue(ShowAlphaTimeProperty, value); }
        }


        public static readonly DependencyProperty ImageUriProperty = DependencyProperty.Register(nameof(ImageUri), typeof(Uri), typeof(ImageEx), new PropertyMetadata(OnImageUriChanged));
        public Uri ImageUri
        {
            get { return (Uri)GetValue(ImageUriProperty); }
            set { SetValue(ImageUriProperty, value); }
        }

        /// <summary>
        /// Has no effect before the control is loaded, because LoadUriAsync returns early then.
        /// Control_Load picks up the uri later.
        /// </summary>
        private static void OnImageUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ImageEx)d).LoadUriAsync();
        }

        /// <summary>
        /// Passed to the bitmap loader. When the control sizes itself, it is also used to scale the
        /// measured file size.
        /// </summary>
        public static readonly DependencyProperty DecodePixelSizeProperty = DependencyProperty.Register(nameof(DecodePixelSize), typeof(Size), typeof(ImageEx));
        public Size DecodePixelSize
        {
            get { return (Size)GetValue(DecodePixelSizeProperty); }
            set { SetValue(DecodePixelSizeProperty, value); }
        }

        public static readonly DependencyPropertyKey IsLoadingPropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsLoading), typeof(bool), typeof(ImageEx), new PropertyMetadata(false));
        public static readonly DependencyProperty IsLoadingProperty = IsLoadingPropertyKey.DependencyProperty;
        public bool IsLoading
        {
            get { return Convert.ToBoolean(GetValue(IsLoadingProperty)); }
            private set { SetValue(IsLoadingPropertyKey, value); }
        }

        /// <summary>
        /// Belongs to the current load and is replaced by each LoadUriAsync after the previous one
        /// is cancelled. A superseded load that finishes late sees its own token cancelled and
        /// leaves Source alone.
        /// </summary>
        private CancellationTokenSource loadCTS;

        public ImageEx() {
            this.Loaded += Control_Load;
            this.Unloaded += Control_Unloaded;
        }

        private void Control_Load(object s, EventArgs e)
        {
            LoadUriAsync();
        }

        private void Control_Unloaded(object s, EventArgs e)
        {
            StopLoadUri();
        }

        /// <summary>
        /// Declared async void, so nothing awaits it. Each call cancels the previous load before
        /// starting its own, so only the latest call can assign Source.
        /// </summary>
        private async void LoadUriAsync()
        {
            if (!this.IsLoaded) return;
            StopLoadUri();

            loadCTS = new CancellationTokenSource();
            var cancel = loadCTS.Token;

            ImageSource image = null;
            var uri = ImageUri;
            if (uri != null) {
                IsLoading = true;
                // When the token is cancelled, IsLoading is cleared even if the background tasks
                // are still running.
                cancel.Register(() => { IsLoading = false; });

                try {
                    var maxSize = DecodePixelSize;
                    // The control sizes itself only for a local file drawn with Stretch None and
                    // no explicit Width or Height. It reads the file's pixel size, scales it to
                    // fit DecodePixelSize if one is set, and writes it to Width and Height. Once
                    // set, Width and Height are no longer NaN, so later loads skip this branch.
                    if (Stretch == Stretch.None && uri.IsFile && double.IsNaN(Width) && double.IsNaN(Height)) {
                        var figSize = await System.Threading.Tasks.Task.Run(() => ImageUtils.GetImageSizeFromUri(uri, cancel));
                        if (!maxSize.IsNullOrEmpty()) {
                            figSize = ImageUtils.TransformSize(figSize, maxSize, false);
                        }
                        Width = figSize.Width;
                        Height = figSize.Height;
                    }
                    // Any failure in either task, including cancellation, lands in the empty catch
                    // below. The image then stays null, and if the token is still live Source is
                    // cleared.
                    image = await System.Threading.Tasks.Task.Run(() => ImageUtils.GetBitmapImageFromUri(uri, maxSize, false, cancel));
                }
                catch (Exception) {
                } 
            }

            // Only a load whose token is still live touches Source or IsLoading. An unloaded or
            // superseded load stops here.
            if (!cancel.IsCancellationRequested) {
                // With a positive ShowAlphaTime, alpha is set to 0 before the swap and then
                // animated to 1 over ShowAlphaTime seconds with a sine ease-out.
                if (ShowAlphaTime.TotalMilliseconds > 0)
                    this.AutoAlphaTo(0);
                Source = image;
                if (ShowAlphaTime.TotalMilliseconds > 0) {
                    var ease = this.AutoAlphaTo(1, ShowAlphaTime.TotalSeconds, AnimationTransitions.SineEaseOut, 0);
                    // If the load is later cancelled, by unload or a newer load, the running fade
                    // is stopped.
                    cancel.Register(() => {
                        ease?.Stop();
                    });
                }
                IsLoading = false;
            }
        }

        private void StopLoadUri()
        {
            if (loadCTS != null) loadCTS.TryCancel();
        }
    }
}
