/*
 * Positions a popup control at a point in its parent and fades it in and out. ShowAtPoint either
 * places and shows it at once or, before the control is loaded, waits for Loaded and repeats the
 * call. PlaceAtPoint builds a render matrix from the requested alignment, offset and rotation. It
 * then hooks SizeChanged and RenderTransform.Changed, so the popup is placed again and its
 * indicator refreshed when they fire. The protected removeAction holds the undo for whichever
 * handlers were attached last. It runs before new ones are added and on Unloaded, so handlers do
 * not pile up across calls.
 */
using Artefact.Animation;
using CoreLibraries.Extensions;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CoreLibraries.Controls
{
    public abstract class PopupControlBase : Control
    {
        #region Constructor

        public PopupControlBase()
        {
            // Starts faded out to 0, so the popup is not seen until Show or ShowAtPoint is called.
            this.AutoAlphaCollapsedTo(0);

            ManipulationUtils.NormalizeMatrixTransform(this);

            // Detaches any handlers still held by removeAction when the control leaves the tree.
            Unloaded += (sx, ex) =>
            {
                removeAction?.Invoke();
                removeAction = null;
            };
        }

        #endregion Constructor

        #region DependencyPropertyKey & DependencyProperty

        /// <summary>
        /// Read-only to callers; only UpdateIndicator sets it. It holds either null or three points
        /// forming a pointer shape.
        /// </summary>
        public static readonly DependencyPropertyKey AnchorPointsPropertyKey =
            DependencyProperty.RegisterReadOnly(
        name: "AnchorPoints",
        propertyType: typeof(PointCollection),
        ownerType: typeof(PopupControlBase),
        typeMetadata: new FrameworkPropertyMetadata());

        public static readonly DependencyProperty AnchorPointsProperty =
            AnchorPointsPropertyKey.DependencyProperty;

        #endregion DependencyPropertyKey & DependencyProperty

        #region Property Accessors

        public PointCollection AnchorPoints
        {
            get => (PointCollection)GetValue(AnchorPointsProperty);
            private set => SetValue(AnchorPointsPropertyKey, value);
        }

        #endregion Property Accessors

        #region Public Methods

        /// <summary>
        /// On a control that is not yet loaded, nothing is placed now. The same arguments are
        /// replayed from the Loaded handler. That replay reaches PlaceAtPoint, whose removeAction
        /// call unhooks this Loaded handler again.
        /// </summary>
        public virtual void ShowAtPoint(
            Point containerPoint,
            PopupPosition position = PopupPosition.CenterMiddle,
            Point? offset = null,
            double rotation = 0,
            TimeSpan showDelay = default)
        {
            if (IsLoaded)
            {
                PlaceAtPoint(containerPoint, position, offset, rotation);
                Show(showDelay);
            }
            else
            {
                // Replaces any earlier pending Loaded or placement handlers, so only the latest
                // request survives.
                removeAction?.Invoke();

                RoutedEventHandler loaded = (sx, ex) =>
                {
                    ShowAtPoint(containerPoint, position, offset, rotation, showDelay);
                };
                Loaded += loaded;

                removeAction = () =>
                {
                    Loaded -= loaded;
                };
            }
        }

        /// <summary>
        /// Recomputes the whole matrix from scratch rather than adjusting the current one. Repeated
        /// calls from SizeChanged therefore do not accumulate transforms.
        /// </summary>
        public virtual void PlaceAtPoint(
            Point containerPoint,
            PopupPosition position = PopupPosition.CenterMiddle,
            Point? offset = null,
            double rotation = 0)
        {
            removeAction?.Invoke();

            // Stops any running fade before placing.
            this.StopEase("alpha", "autoalpha", "autoalphacollapsed");

            // A collapsed element takes no layout space. Hidden keeps it invisible but gives it
            // real ActualWidth/ActualHeight for the alignment maths below.
            if (Visibility == Visibility.Collapsed)
            {
                Visibility = Visibility.Hidden;
            }

            // Forces template and layout so ActualWidth and ActualHeight are current before they
            // are used.
            ApplyTemplate();
            UpdateLayout();

            var transformation2D = (Transformation2D)RenderTransform.Value;

            double x = 0;
            double y = 0;

            // The alignment is read from the enum name: a suffix of Middle or Bottom sets y, a
            // prefix of Center or Right sets x, and anything else leaves 0. Example: CenterMiddle
            // on a 200x100 popup at scale 1 gives x = -100, y = -50, centring it on
            // containerPoint.
            string sPosition = Enum.GetName(typeof(PopupPosition), position);

            if (sPosition.EndsWith("Middle", StringComparison.OrdinalIgnoreCase))
            {
                y = -(ActualHeight / 2 * transformation2D.ScaleY);
            }
            else if (sPosition.EndsWith("Bottom", StringComparison.OrdinalIgnoreCase))
            {
                y = -(ActualHeight * transformation2D.ScaleY);
            }

            if (sPosition.StartsWith("Center", StringComparison.OrdinalIgnoreCase))
            {
                x = -(ActualWidth / 2 * transformation2D.ScaleY);
            }
            else if (sPosition.StartsWith("Right", StringComparison.OrdinalIgnoreCase))
            {
                x = -(ActualWidth * transformation2D.ScaleY);
            }

            // The offset is added after the scaled alignment shift. Because it is applied after
            // ScaleAt in the matrix, it is not scaled.
            if (offset != null)
            {
                x += offset.Value.X;
                y += offset.Value.Y;
            }

            // Order matters: move to the point, scale about it, shift by the alignment and offset,
            // then rotate about the point. Rotating last keeps containerPoint fixed while the
            // popup swings around it.
            Matrix matrix = new Matrix();
            matrix.Translate(containerPoint.X, containerPoint.Y);
            matrix.ScaleAt(transformation2D.ScaleX, transformation2D.ScaleY, containerPoint.X, containerPoint.Y);
            matrix.Translate(x, y);
            matrix.RotateAt(rotation, containerPoint.X, containerPoint.Y);

            // The matrix is passed by ref, so this call may move it before it is applied.
            ManipulationUtils.BringElementMatrixInParentBounds(BoundingMode.Inside, this, ref matrix, 10);

            ((MatrixTransform)RenderTransform).Matrix = matrix;

            // Each size change places the popup again with the same arguments. That call first
            // removes these handlers through removeAction, so they are replaced, not doubled.
            SizeChangedEventHandler sizeChangedEvent = (sx, ex) =>
            {
                PlaceAtPoint(containerPoint, position, offset, rotation);
            };

            EventHandler matrixChanged = (sx, ex) =>
            {
                UpdateIndicator(containerPoint);
            };

            SizeChanged += sizeChangedEvent;
            RenderTransform.Changed += matrixChanged;

            UpdateIndicator(containerPoint);

            removeAction = () =>
            {
                RenderTransform.Changed -= matrixChanged;
                SizeChanged -= sizeChangedEvent;
            };
        }

        /// <summary>
        /// Brings the popup to the front, then fades to full opacity. A zero or negative delay uses
        /// AutoAlphaTo's defaults; otherwise the delay's seconds and a sine ease-out are passed in.
        /// </summary>
        public virtual void Show(TimeSpan delay = default)
        {
            this.SwapToFront();

            if (delay.TotalMilliseconds <= 0)
            {
                this.AutoAlphaTo(1);
            }
            else
            {
                this.AutoAlphaTo(1, delay.TotalSeconds, AnimationTransitions.SineEaseOut, 0);
            }
        }

        /// <summary>
        /// Mirrors Show but fades to 0 and does not change z-order.
        /// </summary>
        public virtual void Close(TimeSpan delay = default)
        {
            if (delay.TotalMilliseconds <= 0)
            {
                this.AutoAlphaTo(0);
            }
            else
            {
                this.AutoAlphaTo(0, delay.TotalSeconds, AnimationTransitions.SineEaseOut, 0);
            }
        }

        #endregion Public Methods

        #region Protected Fields

        protected Action removeAction;

        #endregion Protected Fields

        #region Private Methods

        /// <summary>
        /// Computes a pointer triangle, in the popup's own coordinates, from the popup edge toward
        /// containerPoint. It works only when the parent is a Panel and the popup is larger than 10
        /// in both dimensions; otherwise AnchorPoints becomes null.
        /// </summary>
        private void UpdateIndicator(Point containerPoint)
        {
            PointCollection points = null;

            if (Parent is Panel parent)
            {
                var rect = new Rect(0, 0, ActualWidth, ActualHeight);

                int offset = 10;

                if (rect.Width > offset && rect.Height > offset)
                {
                    // Shrinks the edge box by 10 on each side, so the pointer base sits inside the
                    // border.
                    rect.Inflate(-offset, -offset);

                    var originPoint = new Point(ActualWidth / 2, ActualHeight / 2);

                    var targetPoint = parent.TranslatePoint(containerPoint, this);

                    var angle = MathExtensions.AngleFromPoint(originPoint, targetPoint);

                    Point? intersectionPoint = null;

                    // Four edges as consecutive point pairs: top, right, bottom, left. The loop
                    // tests them in that order and keeps the first edge the centre-to-target
                    // segment crosses.
                    var rules = new Point[] {
                        rect.TopLeft, rect.TopRight,
                        rect.TopRight, rect.BottomRight,
                        rect.BottomLeft, rect.BottomRight,
                        rect.TopLeft, rect.BottomLeft
                    };

                    for (int i = 0; i < rules.Length - 1; i += 2)
                    {
                        intersectionPoint = MathExtensions.GetIntersectionPoint(
                            originPoint, targetPoint,
                            rules[i], rules[i + 1]);

                        if (intersectionPoint != null)
                        {
                            break;
                        }
                    }

                    // The base is two points 10 above and below the crossing, rotated by the
                    // direction angle around it. Together with the target point they form the
                    // triangle. No crossing leaves AnchorPoints null.
                    if (intersectionPoint != null)
                    {
                        var p1 = MathExtensions.RotatePoint(new Point(intersectionPoint.Value.X, intersectionPoint.Value.Y - offset), intersectionPoint.Value, angle);
                        var p2 = MathExtensions.RotatePoint(new Point(intersectionPoint.Value.X, intersectionPoint.Value.Y + offset), intersectionPoint.Value, angle);

                        points = new PointCollection();
                        points.Add(targetPoint);
                        points.Add(p1);
                        points.Add(p2);
                    }
                }
            }

            AnchorPoints = points;
        }

        #endregion Private Methods
    }

    /// <summary>
    /// The horizontal word leads and the vertical word trails, except TopLeft. TopLeft matches
    /// neither test in PlaceAtPoint and so gets x = 0 and y = 0 anyway.
    /// </summary>
    public enum PopupPosition
    {
        TopLeft,
        CenterTop,
        RightTop,

        LeftMiddle,
        CenterMiddle,
        RightMiddle,

        LeftBottom,
        CenterBottom,
        RightBottom
    }
}
