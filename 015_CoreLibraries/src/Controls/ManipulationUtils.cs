/*
 * Adds touch and mouse manipulation (pan, zoom, rotate) to WPF elements through attached
 * properties. Setting ManipulationOptions calls ApplyManipulationOptions, which hooks closures to
 * the element's manipulation events. These closures share one set of per-element gesture state,
 * and the method stores an undo action in a read-only attached property so
 * RemoveManipulationOptions can unhook them before they are applied again. During a gesture the
 * delta handler builds up changes in a matrix, clamps the zoom, can keep the element inside its
 * parent Panel, writes the matrix to a MatrixTransform and publishes it as Transformation2D.
 * Setting Transformation2D from outside eases the element to that matrix unless IsInManipulation
 * or an active WPF manipulation says a gesture is running. NormalizeMatrixTransform has to run
 * before any write to the render transform, because those writes cast it to MatrixTransform.
 */
using Artefact.Animation;
using CoreLibraries.Extensions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CoreLibraries.Controls
{
    public class ManipulationUtils
    {
        /// <summary>
        /// Read-only attached flag. The manipulation-started handler and ApplyTransformation2D set
        /// it to true, and completion or StopManipulation set it to false, so
        /// OnTransformation2DChanged can skip values this class publishes itself.
        /// </summary>
        public static readonly DependencyPropertyKey IsInManipulationPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly("IsInManipulation", typeof(bool), typeof(ManipulationUtils),
            new PropertyMetadata(false));
        public static bool GetIsInManipulation(UIElement element)
        {
            return (bool)element.GetValue(IsInManipulationProperty);
        }

        static void SetIsInManipulation(UIElement element, bool value)
        {
            element.SetValue(IsInManipulationPropertyKey, value);
        }
        /// <summary>
        /// Static field initializers run in textual order, so this line must stay below the key it
        /// reads; moved above it, it would dereference a null key while the type initializes.
        /// </summary>
        public static readonly DependencyProperty IsInManipulationProperty = IsInManipulationPropertyKey.DependencyProperty;

        /// <summary>
        /// Holds the element's 2D transform as a value. The manipulation handlers write it after
        /// each change, and setting it from elsewhere moves the element through
        /// OnTransformation2DChanged.
        /// </summary>
        public static readonly DependencyProperty Transformation2DProperty =
            DependencyProperty.RegisterAttached("Transformation2D", typeof(Transformation2D), typeof(ManipulationUtils),
                new PropertyMetadata(OnTransformation2DChanged));

        public static Transformation2D GetTransformation2D(UIElement element)
        {
            return (Transformation2D)element.GetValue(Transformation2DProperty);
        }

        public static void SetTransformation2D(UIElement element, Transformation2D value)
        {
            element.SetValue(Transformation2DProperty, value);
        }
        /// <summary>
        /// Applies an externally set transformation to the render transform. It returns early when
        /// the value is unchanged, when the target is not a FrameworkElement, when the new value is
        /// null, or while a gesture is running.
        /// </summary>
        static void OnTransformation2DChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (!Equals(e.OldValue, e.NewValue))
            {
                if (!(obj is FrameworkElement element))
                {
                    return;
                }
                var newValue = e.NewValue as Transformation2D;
                if (element == null || newValue == null)
                {
                    return;
                }
                // Both checks are needed: the attached flag covers gestures and
                // ApplyTransformation2D run by this class, and Manipulation.IsManipulationActive
                // covers a WPF manipulation that has not yet raised ManipulationStarted. Easing
                // during a gesture would fight the delta handler's own writes.
                var result = GetIsInManipulation(element);
                if (!result)
                {
                    result = Manipulation.IsManipulationActive(element);
                }
                if (result)
                {
                    return;
                }
                // Makes sure the render transform is a mutable MatrixTransform before the cast and
                // the ease below.
                NormalizeMatrixTransform(element);
                // An element that is not loaded gets the matrix set at once instead of being
                // animated; a loaded one eases there over a duration of 0.2.
                if (!element.IsLoaded)
                {
                    ((MatrixTransform)element.RenderTransform).Matrix = (Matrix)newValue;
                    return;
                }
                element.RenderTransform.AddEase(MatrixTransform.MatrixProperty, (Matrix)newValue, 0.2);
            }
        }

        /// <summary>
        /// Attached options; each change removes the old handlers and installs new ones through
        /// ApplyManipulationOptions.
        /// </summary>
        public static readonly DependencyProperty ManipulationOptionsProperty =
                    DependencyProperty.RegisterAttached("ManipulationOptions", typeof(ManipulationOptions), typeof(ManipulationUtils),
                        new PropertyMetadata(null, OnManipulationOptionsChanged));
        static void OnManipulationOptionsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The target must be a FrameworkElement, because the direct cast throws for any other
            // DependencyObject.
            ApplyManipulationOptions((FrameworkElement)obj, e.NewValue as ManipulationOptions);
        }
        public static ManipulationOptions GetManipulationOptions(UIElement element)
        {
            return (ManipulationOptions)element.GetValue(ManipulationOptionsProperty);
        }

        public static void SetManipulationOptions(UIElement element, ManipulationOptions value)
        {
            element.SetValue(ManipulationOptionsProperty, value);
        }
        /// <summary>
        /// Stores, per element, the closure that unhooks the handlers installed by
        /// ApplyManipulationOptions.
        /// </summary>
        static readonly DependencyPropertyKey ManipulationRemoveActionPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly("ManipulationRemoveAction", typeof(Action), typeof(Gesture),
            new FrameworkPropertyMetadata(null));
        static readonly DependencyProperty ManipulationRemoveActionProperty = ManipulationRemoveActionPropertyKey.DependencyProperty;

        static Action GetManipulationRemoveAction(DependencyObject element)
        {
            return (Action)element.GetValue(ManipulationRemoveActionProperty);
        }

        static void SetManipulationRemoveAction(DependencyObject element, Action action)
        {
            element?.SetValue(ManipulationRemoveActionPropertyKey, action);
        }
        /// <summary>
        /// Installs the manipulation behaviour on the element. It first removes any earlier
        /// installation, so applying twice never subscribes the handlers twice, and passing null
        /// options only turns manipulation off.
        /// </summary>
        public static void ApplyManipulationOptions(FrameworkElement element, ManipulationOptions options)
        {
            if (element == null)
            {
                return;
            }
            RemoveManipulationOptions(element);
            if (options == null)
            {
                element.IsManipulationEnabled = false;
                return;
            }
            // Captured locals shared by every handler below. Each call creates a fresh set, and
            // manipulationStarting resets them at the start of each gesture.
            Matrix startMatrix = new Matrix();
            Point? lastOrigin = null;
            // The nearest Panel ancestor is cached for the manipulation container; the Unloaded
            // handler clears it so the next gesture looks up the parent again.
            FrameworkElement elementContainer = null;
            double minZoomFactor = default;
            double maxZoomFactor = default;
            bool outboundInertiaStarted = false;
            Transformation2D startTransformation = null;
            DateTime startGesture = DateTime.MinValue;
            // A change to the options object reapplies it. Because ApplyManipulationOptions
            // removes the old subscriptions first, this handler is replaced rather than added a
            // second time.
            DependencyPropertyChangedEventHandler ManipulationOptionsChanged = (s, e) =>
            {
                ApplyManipulationOptions(element, (ManipulationOptions)s);
            };
            MouseWheelEventHandler mouseWheel = (sender, e) =>
            {
            };
            EventHandler<ManipulationStartingEventArgs> manipulationStarting = (sender, e) =>
            {
                // Cancels the gesture when the element has no usable size, since the zoom factors
                // below divide by ActualWidth and ActualHeight.
                if (new Size(element.ActualWidth, element.ActualHeight).IsNullOrEmpty())
                {
                    e.Cancel();
                }
                else
                {
                    // Stops any running ease, so the start matrix is the current value and a
                    // pending animation cannot overwrite the gesture's updates.
                    element.RenderTransform.StopEase(MatrixTransform.MatrixProperty);
                    if (elementContainer is null)
                    {
                        elementContainer = element.FindRecursiveParent<Panel>();
                    }
                    // Asks WPF for every mode with single touch on; options.ManipulationModes
                    // filters them later in the delta handler. The Panel container puts delta
                    // coordinates in panel space.
                    e.IsSingleTouchEnabled = true;
                    e.Mode = ManipulationModes.All;
                    e.ManipulationContainer = elementContainer;
                    // startMatrix accumulates every delta of this gesture; startTransformation keeps the
                    // untouched start for the quick-flick reset.
                    startMatrix = element.RenderTransform.Value;
                    startTransformation = (Transformation2D)startMatrix;
                    // Marks the start time for the 150 ms quick-flick check in the delta handler.
                    startGesture = DateTime.Now;
                    outboundInertiaStarted = false;
                    // Zoom limits are total scale factors against the untransformed layout size,
                    // using the smaller ratio. For example MinZoomSize 50x100 on a 200x200 element
                    // gives min(0.25, 0.5) = 0.25, and an empty size gives a factor of 1.
                    minZoomFactor = (options.MinZoomSize.IsNullOrEmpty()) ? 1 : Math.Min(options.MinZoomSize.Width / element.ActualWidth, options.MinZoomSize.Height / element.ActualHeight);
                    maxZoomFactor = (options.MaxZoomSize.IsNullOrEmpty()) ? 1 : Math.Min(options.MaxZoomSize.Width / element.ActualWidth, options.MaxZoomSize.Height / element.ActualHeight);
                }
                e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always;
            };
            EventHandler<ManipulationStartedEventArgs> manipulationStarted = (sender, e) =>
            {
                lastOrigin = null;
                // Marks the gesture as running so OnTransformation2DChanged ignores the
                // Transformation2D writes made by the delta handler.
                element.SetValue(IsInManipulationPropertyKey, true);
                element.SwapToFront();
                e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always;
            };
            EventHandler<ManipulationDeltaEventArgs> manipulationDelta = (sender, e) =>
            {
                var changed = false;
                // Snapshot of the matrix before this delta, used for clamping the scale and for
                // telling whether anything changed.
                Transformation2D startFromMatrix = (Transformation2D)startMatrix;
                Point manOrigin = e.ManipulationOrigin;
                FrameworkElement panel = e.ManipulationContainer as FrameworkElement;
                // Clamps the per-delta scale so the total scale stays within [minZoomFactor,
                // maxZoomFactor]. For example a total of 0.5 with a delta of 0.4 would reach 0.2,
                // which is below a minimum of 0.25, so the delta becomes 0.25 / 0.5 = 0.5 and the
                // total ends at 0.25. The same factor is used for both axes.
                double scaleX = startFromMatrix.ScaleX * e.DeltaManipulation.Scale.X
                    < minZoomFactor ? minZoomFactor / startFromMatrix.ScaleX
                    : startFromMatrix.ScaleX * e.DeltaManipulation.Scale.X > maxZoomFactor
                    ? maxZoomFactor / startFromMatrix.ScaleX
                    : e.DeltaManipulation.Scale.X;
                // Each part applies only when its flag is set in options.ManipulationModes, in the
                // order scale, translate, then rotate, with scale and rotation centred on the
                // manipulation origin.
                if ((options.ManipulationModes & ManipulationModes.Scale) == ManipulationModes.Scale)
                {
                    startMatrix.ScaleAt(scaleX, scaleX, manOrigin.X, manOrigin.Y);
                }
                if ((options.ManipulationModes & ManipulationModes.TranslateX) == ManipulationModes.TranslateX)
                {
                    startMatrix.Translate(e.DeltaManipulation.Translation.X, 0d);
                }
                if ((options.ManipulationModes & ManipulationModes.TranslateY) == ManipulationModes.TranslateY)
                {
                    startMatrix.Translate(0d, e.DeltaManipulation.Translation.Y);
                }
                if ((options.ManipulationModes & ManipulationModes.Rotate) == ManipulationModes.Rotate)
                {
                    startMatrix.RotateAt(e.DeltaManipulation.Rotation, manOrigin.X, manOrigin.Y);
                }
                // Single-finger rotation: the angle that the origin sweeps around the element
                // centre between consecutive deltas turns the element. lastOrigin is null on the
                // first such delta, so no rotation happens until there are two points.
                if (options.SingleTouchRotation && e.Manipulators.Count() == 1 && (options.ManipulationModes & ManipulationModes.Rotate) == ManipulationModes.Rotate)
                {
                    if (lastOrigin is Point lastOriginPoint)
                    {
                        // The element's bounds are taken in the container's coordinates, the same
                        // space as ManipulationOrigin.
                        var rect = element.GetBounds(panel);
                        var elementCenter = rect.Center();
                        var lastOriginAngle = Math.Atan2(lastOriginPoint.Y - elementCenter.Y, lastOriginPoint.X - elementCenter.X);
                        var currentOriginAngle = Math.Atan2(manOrigin.Y - elementCenter.Y, manOrigin.X - elementCenter.X);
                        double rotationAngleInRadians = currentOriginAngle - lastOriginAngle;
                        double rotationAngle = rotationAngleInRadians * (180 / Math.PI);
                        // Wraps the angle difference into the range -180 to 180. For example,
                        // moving from 179° to -179° gives -358°, which becomes +2°.
                        while (rotationAngle > 180)
                            rotationAngle -= 360;
                        while (rotationAngle < -180)
                            rotationAngle += 360;
                        var distanceFromCenter = elementCenter.GetDistance(lastOriginPoint);
                        // Within 10 units of the centre the angle changes too sharply to use, so
                        // the rotation is zeroed.
                        if (distanceFromCenter < 10)
                        {
                            rotationAngle = 0;
                        }
                        else
                        {
                            // Damps the rotation by the squared ratio of the touch distance to
                            // half the diagonal. With a half-diagonal of 100 and a distance of 50
                            // the factor is 0.25, so 8° becomes 2° before AbsoluteLimit(6).
                            var hypotenuse = 0.5 * rect.TopLeft.GetDistance(rect.BottomRight);
                            rotationAngle *= (distanceFromCenter * distanceFromCenter) / (hypotenuse * hypotenuse);
                            rotationAngle = rotationAngle.AbsoluteLimit(6);
                        }
                        startMatrix.RotateAt(rotationAngle, manOrigin.X, manOrigin.Y);
                    }
                    lastOrigin = manOrigin;
                }
                else
                {
                    // Forgets the previous origin whenever single-finger rotation does not apply,
                    // so a later one-finger delta cannot rotate against an old point.
                    lastOrigin = null;
                }
                changed = !Equals((Transformation2D)startMatrix, startFromMatrix);
                if (changed)
                {
                    Size elementSize = new Size(element.ActualWidth, element.ActualHeight);
                    Size panelSize = new Size(panel.ActualWidth, panel.ActualHeight);
                    var endGesture = DateTime.Now;
                    // For inertial deltas: inertia is cut off if disabled, a flick within 150 ms
                    // of the start returns the element to its start transform, and unbounded
                    // inertia is left alone; otherwise the matrix is pulled back inside the
                    // bounds.
                    if (e.IsInertial && options.DisableInertia)
                    {
                        e.Complete();
                    }
                    else if (e.IsInertial && (endGesture - startGesture).TotalMilliseconds < 150)
                    {
                        // Resets startMatrix as well as the transform, so the write further down
                        // applies the start matrix too.
                        startMatrix = (Matrix)startTransformation;
                        (element.RenderTransform as MatrixTransform).Matrix = startMatrix;
                        e.Complete();
                    }
                    else if (e.IsInertial && !options.LimitInertiaInBounds)
                    {
                        // outboundInertiaStarted is set by the inertia-starting handler, and it
                        // keeps StartInertia from being called again once inertia has begun
                        // outside the bounds.
                        if (!outboundInertiaStarted&& IsElementOutsideBounds(options.BoundingMode, element, panelSize, options.BoundingPadding))
                        {
                            e.StartInertia();
                        }
                    }
                    else if (options.LimitDragInBounds || (e.IsInertial && options.LimitInertiaInBounds))
                    {
                        // elementSize here holds the element's own size, as BringMatrixInBounds
                        // expects.
                        BringMatrixInBounds(options.BoundingMode, ref startMatrix, elementSize, panelSize, options.BoundingPadding);
                    }
                    // An AnimationTime of 0 writes the matrix directly; any other value eases
                    // toward it.
                    if (options.AnimationTime == 0)
                        (element.RenderTransform as MatrixTransform).Matrix = startMatrix;
                    else
                        element.RenderTransform.AddEase(MatrixTransform.MatrixProperty, startMatrix, options.AnimationTime);
                    // Publishes the new transformation; OnTransformation2DChanged ignores it
                    // because IsInManipulation is true.
                    SetTransformation2D(element, (Transformation2D)startMatrix);
                }
                // In OnChange mode a delta counts as handled only when it moved the matrix, so
                // deltas that change nothing keep routing.
                e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always || (options.ManipulationHandledMode == ManipulationHandledMode.OnChange && changed);
            };
            // Clamps the initial velocities to the configured maximums. When the element is
            // already outside the bounds, the deceleration is ten times larger; for example 0.001
            // becomes 0.01, so the element stops sooner.
            EventHandler<ManipulationInertiaStartingEventArgs> manipulationInertiaStarting = (sender, e) =>
            {
                FrameworkElement panel = e.ManipulationContainer as FrameworkElement;
                Size panelSize = new Size(panel.ActualWidth, panel.ActualHeight);
                bool outbound = IsElementOutsideBounds(options.BoundingMode, element, panelSize, options.BoundingPadding);
                outboundInertiaStarted = outbound;
                e.TranslationBehavior.InitialVelocity = e.InitialVelocities.LinearVelocity.LimitVector(options.MaxLinearVelocity);
                e.TranslationBehavior.DesiredDeceleration = options.LinearDeceleration * (outbound ? 10 : 1);
                e.RotationBehavior.InitialVelocity = e.InitialVelocities.AngularVelocity.AbsoluteLimit(options.MaxAngularVelocity);
                e.RotationBehavior.DesiredDeceleration = options.AngularDeceleration * (outbound ? 10 : 1);
                e.Handled = options.ManipulationHandledMode == ManipulationHandledMode.Always;
            };
            EventHandler<ManipulationCompletedEventArgs> manipulationCompleted = (sender, e) =>
            {
                var container = e.ManipulationContainer as FrameworkElement;
                // The flag is cleared before onComplete publishes the final transformation, so
                // OnTransformation2DChanged no longer skips it.
                element.SetValue(IsInManipulationPropertyKey, false);
                Action onComplete = () =>
                {
                    var data = (Transformation2D)element.RenderTransform.Value;
                    SetTransformation2D(element, data);
                    element.FindRecursiveChilds<ThumbEx>().ForEach((t) =>
                    {
                        t.UpdateMinHitSize();
                    });
                };
                if (options.KeepElementInParentBounds)
                {
                    // Pulls the element back into its parent. The duration is 0 (an immediate
                    // jump) when inertia is disabled and 1 otherwise, and onComplete runs after
                    // the move either way.
                    BringElementInParentBounds(options.BoundingMode, element, options.DisableInertia ? 0 : 1, options.BoundingPadding, onComplete);
                }
                else
                {
                    onComplete();
                }
            };
            RoutedEventHandler unloaded = (sender, e) =>
            {
                elementContainer = null;
            };
            // Manipulation is enabled, and the transform normalized so the casts in the handlers
            // succeed, before any gesture still running is stopped and the handlers are attached.
            element.IsManipulationEnabled = true;
            NormalizeMatrixTransform(element);
            StopManipulation(element);
            element.ManipulationInertiaStarting += manipulationInertiaStarting;
            element.ManipulationStarted += manipulationStarted;
            element.ManipulationStarting += manipulationStarting;
            element.ManipulationDelta += manipulationDelta;
            element.ManipulationCompleted += manipulationCompleted;
            element.PreviewMouseWheel += mouseWheel;
            element.Unloaded += unloaded;
            options.Changed += ManipulationOptionsChanged;
            // Captures the same delegate instances that were subscribed, so every -= matches its
            // +=.
            Action remove = () =>
            {
                StopManipulation(element);
                element.ManipulationInertiaStarting -= manipulationInertiaStarting;
                element.ManipulationStarted -= manipulationStarted;
                element.ManipulationStarting -= manipulationStarting;
                element.ManipulationDelta -= manipulationDelta;
                element.ManipulationCompleted -= manipulationCompleted;
                element.PreviewMouseWheel -= mouseWheel;
                element.Unloaded -= unloaded;
                options.Changed -= ManipulationOptionsChanged;
                element.IsManipulationEnabled = false;
            };
            SetManipulationRemoveAction(element, remove);
        }

        /// <summary>
        /// Runs and clears the stored undo action; it does nothing when no options were applied to
        /// the element.
        /// </summary>
        public static void RemoveManipulationOptions(FrameworkElement element)
        {
            if (element == null)
            {
                return;
            }
            var remove = GetManipulationRemoveAction(element);
            if (remove != null)
            {
                remove?.Invoke();
                SetManipulationRemoveAction(element, null);
            }
        }
        /// <summary>
        /// Replaces a null, non-matrix or frozen render transform with a new MatrixTransform
        /// holding the same value. For example, a RotateTransform becomes an equivalent matrix,
        /// because a frozen transform cannot be changed or animated.
        /// </summary>
        public static void NormalizeMatrixTransform(FrameworkElement element)
        {
            if ((element.RenderTransform == null || !(element.RenderTransform is MatrixTransform) || ((MatrixTransform)element.RenderTransform).IsFrozen))
            {
                element.RenderTransform = new MatrixTransform(element.RenderTransform?.Value ?? Matrix.Identity);
            }
        }
        /// <summary>
        /// Ends any active WPF manipulation, stops a running matrix ease and clears the
        /// IsInManipulation flag.
        /// </summary>
        public static void StopManipulation(FrameworkElement element)
        {
            if (Manipulation.IsManipulationActive(element))
            {
                Manipulation.CompleteManipulation(element);
            }
            element.RenderTransform.StopEase(MatrixTransform.MatrixProperty);
            element.SetValue(IsInManipulationPropertyKey, false);
        }


        /// <summary>
        /// Works out a matrix that puts the element back within its parent Panel. Only if that
        /// moved it does the method stop manipulation and apply the matrix, either at once (time ≤
        /// 0) or by easing. onComplete runs on every path, after the ease on the animated one. The
        /// return value says whether a correction was needed.
        /// </summary>
        public static bool BringElementInParentBounds(BoundingMode mode, FrameworkElement element, double time = 1d, int padding = 0, Action onComplete = null)
        {
            element.RenderTransform.StopEase(MatrixTransform.MatrixProperty);
            var matrix = element.RenderTransform.Value;
            var result = BringElementMatrixInParentBounds(mode, element, ref matrix, padding);
            if (result)
            {
                StopManipulation(element);
                if (time <= 0)
                {
                    ((MatrixTransform)element.RenderTransform).Matrix = matrix;
                    onComplete?.Invoke();
                }
                else
                {
                    element.RenderTransform.AddEase(MatrixTransform.MatrixProperty, matrix, time).OnComplete((sx, ex) =>
                    {
                        onComplete?.Invoke();
                    });
                }
            }
            else
            {
                onComplete?.Invoke();
            }
            return result;
        }
        /// <summary>
        /// Returns false, leaving the matrix as it was, when the element has no Panel ancestor.
        /// </summary>
        public static bool BringElementMatrixInParentBounds(BoundingMode mode, FrameworkElement element, ref Matrix matrix, int padding = 0)
        {
            var panel = element.FindRecursiveParent<Panel>();
            if (panel == null)
            {
                return false;
            }
            Size elementSize = new Size(element.ActualWidth, element.ActualHeight);
            Size panelSize = new Size(panel.ActualWidth, panel.ActualHeight);
            return BringMatrixInBounds(mode, ref matrix, elementSize, panelSize, padding);
        }

        /// <summary>
        /// Returns false when the element has no Panel ancestor; otherwise it checks the current
        /// render transform against the Panel's size.
        /// </summary>
        public static bool IsElementOutsideParentBounds(BoundingMode mode, FrameworkElement element, int padding = 0)
        {
            var panel = element.FindRecursiveParent<Panel>();
            if (panel == null)
            {
                return false;
            }
            Size panelSize = new Size(panel.ActualWidth, panel.ActualHeight);
            return IsElementOutsideBounds(mode, element, panelSize, padding);
        }
        /// <summary>
        /// Returns the translation that brings the element's axis-aligned bounds into boundingRect,
        /// or (0,0) when either rectangle fully contains the other. When the element is wider than
        /// the bounds, it closes the gap that was left open instead. For example, with bounds 0–100
        /// and an element at 20–170 the offset is -20. A narrower element at 80–130 gets -30. The
        /// vertical axis follows the same rules.
        /// </summary>
        public static Point GetOffsetForRepositioningInside(RectangleGeometry elementGeometry, Rect boundingRect)
        {
            RectangleGeometry containerGeometry = new RectangleGeometry(boundingRect);
            bool containerHoldsElement = containerGeometry.FillContainsWithDetail(elementGeometry) == IntersectionDetail.FullyContains;
            bool elementHoldsContainer = elementGeometry.FillContainsWithDetail(containerGeometry) == IntersectionDetail.FullyContains;
            if (!containerHoldsElement && !elementHoldsContainer)
            {
                var resultRect = elementGeometry.Bounds;
                double offsetX = 0;
                double offsetY = 0;
                if (resultRect.Width > boundingRect.Width)
                {
                    if (resultRect.Left > boundingRect.Left)
                    {
                        offsetX = boundingRect.Left - resultRect.Left;
                    }
                    else if (resultRect.Right < boundingRect.Right)
                    {
                        offsetX = boundingRect.Right - resultRect.Right;
                    }
                }
                else
                {
                    //right outside
                    if (boundingRect.Right < resultRect.Right)
                    {
                        offsetX = boundingRect.Right - resultRect.Right;
                    }
                    //left outside
                    else if (resultRect.Left < boundingRect.Left)
                    {
                        offsetX = boundingRect.Left - resultRect.Left;
                    }
                }
                if (resultRect.Height > boundingRect.Height)
                {
                    if (resultRect.Top > boundingRect.Top)
                    {
                        offsetY = boundingRect.Top - resultRect.Top;
                    }
                    else if (resultRect.Bottom < boundingRect.Bottom)
                    {
                        offsetY = boundingRect.Bottom - resultRect.Bottom;
                    }
                }
                else
                {
                    //bottom outside
                    if (boundingRect.Bottom < resultRect.Bottom)
                    {
                        offsetY = boundingRect.Bottom - resultRect.Bottom;
                    }
                    //top outside
                    else if (resultRect.Top < boundingRect.Top)
                    {
                        offsetY = boundingRect.Top - resultRect.Top;
                    }
                }

                return new Point(offsetX, offsetY);
            }
            return new Point(0, 0);
        }
        static bool BringMatrixInBounds(BoundingMode mode, ref Matrix matrix, Size elementSize, Size containerSize, int padding = 0)
        {
            // The bounds are the container inset by the padding on every side; for example 800x600
            // with padding 10 gives (10,10,780,580). A padding over half the container size gives
            // a negative size, which the Rect constructor rejects with an exception.
            Rect boundingRect = new Rect(padding, padding, containerSize.Width - (padding * 2), containerSize.Height - (padding * 2));
            // In Outside mode the element is moved only when it does not overlap the bounds at
            // all, and then by the shortest distance between the two shapes (from the first
            // returned point to the second). In Inside mode any non-zero repositioning offset is
            // applied.
            if (mode == BoundingMode.Outside)
            {
                // The untransformed element rectangle with the matrix applied, so rotated or
                // scaled elements are judged by their transformed shape.
                RectangleGeometry elementGeometry = new RectangleGeometry(new Rect(0, 0, elementSize.Width, elementSize.Height), 0, 0, new MatrixTransform(matrix));
                RectangleGeometry containerGeometry = new RectangleGeometry(boundingRect);
                if (containerGeometry.FillContainsWithDetail(elementGeometry) == IntersectionDetail.Empty)
                {
                    var offsetPoints = elementGeometry.GetShortDistance(containerGeometry);
                    matrix.Translate(offsetPoints[1].X - offsetPoints[0].X, offsetPoints[1].Y - offsetPoints[0].Y);
                    return true;
                }
            }
            else
            {
                var offset = GetOffsetForRepositioningInside(new RectangleGeometry(new Rect(0, 0, elementSize.Width, elementSize.Height), 0, 0, new MatrixTransform(matrix)), boundingRect);
                if (offset.X != 0 || offset.Y != 0)
                {
                    matrix.Translate(offset.X, offset.Y);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the same rules as BringMatrixInBounds, but only tests the current render transform:
        /// Inside mode reports any needed offset, and Outside mode reports no overlap at all.
        /// </summary>
        static bool IsElementOutsideBounds(BoundingMode mode, FrameworkElement element, Size containerSize, int padding = 0)
        {
            bool result = false;
            var matrix = element.RenderTransform.Value;
            RectangleGeometry elementGeometry = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), 0, 0, new MatrixTransform(matrix));
            Rect boundingRect = new Rect(padding, padding, containerSize.Width - (padding * 2), containerSize.Height - (padding * 2));
            if (mode == BoundingMode.Inside)
            {
                var offset = GetOffsetForRepositioningInside(elementGeometry, boundingRect);
                result = offset.X != 0 || offset.Y != 0;
            }
            else
            {
                RectangleGeometry containerGeometry = new RectangleGeometry(boundingRect);
                result = containerGeometry.FillContainsWithDetail(elementGeometry) == IntersectionDetail.Empty;
            }
            return result;
        }
        /// <summary>
        /// Moves the element to the given transformation, either at once (when not loaded or
        /// animationTime ≤ 0) or by easing. onComplete runs when the move finishes and onStop when
        /// the ease is stopped. The flag is true during the move so that external Transformation2D
        /// changes are ignored.
        /// </summary>
        public static void ApplyTransformation2D(FrameworkElement element, Transformation2D data, double animationTime = 0d, Action onComplete = null, Action onStop = null)
        {
            StopManipulation(element);
            NormalizeMatrixTransform(element);
            element.SetValue(IsInManipulationPropertyKey, true);
            Matrix matrix = data;
            Action onStopOrComplete = () =>
            {
                var containerParent = element.FindRecursiveParent<Panel>();
                var transformation = element.GetTransformation2D(containerParent);
                // Republishes the transformation recomputed against the parent Panel while the
                // flag is still true, so OnTransformation2DChanged skips it; clearing the flag
                // first would start a second ease.
                element.SetValue(Transformation2DProperty, transformation);
                element.SetValue(IsInManipulationPropertyKey, false);
            };
            if (!element.IsLoaded || animationTime <= 0)
            {
                ((MatrixTransform)element.RenderTransform).Matrix = matrix;
                onStopOrComplete();
                onComplete?.Invoke();
                return;
            }
            element.RenderTransform.AddEase(MatrixTransform.MatrixProperty, matrix, animationTime)
                .OnComplete((s, e) =>
                {
                    onStopOrComplete();
                    onComplete?.Invoke();
                })
                .OnStopped((s, e) =>
                {
                    onStopOrComplete();
                    onStop?.Invoke();
                });
        }
    }
}
