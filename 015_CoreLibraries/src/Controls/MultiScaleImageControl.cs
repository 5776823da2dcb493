/*
 * Shows a large image as a thumbnail background plus tiles taken from the image's level pyramid
 * for the size the control occupies on screen. Setting Path or loading the control runs
 * LoadPathAsync, which resets the control, can ask ImagesGenerator to create a missing file, takes
 * a MultiScaleImage from ImagesStorage or loads it, and stores it in Source. While tile rendering
 * is enabled, RenderTiles adds TileHost elements to a per-level Canvas inside the template grid
 * for the tiles that intersect the visible bounds, and bounds changes restart it after a short
 * delay. Loads and renders each have their own CancellationTokenSource, so a newer call cancels
 * the one still running. Tile holds the data for one tile, and TileHost draws one tile image and
 * animates its opacity in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Artefact.Animation;
using CoreLibraries.Common;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    /// <summary>
    /// The template must supply a Grid with this name; without it contentGrid stays null and
    /// loading and rendering return early.
    /// </summary>
    [TemplatePart(Name = "PART_MultiScaleImageContentGrid", Type = typeof(Grid))]
    public class MultiScaleImageControl : Control
    {

        #region StretchProperty

        /// <summary>
        /// Fill sizes the content grid to the whole control; any other mode makes
        /// Control_SizeChanged keep the image's aspect ratio when it differs from the control's.
        /// </summary>
        public static readonly DependencyProperty StretchProperty = DependencyProperty.Register("Stretch", typeof(StretchMode), typeof(MultiScaleImageControl), new PropertyMetadata(StretchMode.Fill));

        public StretchMode Stretch
        {
            get { return (StretchMode)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        #endregion StretchProperty

        #region PathProperty

        /// <summary>
        /// Each change, including to null, raises PathChanged and restarts loading; a change made
        /// before the control is loaded takes effect only through the Loaded handler.
        /// </summary>
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register("Path", typeof(String), typeof(MultiScaleImageControl), new PropertyMetadata(null, new PropertyChangedCallback(OnPathChanged)));

        public event DependencyPropertyChangedEventHandler PathChanged;

        public String Path
        {
            get { return (String)GetValue(PathProperty); }
            set { SetValue(PathProperty, value); }
        }
        private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MultiScaleImageControl).OnPathChanged(e);
        }
        /// <summary>
        /// PathChanged fires before the reload starts, so its handlers still see the old Source
        /// until LoadPathAsync resets it.
        /// </summary>
        private void OnPathChanged(DependencyPropertyChangedEventArgs e)
        {
            PathChanged?.Invoke(this, e);
            LoadPathAsync();
        }

        #endregion PathProperty

        #region Source

        /// <summary>
        /// Written through the key when a load finishes or the control is reset; while it is null,
        /// tile rendering only clears the grid.
        /// </summary>
        public static readonly DependencyPropertyKey SourcePropertyKey = DependencyProperty.RegisterReadOnly("Source", typeof(MultiScaleImage), typeof(MultiScaleImageControl), new PropertyMetadata(null));
        public static readonly DependencyProperty SourceProperty = SourcePropertyKey.DependencyProperty;
        public MultiScaleImage Source
        {
            get { return (MultiScaleImage)GetValue(SourceProperty); }
            set { SetValue(SourcePropertyKey, value); }
        }

        #endregion Source

        #region ShowDelayProperty

        /// <summary>
        /// Default 500 ms. It is the thumbnail fade duration after a fresh load, it is passed to
        /// each TileHost, and it is the wait before tiles of other levels are cleared.
        /// </summary>
        public static readonly DependencyProperty ShowDelayProperty = DependencyProperty.Register("ShowDelay", typeof(TimeSpan), typeof(MultiScaleImageControl), new PropertyMetadata(TimeSpan.FromMilliseconds(500)));

        public TimeSpan ShowDelay
        {
            get { return (TimeSpan)GetValue(ShowDelayProperty); }
            set { SetValue(ShowDelayProperty, value); }
        }

        #endregion ShowDelayProperty

        #region IsRenderTilesEnabled

        /// <summary>
        /// Default true. Turning it off while an image is set stops bounds tracking and rendering.
        /// </summary>
        public static readonly DependencyProperty IsRenderTilesEnabledProperty = DependencyProperty.Register("IsRenderTilesEnabled", typeof(bool), typeof(MultiScaleImageControl), new PropertyMetadata(true, new PropertyChangedCallback(OnIsRenderTilesEnabledChanged)));

        public bool IsRenderTilesEnabled
        {
            get { return (bool)GetValue(IsRenderTilesEnabledProperty); }
            set { SetValue(IsRenderTilesEnabledProperty, value); }
        }
        private static void OnIsRenderTilesEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MultiScaleImageControl).OnIsRenderTilesEnabledChanged((bool)e.NewValue);
        }
        private void OnIsRenderTilesEnabledChanged(bool value)
        {
            // Without a Source there is nothing to render or clear; the next load reads the flag
            // itself.
            if (this.Source != null)
            {
                if (value)
                {
                    AddControlBoundsChanged();
                    RenderTiles();
                }
                else
                {
                    RemoveControlBoundsChanged();
                    StopRenderTiles();
                    // Removes every level canvas; the thumbnail in the grid's Background is kept.
                    this.contentGrid?.Children.Clear();
                }
            }
        }

        #endregion IsRenderTilesEnabled

        #region ImagesGeneratorProperty

        /// <summary>
        /// Consulted only when the resolved file does not exist; after GenerateAsync returns, the
        /// file's existence is checked again.
        /// </summary>
        public static readonly DependencyProperty ImagesGeneratorProperty = DependencyProperty.Register("ImagesGenerator", typeof(ImagesGenerator), typeof(MultiScaleImageControl), new PropertyMetadata(null));
        public ImagesGenerator ImagesGenerator
        {
            get { return (ImagesGenerator)GetValue(ImagesGeneratorProperty); }
            set { SetValue(ImagesGeneratorProperty, value); }
        }

        #endregion ImagesGeneratorProperty

        #region ImagesStorageProperty

        /// <summary>
        /// Optional cache of loaded images keyed by the lowercased, bracketed path; giving several
        /// controls the same dictionary lets them reuse an image without loading it again. It has
        /// no default, so nothing is cached until it is set.
        /// </summary>
        public static readonly DependencyProperty ImagesStorageProperty = DependencyProperty.Register("ImagesStorage", typeof(ConcurrentDictionary<string, object>), typeof(MultiScaleImageControl));
        public ConcurrentDictionary<string, object> ImagesStorage
        {
            get { return (ConcurrentDictionary<string, object>)GetValue(ImagesStorageProperty); }
            set { SetValue(ImagesStorageProperty, value); }
        }

        #endregion ImagesStorageProperty

        #region PathError Event

        /// <summary>
        /// Raised when any exception escapes LoadPathAsync; the exception itself is not passed on,
        /// and direct routing means only handlers on this control receive it.
        /// </summary>
        public static readonly RoutedEvent PathErrorEvent = EventManager.RegisterRoutedEvent("PathError", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(MultiScaleImageControl));

        // Provide CLR accessors for the event  
        public event RoutedEventHandler PathError
        {
            add { this.AddHandler(PathErrorEvent, value); }
            remove { this.RemoveHandler(PathErrorEvent, value); }
        }

        // This method raises the PathError event  
        protected void RaisePathError()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(MultiScaleImageControl.PathErrorEvent);
            RaiseEvent(newEventArgs);
        }

        #endregion PathError Event

        #region PathLoaded Event

        /// <summary>
        /// Raised after a load completes without cancellation, also when the path is empty or the
        /// file is missing and Source ends up null.
        /// </summary>
        public static readonly RoutedEvent PathLoadedEvent = EventManager.RegisterRoutedEvent("PathLoaded", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(MultiScaleImageControl));

        // Provide CLR accessors for the event  
        public event RoutedEventHandler PathLoaded
        {
            add { this.AddHandler(PathLoadedEvent, value); }
            remove { this.RemoveHandler(PathLoadedEvent, value); }
        }

        // This method raises the PathLoaded event  
        protected void RaisePathLoaded()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(MultiScaleImageControl.PathLoadedEvent);
            RaiseEvent(newEventArgs);
        }
        #endregion PathLoaded Event

        #region ImageSizeChanged

        /// <summary>
        /// Size reported by the image's size callback or cache entry, and Size.Empty while nothing
        /// is loaded; Control_SizeChanged uses its aspect ratio.
        /// </summary>
        public static readonly DependencyPropertyKey ImageSizePropertyKey = DependencyProperty.RegisterReadOnly("ImageSize", typeof(Size), typeof(MultiScaleImageControl), new PropertyMetadata(Size.Empty, new PropertyChangedCallback(OnImageSizeChanged)));
        public static readonly DependencyProperty ImageSizeProperty = ImageSizePropertyKey.DependencyProperty;
        public event DependencyPropertyChangedEventHandler ImageSizeChanged;

        public Size ImageSize
        {
            get { return (Size)GetValue(ImageSizeProperty); }
            private set { SetValue(ImageSizePropertyKey, value); }
        }
        private static void OnImageSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MultiScaleImageControl).OnImageSizeChanged(e);
        }
        private void OnImageSizeChanged(DependencyPropertyChangedEventArgs e)
        {
            ImageSizeChanged?.Invoke(this, e);
        }

        #endregion ImageSizeChanged

        #region IsBusyPropertyKey

        /// <summary>
        /// True from the start of a load until it finishes, fails or is cancelled.
        /// </summary>
        public static readonly DependencyPropertyKey IsBusyPropertyKey = DependencyProperty.RegisterReadOnly("IsBusy", typeof(bool), typeof(MultiScaleImageControl), new PropertyMetadata(false));
        public static readonly DependencyProperty IsBusyProperty = IsBusyPropertyKey.DependencyProperty;


        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            private set { SetValue(IsBusyPropertyKey, value); }
        }

        #endregion IsBusyPropertyKey

        /// <summary>
        /// Owns cancellation of the current load; each LoadPathAsync call cancels and disposes it,
        /// then replaces it.
        /// </summary>
        private CancellationTokenSource loadCTS;
        private Grid contentGrid;
        /// <summary>
        /// Element whose bounds define the visible area for tile culling; when it is null,
        /// RenderTiles uses the window's bounds.
        /// </summary>
        private FrameworkElement clipParent;
        /// <summary>
        /// Lets LoadPathAsync force ApplyTemplate when it runs before the template has been
        /// applied.
        /// </summary>
        private bool isTemplateApplied;

        /// <summary>
        /// Points the default style key at this type, so the theme style supplies the template with
        /// the content grid part.
        /// </summary>
        static MultiScaleImageControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiScaleImageControl), new FrameworkPropertyMetadata(typeof(MultiScaleImageControl)));
        }

        public MultiScaleImageControl()
        {
            this.Loaded += Control_Load;
            this.Unloaded += Control_Unloaded;
            this.SizeChanged += Control_SizeChanged;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Null when the template lacks the part; every method that touches the grid checks for
            // that.
            this.contentGrid = GetTemplateChild("PART_MultiScaleImageContentGrid") as Grid;
            isTemplateApplied = true;
        }

        private void Control_Load(object s, EventArgs e)
        {
            // Looked up before LoadPathAsync, so that RenderTiles, started when the load ends,
            // already has it for culling.
            clipParent = this.GetClipParent<Canvas>();
            LoadPathAsync();
        }
        /// <summary>
        /// Also runs at the start of every LoadPathAsync as a full reset: the running load and
        /// render are cancelled, bounds tracking stops, and Source, ImageSize and the grid return
        /// to their empty state.
        /// </summary>
        private void Control_Unloaded(object s, EventArgs e)
        {
            StopLoadPath();
            RemoveControlBoundsChanged();
            StopRenderTiles();

            Source = null;
            ImageSize = Size.Empty;
            ResetContentGrid();
        }

        /// <summary>
        /// async void, so callers cannot await it; the outcome shows through IsBusy, Source,
        /// PathLoaded and PathError. Each call supersedes any earlier call still running.
        /// </summary>
        public async void LoadPathAsync()
        {
            // Returns while unloaded; Control_Load calls this again once the control is in the
            // tree.
            if (!this.IsLoaded)
            { return; }

            if (!isTemplateApplied)
            {
                this.ApplyTemplate();
            }
            if (this.contentGrid == null)
            { return; }

            // A default token can never be cancelled, so if an exception is thrown before loadCTS
            // exists, the finally block still clears IsBusy.
            var token = new CancellationToken();
            try
            {
                // Cancelling the previous load here runs its registered callback, which sets
                // IsBusy false, before this load sets it true again. The older call then finds its
                // own token cancelled after its next await and returns without touching the new
                // state.
                Control_Unloaded(this, EventArgs.Empty);

                loadCTS = new CancellationTokenSource();
                token = loadCTS.Token;

                IsBusy = true;
                // A cancelled load leaves IsBusy to this callback, because the finally block skips
                // cancelled tokens; otherwise it would overwrite the IsBusy of the load that
                // replaced it.
                token.Register(() => IsBusy = false);

                // An empty result skips loading and the call ends with Source null.
                string currentPath = FileUtils.GetAbsolutePath(Path);
                MultiScaleImage newSource = null;
                bool showDelayed = false;

                if (!string.IsNullOrEmpty(currentPath))
                {
                    // The same factory, built on PriorityScheduler.Lowest, is handed to both the
                    // generator and the loader.
                    TaskFactory factory = new TaskFactory(PriorityScheduler.Lowest);

                    // FileInfo is created off the UI thread. After each await the token is
                    // checked, since a newer load may have started in the meantime.
                    var fileInfo = await Task.Run(() => new FileInfo(currentPath));
                    if (token.IsCancellationRequested)
                    { return; }

                    if (!fileInfo.Exists && this.ImagesGenerator != null)
                    {
                        await this.ImagesGenerator.GenerateAsync(factory, currentPath, null, token);
                        if (token.IsCancellationRequested)
                        { return; }
                        // Refresh rereads the file's state, so Exists now reflects a file the
                        // generator created.
                        fileInfo.Refresh();
                    }

                    if (fileInfo.Exists)
                    {
                        // Example: a path of C:\Images\Map.TIF becomes the key
                        // [c:\images\map.tif], so paths that differ only in letter case share one
                        // cache entry.
                        string key = string.Format("[{0}]", currentPath.ToLower());

                        // Runs when the size is known, from the cache or from the loader, and
                        // resizes the content grid at once for the new aspect ratio.
                        Action<Size> onGetSize = delegate (Size size)
                            {
                                this.ImageSize = size;
                                Control_SizeChanged(this, null);
                            };
                        // Sets the thumbnail as the grid's background, stretched over the grid's
                        // full size, and shows the grid; a null thumbnail clears the background
                        // but still shows the grid.
                        Action<ImageSource> onGetThumb = delegate (ImageSource thumb)
                            {
                                if (thumb != null)
                                {
                                    ImageBrush brush = new ImageBrush(thumb) { Stretch = System.Windows.Media.Stretch.Fill, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
                                    RenderOptions.SetCachingHint(brush, CachingHint.Cache);
                                    RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
                                    RenderOptions.SetEdgeMode(brush, EdgeMode.Unspecified);
                                    brush.TryFreeze();

                                    this.contentGrid.Background = brush;
                                    // showDelayed becomes true only after a fresh load, so the
                                    // thumbnail fades in over ShowDelay; an image taken from the
                                    // cache shows its thumbnail at once.
                                    if (showDelayed)
                                    {
                                        // ShowDelay is converted to seconds for AutoAlphaTo, so
                                        // 500 ms becomes 0.5.
                                        if (this.ShowDelay.TotalMilliseconds > 0)
                                        {
                                            this.contentGrid.AutoAlphaTo(1, this.ShowDelay.TotalMilliseconds / 1000, AnimationTransitions.SineEaseOut);
                                        }
                                        else
                                        {
                                            this.contentGrid.AutoAlphaTo(1);
                                        }
                                    }
                                    else
                                    {
                                        this.contentGrid.AutoAlphaTo(1);
                                    }
                                }
                                else
                                {
                                    this.contentGrid.Background = null;
                                    this.contentGrid.AutoAlphaTo(1);
                                }
                            };

                        if (this.ImagesStorage != null)
                        {
                            object valueObj = null;
                            // A missing key leaves valueObj null and an entry of another type
                            // fails the cast, so both lead to a fresh load.
                            this.ImagesStorage.TryGetValue(key, out valueObj);
                            newSource = valueObj as MultiScaleImage;
                            // A cached image gets its stored size and thumbnail, as a fresh load
                            // gets them through the callbacks.
                            if (newSource != null)
                            {
                                onGetSize(newSource.Size);
                                onGetThumb(newSource.Thumb);
                            }
                        }

                        if (newSource == null)
                        {
                            // The loader receives the same two callbacks that a cached image goes
                            // through above.
                            newSource = await MultiScaleImage.LoadAsync(currentPath, factory, null, token, onGetSize, onGetThumb);
                            // A cancelled load neither caches nor shows its result.
                            if (token.IsCancellationRequested)
                            { return; }

                            if (this.ImagesStorage != null)
                            {
                                this.ImagesStorage.AddOrUpdate(key, newSource);
                            }

                            // The callbacks capture this variable, so onGetThumb reads its value
                            // at the moment it runs, not when it was created.
                            showDelayed = true;
                        }
                    }
                }

                if (newSource != null)
                {
                    // Source is set before rendering because RenderTiles reads it.
                    this.Source = newSource;
                    if (this.IsRenderTilesEnabled)
                    {
                        AddControlBoundsChanged();
                        RenderTiles();
                    }
                }
                else
                {
                    // Reached for an empty path, a missing file or a null result; the grid returns
                    // to its reset state.
                    this.Source = null;
                    this.ImageSize = Size.Empty;
                    ResetContentGrid();
                }

                RaisePathLoaded();
            }
            catch (Exception ex)
            {
                // Any exception from resolving, generating or loading ends the call with PathError
                // instead of PathLoaded.
                RaisePathError();
            }
            finally
            {
                if (!token.IsCancellationRequested)
                {
                    IsBusy = false;
                }
            }
        }
        /// <summary>
        /// Cancels, then disposes; loadCTS keeps the disposed instance until the next load replaces
        /// it.
        /// </summary>
        private void StopLoadPath()
        {
            loadCTS?.TryCancel();
            loadCTS?.Dispose();
        }

        /// <summary>
        /// Also called with null event args from onGetSize; it reads only ActualWidth,
        /// ActualHeight, ImageSize and Stretch.
        /// </summary>
        private void Control_SizeChanged(object s, SizeChangedEventArgs e)
        {
            if (this.contentGrid != null)
            {
                // Example: a 1600×1200 image (ratio 1.33) in an 800×600 control gives a difference
                // of 0, so the grid fills the control; in a 1000×500 control (ratio 2) the
                // difference is -0.67, which rounds to -0.7, so TransformSize computes a fitted
                // size. Because it rounds to one decimal first, a difference of 0.14 still counts
                // as matching but 0.16 does not.
                if (this.ImageSize.IsNullOrEmpty() || this.Stretch == StretchMode.Fill ||
                    Math.Abs(Math.Round(this.ImageSize.Width / this.ImageSize.Height - this.ActualWidth / this.ActualHeight, 1)) <= 0.1)
                {
                    this.contentGrid.Width = this.ActualWidth;
                    this.contentGrid.Height = this.ActualHeight;
                }
                else
                {
                    Size size = ImageUtils.TransformSize(this.ImageSize, new Size(this.ActualWidth, this.ActualHeight), false);
                    this.contentGrid.Width = size.Width;
                    this.contentGrid.Height = size.Height;
                }
            }
        }

        /// <summary>
        /// Clears the thumbnail and all level canvases, sizes the grid to the control again and
        /// hides it with AutoAlphaTo(0); onGetThumb shows it again after the next load.
        /// </summary>
        private void ResetContentGrid()
        {
            if (this.contentGrid != null)
            {
                this.contentGrid.Background = null;
                this.contentGrid.Children.Clear();

                this.contentGrid.Width = this.ActualWidth;
                this.contentGrid.Height = this.ActualHeight;
                this.contentGrid.AutoAlphaTo(0);
            }
        }

        #region Bounds

        /// <summary>
        /// Paired with RemoveControlBoundsChanged, which undoes these two steps in reverse order.
        /// </summary>
        private void AddControlBoundsChanged()
        {
            ControlUtils.SetRegisterBoundsChangedEvent(this, true);
            ControlUtils.AddBoundsChangedHandler(this, new BoundsChangedEventHandler(Control_BoundsChanged));
        }

        private void RemoveControlBoundsChanged()
        {
            ControlUtils.RemoveBoundsChangedHandler(this, new BoundsChangedEventHandler(Control_BoundsChanged));
            ControlUtils.SetRegisterBoundsChangedEvent(this, false);
        }

        /// <summary>
        /// Each bounds change cancels any pending or running render and schedules a new one 110 ms
        /// later, so a burst of changes ends in a single render once they pause.
        /// </summary>
        private void Control_BoundsChanged(object sender, BoundsChangedEventArgs e)
        {
            StopRenderTiles();
            RenderTiles(110);
        }

        #endregion Bounds

        #region RenderTiles

        /// <summary>
        /// Owns cancellation of the current render; each RenderTiles call cancels and replaces it.
        /// </summary>
        private CancellationTokenSource renderCTS;

        /// <summary>
        /// Picks the pyramid level for the control's on-screen size and makes sure a Canvas exists
        /// for that level. It then adds hosts for tiles that intersect the visible area and removes
        /// hosts that no longer do, and after ShowDelay it empties the other levels.
        /// </summary>
        private async void RenderTiles(double delay = 0)
        {
            if (!this.IsLoaded)
            { return; }

            if (this.contentGrid == null)
            { return; }

            StopRenderTiles();
            renderCTS = new CancellationTokenSource();
            CancellationToken renderToken = renderCTS.Token;

            if (delay > 0)
            {
                // ContinueWith with an empty delegate turns a cancelled delay into a completed
                // task, so cancellation is detected by the token check instead of an exception.
                await Task.Delay(TimeSpan.FromMilliseconds(delay), renderToken).ContinueWith(delegate { });
                if (renderToken.IsCancellationRequested)
                { return; }
            }

            // Checked after the delay because a reset may have cleared Source in the meantime.
            if (this.Source == null)
            {
                this.contentGrid.Children.Clear();
                return;
            }

            MultiScaleImage source = this.Source;
            Window window = Window.GetWindow(this);
            // Without a transformation the on-screen scale is unknown, so nothing is rendered.
            Transformation2D transformation = this.GetTransformation2D(window);
            if (transformation == null)
            { return; }

            // The level comes from the on-screen size, the actual size times the transform scale,
            // so zooming in by 2 asks for the level that matches twice the layout size.
            int level = source.GetLevelFromSize(this.ActualWidth * transformation.ScaleX, this.ActualHeight * transformation.ScaleY);
            string levelName = string.Format("L{0}", level);
            // Level canvases are reused by name, so a return to an earlier level keeps the tile
            // hosts it still holds.
            Canvas levelContainer = this.contentGrid.FindRecursiveChildByName<Canvas>(levelName);
            if (levelContainer == null)
            {
                ScaleTransform scaleTransform = new ScaleTransform(1, 1);
                levelContainer = new Canvas()
                {
                    Name = levelName,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    RenderTransform = scaleTransform
                };

                Size levelSize = source.GetSizeFromLevel(level);
                // Tiles are placed in the level's own coordinates and this scale maps them onto
                // the grid; for example, a 512×384 level in a 1024×768 grid gives ScaleX and
                // ScaleY of 2. It is applied once now and again whenever the canvas size changes.
                SizeChangedEventHandler sizeChanged = new SizeChangedEventHandler((s, e) =>
                {
                    scaleTransform.ScaleX = this.contentGrid.ActualWidth / levelSize.Width;
                    scaleTransform.ScaleY = this.contentGrid.ActualHeight / levelSize.Height;
                });

                levelContainer.SizeChanged += sizeChanged;
                sizeChanged(levelContainer, null);

                this.contentGrid.Children.Add(levelContainer);
                // UpdateLayout gives the new canvas a size and transform before TransformToVisual
                // is used on it below.
                levelContainer.UpdateLayout();
            }

            levelContainer.SwapToFront();

            List<Tile> tiles = source.GetLevelTiles(level);
            // Visible area in window coordinates, from the clip parent when one was found,
            // otherwise the whole window.
            Rect visibleRect = (this.clipParent ?? window).GetBounds(window);

            // Tile names follow the list index, so the same tile keeps the name T{i} across
            // renders of a level.
            for (int i = 0; i <= tiles.Count - 1; i++)
            {
                // Checked on each pass because the awaited image load lets a bounds change or an
                // unload cancel this render.
                if (renderToken.IsCancellationRequested)
                { return; }

                string tileName = string.Format("T{0}", i);
                Tile tile = tiles[i];

                Rect tileRect = new Rect(tile.Point, tile.Size);
                TileHost th = levelContainer.FindRecursiveChildByName<TileHost>(tileName);

                // The tile's rectangle is carried from level coordinates through the canvas's
                // scale and the visual tree into window coordinates before it is tested against
                // the visible area.
                if (visibleRect.IntersectsWith(levelContainer.TransformToVisual(window).TransformBounds(tileRect)))
                {
                    if (th == null)
                    {
                        // A tile whose path is not an absolute URI, or whose image fails to load,
                        // is skipped and the loop moves on; no host is added, so a later render
                        // tries it again.
                        try
                        {
                            Uri tileUri = new Uri(tile.Path, UriKind.Absolute);
                            // Width and Height come before Source in the initializer, because
                            // setting Source draws the image at the host's current size.
                            th = new TileHost()
                            {
                                Name = tileName,
                                Width = tile.Size.Width,
                                Height = tile.Size.Height,
                                ShowDelay = this.ShowDelay,
                                Source = await Task.Run(() => ImageUtils.GetBitmapImageFromUri(tileUri, new Size(), false, renderToken)),
                            };

                            // Placed at the tile's position in level coordinates; the canvas's
                            // scale transform maps it onto the grid.
                            Canvas.SetLeft(th, tile.Point.X);
                            Canvas.SetTop(th, tile.Point.Y);
                            levelContainer.Children.Add(th);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                else
                {
                    // Hosts that have left the visible area are removed; a later render recreates
                    // them.
                    if (th != null) { levelContainer.Children.Remove(th); }
                }
            }
            // Tiles of other levels stay until ShowDelay has passed, which gives the new level's
            // hosts time to animate in before the other levels are emptied.
            if (!renderToken.IsCancellationRequested)
            {
                await Task.Delay(this.ShowDelay, renderToken).ContinueWith(delegate { });
                if (renderToken.IsCancellationRequested)
                { return; }

                RemoveTilesNotInLevel(level);
                // Requests a full garbage collection after the other levels' hosts have been
                // cleared.
                GC.Collect();
            }
        }

        /// <summary>
        /// Cancels, then disposes; renderCTS keeps the disposed instance until RenderTiles creates
        /// the next one.
        /// </summary>
        private void StopRenderTiles()
        {
            renderCTS?.TryCancel();
            renderCTS?.Dispose();
        }
        /// <summary>
        /// Empties the canvases of every level from 0 up to and including the current one, for
        /// example levels 0, 1 and 2 when the on-screen size maps to level 2; the canvases
        /// themselves stay in the grid.
        /// </summary>
        private void RemoveSmallTiles()
        {
            if (this.contentGrid != null && this.Source != null)
            {
                Window window = Window.GetWindow(this);
                Transformation2D transformation = this.GetTransformation2D(window);
                int levelFromSize = this.Source.GetLevelFromSize(this.ActualWidth * transformation.ScaleX, this.ActualHeight * transformation.ScaleY);

                for (int level = 0; level <= levelFromSize; level++)
                {
                    Canvas levelContainer = this.contentGrid.FindRecursiveChildByName<Canvas>(string.Format("L{0}", level));
                    if (levelContainer != null)
                    {
                        levelContainer.Children.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Empties every level canvas except the named one; the canvases remain, so RenderTiles can
        /// find and refill them by name later.
        /// </summary>
        private void RemoveTilesNotInLevel(int level)
        {
            if (this.contentGrid != null)
            {
                string levelName = string.Format("L{0}", level);

                for (int i = 0; i <= this.contentGrid.Children.Count - 1; i++)
                {
                    Canvas levelContainer = this.contentGrid.Children[i] as Canvas;
                    if (levelContainer != null && !string.Equals(levelContainer.Name, levelName))
                    {
                        levelContainer.Children.Clear();
                    }
                }
            }
        }
        #endregion RenderTiles

    }

    /// <summary>
    /// Data for one tile of a level: its image path, plus its position and size in that level's
    /// coordinates, each with change notification.
    /// </summary>
    public class Tile : System.ComponentModel.INotifyPropertyChanged
    {

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        #region Size

        private Size _Size;
        public Size Size
        {
            get
            {
                return _Size;
            }
            set
            {
                // Each setter returns early on an equal value, so PropertyChanged fires only for
                // real changes.
                if (Size.Equals(value, _Size))
                { return; }

                _Size = value;
                OnPropertyChanged("Size");
            }
        }

        #endregion Size

        #region Path

        private String _Path;
        public String Path
        {
            get
            {
                return _Path;
            }
            set
            {
                if (value == _Path)
                { return; }

                _Path = value;
                OnPropertyChanged("Path");
            }
        }

        #endregion Path

        #region Point

        private Point _Point;
        public Point Point
        {
            get
            {
                return _Point;
            }
            set
            {
                // object.Equals on two boxed Points compares their X and Y values.
                if (Equals(value, _Point))
                { return; }

                _Point = value;
                OnPropertyChanged("Point");
            }
        }

        #endregion Point

    }
    /// <summary>
    /// Lightweight element that draws one tile image into a single DrawingVisual and animates its
    /// opacity from 0 to 1 when it is shown.
    /// </summary>
    public class TileHost : FrameworkElement
    {

        #region ShowDelayProperty

        /// <summary>
        /// Default 300 ms. It becomes the duration of the opacity animation, and a value of zero
        /// uses AlphaTo instead.
        /// </summary>
        public static readonly DependencyProperty ShowDelayProperty = DependencyProperty.Register("ShowDelay", typeof(TimeSpan), typeof(TileHost), new PropertyMetadata(TimeSpan.FromMilliseconds(300)));

        public TimeSpan ShowDelay
        {
            get { return (TimeSpan)GetValue(ShowDelayProperty); }
            set { SetValue(ShowDelayProperty, value); }
        }

        #endregion ShowDelayProperty

        #region SourceProperty

        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(ImageSource), typeof(TileHost), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(SourceChanged)));

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
        /// <summary>
        /// A new image resets Opacity to 0 before drawing, so each new Source goes through the fade
        /// again.
        /// </summary>
        private static void SourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TileHost).Opacity = 0;
            (d as TileHost).RenderTile();
        }

        #endregion SourceProperty

        private DrawingVisual _visual;

        /// <summary>
        /// One animation instance is shared by all hosts, and its Duration is set from the host's
        /// ShowDelay just before each BeginAnimation. HoldEnd keeps Opacity at 1 after it finishes.
        /// </summary>
        private static readonly AnimationTimeline _opacityAnimation = new DoubleAnimation(1, TimeSpan.FromMilliseconds(500))
        { EasingFunction = new SineEase() { EasingMode = EasingMode.EaseIn }, FillBehavior = FillBehavior.HoldEnd };

        static TileHost()
        {
            // Limits the shared animation to 20 frames per second for every host.
            Timeline.SetDesiredFrameRate(_opacityAnimation, new int?(20));
        }

        public TileHost()
        {
            this.Loaded += Control_Loaded;
            this.Unloaded += Control_UnLoaded;
            this.IsHitTestVisible = false;
            // Tiles ignore hit testing and are cached as bitmaps once drawn.
            this.CacheMode = new BitmapCache { };
        }
        /// <summary>
        /// Chains to the default constructor so the Loaded and Unloaded hooks exist before Source
        /// triggers drawing.
        /// </summary>
        public TileHost(ImageSource _source)
            : this()
        {
            this.Source = _source;
        }

        private void RenderTile()
        {
            // Each call replaces the visual child; the image fills the rectangle from 0,0 to
            // Width×Height, so Width and Height need to be set first.
            _visual = new DrawingVisual();

            if (this.Source != null)
            {
                using (DrawingContext context = _visual.RenderOpen())
                {
                    context.DrawImage(this.Source, new Rect(0, 0, this.Width, this.Height));
                }

                // Starts the fade at once when the host is already loaded; otherwise it returns
                // early and the Loaded event starts the fade later.
                Control_Loaded(this, EventArgs.Empty);
            }
        }

        private void Control_Loaded(object s, EventArgs e)
        {
            if (!this.IsLoaded)
            { return; }

            // Only hosts that are not yet fully visible animate; a host that is loaded again after
            // Unloaded removed its animation has a base Opacity of 0, so it fades in again.
            if (this.Opacity < 1)
            {
                if (this.ShowDelay.TotalMilliseconds > 0)
                {
                    _opacityAnimation.Duration = this.ShowDelay;
                    this.BeginAnimation(OpacityProperty, _opacityAnimation);
                }
                else
                {
                    this.AlphaTo(1);
                }
            }
        }

        private void Control_UnLoaded(object s, EventArgs e)
        {
            // Removing the animation returns Opacity to its base value, which is 0 after a Source
            // change.
            this.BeginAnimation(OpacityProperty, null);
        }

        /// <summary>
        /// Exposes the drawing as the single visual child once RenderTile has created it.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                if (_visual != null)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// WPF requests only indexes below VisualChildrenCount, so 0 is the only index asked for.
        /// </summary>
        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            return _visual;
        }

    }
}
