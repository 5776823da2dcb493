/*
 * Drives a Slider's Value from touch manipulations that start on its thumb. It either handles
 * manipulation events itself or hooks into the nearest ancestor that has IsManipulationEnabled
 * set. Handlers are attached on Loaded and removed on Unloaded through the closure stored in
 * detachActions. Each touch-down captures a snapshot in info: the starting value, whether the
 * touch hit the thumb, the value per pixel and how much of the slider is visible. The starting,
 * delta, inertia and completed handlers read that snapshot. The delta handler turns cumulative
 * translation into a clamped value, and completion clears the snapshot and IsDragging.
 */
using Artefact.Animation;
using CoreLibraries.Common;
using CoreLibraries.Extensions;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CoreLibraries.Controls
{
    public class SliderEx : Slider, IDraggableControl
    {
        #region Property IsDragging

        /// <summary>
        /// Changes are re-raised through the IsDraggingChanged CLR event, so listeners get the old
        /// and new values without a property descriptor.
        /// </summary>
        public static readonly DependencyProperty IsDraggingProperty = DependencyProperty.Register(nameof(IsDragging), typeof(bool), typeof(SliderEx), new PropertyMetadata(false, OnIsDraggingChanged));
        public bool IsDragging
        {
            get { return (bool)GetValue(IsDraggingProperty); }
            set { SetValue(IsDraggingProperty, value); }
        }
        public event DependencyPropertyChangedEventHandler IsDraggingChanged;
        private static void OnIsDraggingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((SliderEx)d).OnIsDraggingChanged(e);
        private void OnIsDraggingChanged(DependencyPropertyChangedEventArgs e) => IsDraggingChanged?.Invoke(this, e);

        #endregion

        #region Properties

        /// <summary>
        /// Fraction (0 to 1) of the slider's transformed bounds that must lie inside the container
        /// before a single-finger drag may start in parent mode. It is compared with
        /// info.VisibleArea in OnManipulationDelta.
        /// </summary>
        public static readonly DependencyProperty MinDragVisibleAreaProperty = DependencyProperty.Register(nameof(MinDragVisibleArea), typeof(double), typeof(SliderEx), new PropertyMetadata(0.15d));
        public double MinDragVisibleArea
        {
            get { return (double)GetValue(MinDragVisibleAreaProperty); }
            set { SetValue(MinDragVisibleAreaProperty, value); }
        }

        /// <summary>
        /// Passed as the inertia DesiredDeceleration. WPF measures this in device-independent
        /// pixels per millisecond squared. It applies only while dragging and when MaxVelocity is
        /// above zero.
        /// </summary>
        public static readonly DependencyProperty PanningDecelerationProperty = DependencyProperty.Register(nameof(PanningDeceleration), typeof(double), typeof(SliderEx), new PropertyMetadata(0.003d));
        public double PanningDeceleration
        {
            get { return (double)GetValue(PanningDecelerationProperty); }
            set { SetValue(PanningDecelerationProperty, value); }
        }
        
        /// <summary>
        /// Duration handed to ArtefactAnimator.AddEase for each value change; exactly 0 skips
        /// animation and assigns Value directly.
        /// </summary>
        public static readonly DependencyProperty AnimationTimeProperty = DependencyProperty.Register(nameof(AnimationTime), typeof(double), typeof(SliderEx), new PropertyMetadata(0.3d));
        public double AnimationTime
        {
            get { return (double)GetValue(AnimationTimeProperty); }
            set { SetValue(AnimationTimeProperty, value); }
        }

        /// <summary>
        /// When true, a thumb manipulation counts as a drag from the first delta, even under a
        /// parent manipulator, skipping the finger-count and visibility checks.
        /// </summary>
        public static readonly DependencyProperty ForceDragProperty = DependencyProperty.Register(nameof(ForceDrag), typeof(bool), typeof(SliderEx), new PropertyMetadata(false));
        public bool ForceDrag
        {
            get { return (bool)GetValue(ForceDragProperty); }
            set { SetValue(ForceDragProperty, value); }
        }

        /// <summary>
        /// Upper bound passed to LimitVector for the inertia start velocity (WPF uses pixels per
        /// millisecond). Zero or less leaves inertia as the system computed it.
        /// </summary>
        public static readonly DependencyProperty MaxVelocityProperty = DependencyProperty.Register(nameof(MaxVelocity), typeof(double), typeof(SliderEx), new PropertyMetadata(3.5d));
        public double MaxVelocity
        {
            get { return (double)GetValue(MaxVelocityProperty); }
            set { SetValue(MaxVelocityProperty, value); }
        }

        public static readonly DependencyProperty SliderSizeProperty = DependencyProperty.RegisterAttached("SliderSize", typeof(double), typeof(SliderEx), new PropertyMetadata(15d));
        public double SliderSize
        {
            get { return (double)GetValue(SliderSizeProperty); }
            set { SetValue(SliderSizeProperty, value); }
        }
        public static void SetSliderSize(DependencyObject element, double value) => element.SetValue(SliderSizeProperty, value);
        public double GetSliderSize(DependencyObject element) => (double)element.GetValue(SliderSizeProperty);

        public static readonly DependencyProperty SliderColorProperty = DependencyProperty.RegisterAttached("SliderColor", typeof(Brush), typeof(SliderEx), new PropertyMetadata(Brushes.Black));
        public Brush SliderColor
        {
            get { return (Brush)GetValue(SliderColorProperty); }
            set { SetValue(SliderColorProperty, value); }
        }
        public static void SetSliderColor(DependencyObject element, Brush value) => element.SetValue(SliderColorProperty, value);
        public static Brush GetSliderColor(DependencyObject element) => (Brush)element.GetValue(SliderColorProperty);

        /// <summary>
        /// When true (the default), AttachManipulationEvents looks for an ancestor with
        /// IsManipulationEnabled and routes manipulation through it instead of enabling
        /// manipulation on the slider.
        /// </summary>
        public static readonly DependencyProperty AttachToParentManipulationsProperty = DependencyProperty.Register(nameof(AttachToParentManipulations), typeof(bool), typeof(SliderEx), new PropertyMetadata(true));
        public bool AttachToParentManipulations
        {
            get { return (bool)GetValue(AttachToParentManipulationsProperty); }
            set { SetValue(AttachToParentManipulationsProperty, value); }
        }
        #endregion

        #region Ctor

        /// <summary>
        /// Attaching on Loaded rather than here means the ancestor and thumb lookups run against
        /// the live visual tree, and they run again after every reload.
        /// </summary>
        public SliderEx()
        {
            Loaded += Control_Load;
            Unloaded += Control_Unload;
        }

        #endregion

        #region Manipulations logic

        /// <summary>
        /// Snapshot taken at touch-down. Value is the base to which the cumulative translation is
        /// added, Density is value units per pixel of thumb travel, and VisibleArea is the visible
        /// fraction used by the MinDragVisibleArea check.
        /// </summary>
        private class InputSliderInfo
        {
            public SliderInputPosition InputPosition { get; set; }
            public double Value { get; set; }
            public double VisibleArea { get; set;}
            public double Density { get; set; }
        }

        /// <summary>
        /// Only Thumb lets a manipulation move the value. None marks a gesture that was given up
        /// mid-way, and Slider is a touch elsewhere on the control.
        /// </summary>
        private enum SliderInputPosition
        {
            None,
            Thumb,
            Slider
        }

        /// <summary>
        /// Undoes whatever the last AttachManipulationEvents call hooked up; null when nothing is
        /// attached.
        /// </summary>
        private Action detachActions;
        private FrameworkElement parentManipulatorElement = null;
        private Panel manipulatorContainer = null;
        private Thumb thumb = null;
        private InputSliderInfo info = null;
        /// <summary>
        /// Once cumulative movement across the slider axis exceeds this many pixels, a drag can no
        /// longer begin in that gesture. It is also the tolerance given to IsHorizontal/IsVertical.
        /// </summary>
        private const int maxOppositeTranslate = 20;
        /// <summary>
        /// Length, in pixels, of translation below which a candidate drag is only marked handled
        /// and not yet started.
        /// </summary>
        private const int minTranslate = 5;

        protected void Control_Load(object sender, RoutedEventArgs e)
        {
            AttachManipulationEvents();
        }

        protected void Control_Unload(object sender, RoutedEventArgs e)
        {
            DetachManipulationEvents();
        }

        /// <summary>
        /// Runs any previous detach first, so repeated Loaded events do not subscribe twice. In
        /// standalone mode the slider enables its own manipulation and uses the nearest Panel
        /// ancestor as the manipulation container. In parent mode it disables its own manipulation
        /// so the ancestor receives the gesture, and inserts handlers into the ancestor's
        /// manipulation routes. The thumb is looked up once here, so a template applied later
        /// leaves thumb null until the next load.
        /// </summary>
        protected void AttachManipulationEvents()
        {
            detachActions?.Invoke();
            detachActions = null;
            parentManipulatorElement = AttachToParentManipulations ? this.FindRecursiveParent<FrameworkElement>(el => el.IsManipulationEnabled) : null;
            thumb = this.FindRecursiveChild<Thumb>();
            if (parentManipulatorElement == null)
            {
                manipulatorContainer = this.FindRecursiveParent<Panel>();
                IsManipulationEnabled = true;
                PreviewTouchDown += OnPreviewTouchDown;
                ManipulationStarting += OnManipulationStarting;
                ManipulationInertiaStarting += OnManipulationInertiaStarting;
                ManipulationDelta += OnManipulationDelta;
                ManipulationCompleted += OnManipulationComplete;
                detachActions = () =>
                {
                    PreviewTouchDown -= OnPreviewTouchDown;
                    ManipulationStarting -= OnManipulationStarting;
                    ManipulationInertiaStarting -= OnManipulationInertiaStarting;
                    ManipulationDelta -= OnManipulationDelta;
                    ManipulationCompleted -= OnManipulationComplete;
                    IsManipulationEnabled = false;
                };
            }
            else
            {
                // This Panel sits above the parent manipulator and serves as the viewport for
                // GetVisiblePercentageArea.
                manipulatorContainer = parentManipulatorElement.FindRecursiveParent<Panel>();
                IsManipulationEnabled = false;
                PreviewTouchDown += OnPreviewTouchDown;
                parentManipulatorElement.InsertRouteEventHandler("ManipulationStarting", new EventHandler<ManipulationStartingEventArgs>(OnManipulationStarting));
                parentManipulatorElement.InsertRouteEventHandler("ManipulationDelta", new EventHandler<ManipulationDeltaEventArgs>(OnManipulationDelta));
                parentManipulatorElement.InsertRouteEventHandler("ManipulationInertiaStarting", new EventHandler<ManipulationInertiaStartingEventArgs>(OnManipulationInertiaStarting));
                parentManipulatorElement.InsertRouteEventHandler("ManipulationCompleted", new EventHandler<ManipulationCompletedEventArgs>(OnManipulationComplete));
                detachActions = () =>
                {
                    PreviewTouchDown -= OnPreviewTouchDown;
                    parentManipulatorElement.ManipulationStarting -= OnManipulationStarting;
                    parentManipulatorElement.ManipulationDelta -= OnManipulationDelta;
                    parentManipulatorElement.ManipulationInertiaStarting -= OnManipulationInertiaStarting;
                    parentManipulatorElement.ManipulationCompleted -= OnManipulationComplete;
                };
            }
        }

        protected void DetachManipulationEvents()
        {
            detachActions?.Invoke();
            detachActions = null;
        }

        /// <summary>
        /// Runs for every touch-down, including extra fingers, so info is rebuilt from the current
        /// Value each time. The input position is computed before the hit-test change below. In
        /// parent mode the thumb stops being hit-testable, so the Thumb control does not take the
        /// touch. In standalone mode hit testing is restored.
        /// </summary>
        private void OnPreviewTouchDown(object sender, TouchEventArgs e)
        {
            info = new InputSliderInfo
            {
                Value = Value,
                InputPosition = GetInputPosition(e),
                Density = GetThumbDensity(),
                VisibleArea = GetVisiblePercentageArea()
            };

            if (thumb == null) return;

            if (parentManipulatorElement != null)
            {
                thumb.IsHitTestVisible = false;
            }
            else
            {
                thumb.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Acts only on thumb touches. It resets the perpendicular-movement tracking and clears
        /// IsDragging, so the delta handler decides afresh. In standalone mode it limits the
        /// gesture to translation, allows a single finger and measures against
        /// manipulatorContainer.
        /// </summary>
        private void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (info?.InputPosition == SliderInputPosition.Thumb)
            {
                if (parentManipulatorElement == null)
                {
                    e.Mode = ManipulationModes.Translate;
                    e.IsSingleTouchEnabled = true;
                }
                maxMovement = new Size(0, 0);
                movement = new Point(0, 0);

                if (parentManipulatorElement == null)
                {
                    e.ManipulationContainer = manipulatorContainer;
                    e.Handled = true;
                }
                if (Focusable) Focus();
                
                IsDragging = false;
            }
        }

        private Size maxMovement;
        private Point movement;
        /// <summary>
        /// In standalone mode or with ForceDrag, thumb movement drags at once. Under a parent, more
        /// than one finger gives the gesture up unless the parent is a ScrollViewer. A single
        /// finger also gives it up while not yet dragging if too little of the slider is visible.
        /// Setting InputPosition to None makes the later deltas of this manipulation ignore the
        /// slider until the next touch-down.
        /// </summary>
        private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
          
            if (info?.InputPosition == SliderInputPosition.Thumb)
            {
              
                if (ForceDrag || parentManipulatorElement == null)
                {
                    IsDragging = true;
                }
                else {
                    int count = e.Manipulators.Count();
                    if (count > 1 && !(parentManipulatorElement is ScrollViewer)) {
                       
                        IsDragging = false;
                        info.InputPosition= SliderInputPosition.None;
                    }
                    else if (!IsDragging && count == 1 && info.VisibleArea < MinDragVisibleArea) {
                       
                        IsDragging = false;
                        info.InputPosition = SliderInputPosition.None;
                    }
                }
                if (info?.InputPosition == SliderInputPosition.Thumb)
                {
                    // Standalone mode uses an identity transform. Otherwise the parent's
                    // RenderTransform matrix supplies rotation and scale, and the translation is
                    // rotated by that rotation so X and Y follow the slider's own axes.
                    Transformation2D transform = parentManipulatorElement == null ? new Transformation2D { Rotation = 0, ScaleX = 1, ScaleY = 1, X = 0, Y = 0} : (Transformation2D)parentManipulatorElement.RenderTransform.Value;
                
                    Vector translation = e.CumulativeManipulation.Translation.RotateVector(transform.Rotation);
                    // These are the largest absolute offsets seen on each axis this gesture. A
                    // finger that once strayed 20 pixels sideways keeps blocking the drag start
                    // even after it returns.
                    maxMovement.Width = Math.Max(Math.Abs(translation.X), maxMovement.Width);
                    maxMovement.Height = Math.Max(Math.Abs(translation.Y),maxMovement.Height);
                    if (Orientation == Orientation.Horizontal)
                    {
                        // A drag starts only when it is mostly horizontal and the vertical drift
                        // stays under 20. Under 5 pixels the event is handled, so the parent does
                        // not pan during the dead zone; at 5 or more, dragging begins.
                        if (!IsDragging && maxMovement.Height < maxOppositeTranslate && translation.IsHorizontal(maxOppositeTranslate))
                        {
                            if (translation.Length < minTranslate)
                            {
                                e.Handled = true;
                            }
                            else
                            {
                                IsDragging = true;
                            }
                        }

                        if (IsDragging)
                        {
                            // Worked example: Minimum 0, Maximum 100, ActualWidth 220 and a
                            // 20-wide thumb give Density 0.5. A parent ScaleX of 2 makes del 0.25.
                            // Starting at 10 and moving 40 pixels gives 20, rounded to one decimal
                            // and clamped to the range.
                            double del = info.Density * 1d / transform.ScaleX;
                            double currentValue = Math.Round(info.Value + (del * translation.X), 1);
                            double correctValue = Math.Min(Maximum, Math.Max(Minimum, currentValue));

                            // An inertial flick that reaches either bound completes the
                            // manipulation, so inertia stops at the end instead of running on
                            // against the clamp.
                            if (e.IsInertial)
                            {
                                if (correctValue <= Minimum || correctValue >= Maximum)
                                {
                                    e.Complete();
                                }
                            }
                            // With animation, each delta queues an ease toward the new target
                            // rather than setting it, so Value trails the finger by up to
                            // AnimationTime.
                            if (AnimationTime == 0)
                            {
                                Value = correctValue;
                            }
                            else
                            {
                                ArtefactAnimator.AddEase(this, ValueProperty, correctValue, AnimationTime, AnimationTransitions.SineEaseOut);
                            }

                            e.Handled = true;
                        }
                    }
                    else
                    {
                        // Same start rule as the horizontal branch, with the axes swapped.
                        if (!IsDragging && maxMovement.Width < maxOppositeTranslate && translation.IsVertical(maxOppositeTranslate))
                        {
                            if (translation.Length < minTranslate)
                            {
                                e.Handled = true;
                            }
                            else
                            {
                                IsDragging = true;
                            }
                        }

                        if (IsDragging)
                        {
                            double del = info.Density * 1d / transform.ScaleY;
                            // Y is subtracted because screen Y grows downward while a vertical
                            // Slider's value grows upward. For example, start 50, del 0.5 and Y of
                            // -20 give 60.
                            double currentValue = Math.Round(info.Value - (del * translation.Y), 1);
                            double correctValue = Math.Min(Maximum, Math.Max(Minimum, currentValue));

                            if (e.IsInertial)
                            {
                                if (correctValue <= Minimum || correctValue >= Maximum)
                                {
                                    e.Complete();
                                }
                            }
                            if (AnimationTime == 0)
                            {
                                Value = correctValue;
                            }
                            else
                            {
                                ArtefactAnimator.AddEase(this, ValueProperty, correctValue, AnimationTime, AnimationTransitions.SineEaseOut);
                            }

                            e.Handled = true;
                        }
                    }
             
                }
            }
            // In standalone mode every delta is handled so it does not bubble to ancestors.
            if (parentManipulatorElement == null)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only an active drag gets the capped velocity and custom deceleration. Otherwise the
        /// inertia settings are left for the parent, and in standalone mode the event is just
        /// marked handled.
        /// </summary>
        private void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            if (IsDragging)
            {
                if (MaxVelocity > 0)
                {
                    e.TranslationBehavior.InitialVelocity = e.InitialVelocities.LinearVelocity.LimitVector(MaxVelocity);
                    e.TranslationBehavior.DesiredDeceleration = PanningDeceleration;
                    e.Handled = true;
                }
            }
            if (parentManipulatorElement == null)
            {
                e.Handled = true;
            }

        }

        /// <summary>
        /// Clearing info means no later manipulation event can act until a new touch-down builds a
        /// fresh snapshot.
        /// </summary>
        private void OnManipulationComplete(object sender, ManipulationCompletedEventArgs e)
        {
            if (IsDragging)
            {
                IsDragging = false;
                e.Handled = true;
            }
            if (parentManipulatorElement == null)
            {
                e.Handled = true;
            }
            info = null;
        }

        /// <summary>
        /// With no thumb found, every touch counts as Slider, so manipulation never changes the
        /// value.
        /// </summary>
        private SliderInputPosition GetInputPosition(InputEventArgs e)
        {
            if (thumb != null && e.IsOverElement(thumb))
            {
                return SliderInputPosition.Thumb;
            }
            else
            {
                return SliderInputPosition.Slider;
            }
        }

        /// <summary>
        /// Returns 1 in standalone mode, with no container, or when the container has no size.
        /// Otherwise it maps the slider's bounds through the parent's RenderTransform, intersects
        /// them with the container rectangle at the origin and divides the areas. For example, a
        /// 200x40 slider with half its area outside gives 4000/8000 = 0.5.
        /// </summary>
        private double GetVisiblePercentageArea() 
        {
            if (parentManipulatorElement == null) return 1d;
            if (manipulatorContainer == null)
            {
                return 1d;
            }
            else
            {
                Size containerSize = new Size(manipulatorContainer.ActualWidth, manipulatorContainer.ActualHeight);
                if (containerSize.IsEmpty || containerSize.Width <= 0 || containerSize.Height <= 0)
                    return 1d;

                RectangleGeometry actualTransformedElementBounds = new RectangleGeometry(this.GetBounds(parentManipulatorElement), 0, 0, new MatrixTransform(parentManipulatorElement.RenderTransform.Value));
                Geometry parentBounds = new RectangleGeometry(new Rect(0, 0, containerSize.Width, containerSize.Height));
                CombinedGeometry intersectionBounds = new CombinedGeometry(GeometryCombineMode.Intersect, parentBounds, actualTransformedElementBounds);

                return intersectionBounds.GetArea() / actualTransformedElementBounds.GetArea();

            }
        }

        /// <summary>
        /// Track travel is the control length minus the thumb length, because that is how far the
        /// thumb can move. For example, range 0–100, width 220 and thumb 20 give 0.5 per pixel;
        /// with no thumb, the full length is used.
        /// </summary>
        private double GetThumbDensity()
        {
            if (thumb != null)
            {
                return (Maximum - Minimum) / (Orientation == Orientation.Vertical ? ActualHeight - thumb.ActualHeight : ActualWidth - thumb.ActualWidth);
            }
            else
            {
                return (Maximum - Minimum) / (Orientation == Orientation.Vertical ? ActualHeight : ActualWidth);
            }
        }


        #endregion

        /// <summary>
        /// This control always answers false, while TextBoxEx ties the answer to IsReadOnly and
        /// ToggleButtonEx always answers true.
        /// </summary>
        public bool CanDrag()
        {
            return false;
        }
    }
}
