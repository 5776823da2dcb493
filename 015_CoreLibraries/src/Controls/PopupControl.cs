/*
 * A control that places itself around a point in its parent by rewriting its MatrixTransform,
 * shows a triangle toward that point through AnchorPoints, fades in and out with AutoAlpha
 * animations, and closes on outside input as set by CloseMode. Calls flow from ShowAtPoint to
 * PlaceAtPoint and then to Show, which calls RegisterUnloadEvents; if the control is not loaded
 * yet, the call is deferred. removeShowAction holds the teardown for placement-related handlers,
 * or for a pending deferred show, and removeUnloadAction holds the teardown for the close
 * triggers. Each step runs the earlier teardown before subscribing again, and Unloaded runs both
 * teardowns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artefact.Animation;
using CoreLibraries.Common;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public class PopupControl : Control
    {
        public static readonly DependencyPropertyKey AnchorPointsPropertyKey = DependencyProperty.RegisterReadOnly(nameof(AnchorPoints), typeof(PointCollection), typeof(PopupControl), new FrameworkPropertyMetadata((PropertyChangedCallback)null));
        public static readonly DependencyProperty AnchorPointsProperty = AnchorPointsPropertyKey.DependencyProperty;
        public static readonly DependencyProperty UnloadModeProperty = DependencyProperty.Register(nameof(CloseMode), typeof(PopupCloseMode), typeof(PopupControl), new PropertyMetadata(PopupCloseMode.None));
        public static readonly DependencyProperty AllowedOutsideElementsProperty = DependencyProperty.Register(nameof(AllowedOutsideElements), typeof(List<FrameworkElement>), typeof(PopupControl), new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        protected Action removeShowAction = null;
        protected Action removeUnloadAction = null;

        public event ParamEventHandler<bool> Placed;

        public PointCollection AnchorPoints
        {
            get { return (PointCollection)GetValue(AnchorPointsProperty); }
            private set { SetValue(AnchorPointsPropertyKey, value); }
        }

        public PopupCloseMode CloseMode
        {
            get { return (PopupCloseMode)GetValue(UnloadModeProperty); }
            set { SetValue(UnloadModeProperty, value); }
        }

        public List<FrameworkElement> AllowedOutsideElements
        {
            get { return (List<FrameworkElement>)GetValue(AllowedOutsideElementsProperty); }
            set { SetValue(AllowedOutsideElementsProperty, value); }
        }


        public PopupControl()
        {
            // The control starts hidden. PlaceAtPoint writes into RenderTransform as a
            // MatrixTransform, so the transform setup here must leave one in place.
            this.AutoAlphaCollapsedTo(0);
            ManipulationUtils.NormalizeMatrixTransform(this);
            Unloaded += (sx, ex) =>
            {
                removeShowAction?.Invoke();
                removeShowAction = null;

                removeUnloadAction?.Invoke();
                removeUnloadAction = null;
            };
        }


        /// <summary>
        /// Show is skipped when the control is already fully visible, so calling this again on an
        /// open popup only moves it.
        /// </summary>
        public virtual void ShowAtPoint(System.Windows.Point containerPoint, PopupPosition position = PopupPosition.CenterMiddle, Point? offset = null, double rotation = 0, TimeSpan showDelay = default)
        {
            if(IsLoaded)
            {
                PlaceAtPoint(containerPoint, position, offset, rotation);
                if (Opacity != 1 || Visibility != Visibility.Visible)
                    Show(showDelay);
            }
            else
            {
                // Only the latest deferred call survives: the earlier Loaded hook is dropped, and
                // the new one replays this call with the same arguments once the control loads.
                removeShowAction?.Invoke();
                RoutedEventHandler loaded = (sx, ex) => { ShowAtPoint(containerPoint, position, offset, rotation, showDelay); };
                Loaded += loaded;
                removeShowAction = () => { Loaded -= loaded; };
            }
        }

        public virtual void PlaceAtPoint(System.Windows.Point containerPoint, PopupPosition position = PopupPosition.CenterMiddle, Point? offset = null, double rotation = 0)
        {
            // Drops a pending deferred show and the previous placement's handlers before new ones
            // are attached.
            removeShowAction?.Invoke();
            // Stops any running fade so a hide in progress does not override the placement.
            ArtefactAnimator.StopEase(this, new object[] { "alpha", "autoalpha", "autoalphacollapsed" });
            // A collapsed element has no size, so it is switched to Hidden so that ActualWidth and
            // ActualHeight can be measured without showing it.
            if (Visibility == Visibility.Collapsed)
                Visibility = Visibility.Hidden;

            ApplyTemplate();
            UpdateLayout();
            var transformation2D = (Transformation2D)RenderTransform.Value;
            double offsetX = 0;
            double offsetY = 0;
            var posString = Enum.GetName(typeof(PopupPosition), position);

            // The position's enum name chooses the vertical shift: a "Middle" suffix moves up half
            // the scaled height and a "Top" suffix moves up the full height; any other suffix
            // leaves the point at the top edge.
            if (posString.EndsWith("Middle", StringComparison.OrdinalIgnoreCase)) offsetY = -(ActualHeight / 2 * transformation2D.ScaleY);
            else if (posString.EndsWith("Top", StringComparison.OrdinalIgnoreCase)) offsetY = -(ActualHeight * transformation2D.ScaleY);

            // The horizontal shift works the same way with the prefix, e.g. CenterMiddle on a
            // 200x100 control at scale 1 gives offsets (-100, -50), which centers the popup on the
            // point.
            if (posString.StartsWith("Center", StringComparison.OrdinalIgnoreCase)) offsetX = -(ActualWidth / 2 * transformation2D.ScaleY);
            else if (posString.StartsWith("Left", StringComparison.OrdinalIgnoreCase)) offsetX = -(ActualWidth * transformation2D.ScaleY);

            if (offset != null)
            {
                offsetX += offset.Value.X;
                offsetY += offset.Value.Y;
            }

            // The order is: move to the point, scale around it, apply the shift that was already
            // scaled above plus the caller's offset, then rotate around the point.
            var renderMatrix = new Matrix();
            renderMatrix.Translate(containerPoint.X, containerPoint.Y);
            renderMatrix.ScaleAt(transformation2D.ScaleX, transformation2D.ScaleY, containerPoint.X, containerPoint.Y);
            renderMatrix.Translate(offsetX, offsetY);
            renderMatrix.RotateAt(rotation, containerPoint.X, containerPoint.Y);

            // The matrix is adjusted to stay inside the parent with a margin of 10; the returned
            // flag reports whether it fit and is passed on to the Placed event.
            bool fits = ManipulationUtils.BringElementMatrixInParentBounds(BoundingMode.Inside, this, ref renderMatrix, 10);

            (RenderTransform as MatrixTransform).Matrix = renderMatrix;

            // A size change re-runs placement with the same arguments, which also replaces these
            // handlers; a transform change only recomputes the indicator.
            SizeChangedEventHandler sizeChangedEvent = (sx, ex) => { PlaceAtPoint(containerPoint, position, offset, rotation); };
            EventHandler matrixChanged = (sx, ex) => { UpdateIndicator(containerPoint); };
            SizeChanged += sizeChangedEvent;
            RenderTransform.Changed += matrixChanged;
            UpdateIndicator(containerPoint);
            removeShowAction = () =>
            {
                RenderTransform.Changed -= matrixChanged;
                SizeChanged -= sizeChangedEvent;
            };
            Placed?.Invoke(this, new ParamEventArgs<bool>(fits));

        }

        public virtual void Show(TimeSpan delay = default)
        {
            this.SwapToFront();

            // A zero or negative delay sets full opacity at once; otherwise delay.TotalSeconds is
            // passed to the eased AutoAlphaTo.
            if (delay.TotalMilliseconds <= 0)
                this.AutoAlphaTo(1);
            else
                this.AutoAlphaTo(1, delay.TotalSeconds, AnimationTransitions.SineEaseOut, 0);

            RegisterUnloadEvents();
        }

        public virtual void Hide(TimeSpan delay = default)
        {
            if (delay.TotalMilliseconds <= 0)
                this.AutoAlphaTo(0);
            else
                this.AutoAlphaTo(0, delay.TotalSeconds, AnimationTransitions.SineEaseOut, 0);
        }

        /// <summary>
        /// Builds a triangle from the anchor point, in local coordinates, to the spot where the
        /// line from the control's center toward it crosses the control's rectangle inset by 10;
        /// AnchorPoints is null when the parent is not a Panel, the control is 10 or less in either
        /// dimension, or no edge is crossed.
        /// </summary>
        private void UpdateIndicator(System.Windows.Point containerPoint)
        {
            PointCollection points = null;

            if (Parent is Panel parent)
            {
                var rectControl = new Rect(0, 0, ActualWidth, ActualHeight);
                var pad = 10;
                if (rectControl.Width > pad && rectControl.Height > pad)
                {
                    rectControl.Inflate(-pad, -pad);
                    var center = new System.Windows.Point(ActualWidth / 2, ActualHeight / 2);          
                    var tp = parent.TranslatePoint(containerPoint, this);
                    var angle = center.AngleFromPoint(tp);

                    System.Windows.Point? intersection = null;

                    // Four edges stored as point pairs (top, right, bottom, left); the loop steps
                    // by two and stops at the first edge that is crossed.
                    var lines = new System.Windows.Point[]
                    {
                    rectControl.TopLeft, rectControl.TopRight,
                    rectControl.TopRight, rectControl.BottomRight,
                    rectControl.BottomLeft, rectControl.BottomRight,
                    rectControl.TopLeft, rectControl.BottomLeft
                    };
                    for (int i = 0; i < lines.Length - 1; i += 2)
                    {
                        intersection = center.GetIntersectionPoint(tp, lines[i], lines[i + 1]);
                        if (intersection != null)
                            break;
                    }

                    if (intersection != null)
                    {
                        // The triangle's base is 20 wide, centered on the crossing point and
                        // turned by the center-to-anchor angle.
                        var p1 = new System.Windows.Point(intersection.Value.X, intersection.Value.Y - pad).RotatePoint(intersection.Value, angle);
                        var p2 = new System.Windows.Point(intersection.Value.X, intersection.Value.Y + pad).RotatePoint(intersection.Value, angle);

                        points = new PointCollection();
                        points.Add(tp);
                        points.Add(p1);
                        points.Add(p2);
                    }
                }
            }

            AnchorPoints = points;
        }

        private void RegisterUnloadEvents()
        {
            // Earlier close triggers are removed first, so repeated Show calls do not pile up
            // window handlers.
            removeUnloadAction?.Invoke();

            // Other modes register nothing, and without a window no triggers can be attached.
            if (CloseMode == PopupCloseMode.DownOutside || CloseMode == PopupCloseMode.Tap)
            {
                var window = Window.GetWindow(this);
                if (window == null)
                    return;

   
                Action<System.Windows.Input.InputEventArgs> inputDown = (ex) =>
                {
                    // Presses inside a WPF Popup, inside this control, or inside any listed
                    // element that is not disposed keep the popup open; anything else unloads it.
                    if(ex.IsInside<System.Windows.Controls.Primitives.Popup>()) 
                         return;
                    if (ex.IsInElement(this))
                        return;

                    if (AllowedOutsideElements != null)
                    {
                        foreach (var fe in AllowedOutsideElements)
                        {
                            if (fe != null && !fe.IsDisposed() && ex.IsInElement(fe))
                                return;
                        }
                    }

                    this.Unload();
                };

                // Resizing or deactivating the window also unloads, because the popup's placement
                // is tied to the current layout.
                SizeChangedEventHandler windowSizeChanged = (sx, ex) => { this.Unload(); };
                EventHandler<System.Windows.Input.TouchEventArgs> windowTouchDown = (sx, ex) => { inputDown(ex); };
                System.Windows.Input.MouseButtonEventHandler windowMouseDown = (sx, ex) => { inputDown(ex); };
                EventHandler windowDeactivated = (sx, ex) => { this.Unload(); };
             
                TapRoutedEventHandler elementTap = (sx, ex) => { this.Unload(); };

                window.PreviewTouchDown += windowTouchDown;
                window.PreviewMouseDown += windowMouseDown;
                window.Deactivated += windowDeactivated;
                window.SizeChanged += windowSizeChanged;
                // In Tap mode a tap on the popup itself also closes it.
                if (CloseMode == PopupCloseMode.Tap)
                {
                    Gesture.SetIsTapEnabled(this, true);
                    Gesture.AddTapHandler(this, elementTap);
                }

                removeUnloadAction = () =>
                {
                    window.PreviewTouchDown -= windowTouchDown;
                    window.PreviewMouseDown -= windowMouseDown;
                    window.Deactivated -= windowDeactivated;
                    window.SizeChanged -= windowSizeChanged;

                    // The tap handler and tap flag are reset on teardown in every mode, including
                    // DownOutside.
                    Gesture.RemoveTapHandler(this, elementTap);
                    Gesture.SetIsTapEnabled(this, false);
                };
            }
        }
    }
}
