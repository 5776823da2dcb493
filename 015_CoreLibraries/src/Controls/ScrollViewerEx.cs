/*
 * Turns touch gestures into scrolling and reports how far a drag pulls past either end. On load it
 * switches off the built-in panning and subscribes its manipulation handlers, either on itself or,
 * when AttachToParentManipulations finds a manipulation-enabled ancestor, on that ancestor.
 * PreviewTouchDown saves the start offsets and where the touch landed in info. ManipulationDelta
 * then decides whether the gesture is a drag on each axis, eases the offsets, and updates
 * OutboundX/OutboundY. Inertia caps the velocity, and completion eases both outbound values back
 * to zero through animator keys registered in the static constructor. The state shared across one
 * gesture is info, maxMovement and outboundInertiaStarted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Artefact.Animation;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls {
	public class ScrollViewerEx : ScrollViewer {

		#region	Properties

		/// <summary>
		/// Read-only flag that turns true once a gesture is committed to scrolling. It is reset on
		/// ManipulationStarting and ManipulationCompleted, and each change raises
		/// IsDraggingChanged.
		/// </summary>
		private static readonly DependencyPropertyKey IsDraggingPropertyKey = DependencyProperty.RegisterReadOnly("IsDragging", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(false, OnIsDraggingChanged));
		public bool IsDragging {
			get { return (bool)GetValue(IsDraggingProperty); }
			private set { SetValue(IsDraggingPropertyKey, value); }
		}
		public static readonly DependencyProperty IsDraggingProperty = IsDraggingPropertyKey.DependencyProperty;
		
		private static void OnIsDraggingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as ScrollViewerEx).OnIsDraggingChanged(e);
		}

		private void OnIsDraggingChanged(DependencyPropertyChangedEventArgs e) {
			IsDraggingChanged?.Invoke(this, e);
		}

		private PanningMode PanningMode { get; set; }

		/// <summary>
		/// Angle passed to IsHorizontal/IsVertical when deciding whether a still-undecided gesture
		/// counts as a drag along one axis. The default is 35.
		/// </summary>
		public int DragAngle {
			get { return (int)GetValue(DragAngleProperty); }
			set { SetValue(DragAngleProperty, value); }
		}
		public static readonly DependencyProperty DragAngleProperty = DependencyProperty.Register("DragAngle", typeof(int), typeof(ScrollViewerEx), new PropertyMetadata(35));

		/// <summary>
		/// Upper limit applied with LimitVector to the initial inertia velocity. A value of zero or
		/// less skips the whole inertia adjustment in OnManipulationInertiaStarting.
		/// </summary>
		public double MaxVelocity {
			get { return (double)GetValue(MaxVelocityProperty); }
			set { SetValue(MaxVelocityProperty, value); }
		}
		public static readonly DependencyProperty MaxVelocityProperty = DependencyProperty.Register("MaxVelocity", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(3.5));

		/// <summary>
		/// Duration of the ease that moves the offset on each delta. Exactly 0 makes the delta jump
		/// straight to the new offset through ScrollToHorizontalOffset/ScrollToVerticalOffset.
		/// </summary>
		public double AnimationTime {
			get { return (double)GetValue(AnimationTimeProperty); }
			set { SetValue(AnimationTimeProperty, value); }
		}
		public static readonly DependencyProperty AnimationTimeProperty = DependencyProperty.Register("AnimationTime", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0.08));

		/// <summary>
		/// When false, GetOutboundX/GetOutboundY return 0, so no overscroll is reported and no
		/// outbound-triggered inertia starts.
		/// </summary>
		public bool Bounce {
			get { return (bool)GetValue(BounceProperty); }
			set { SetValue(BounceProperty, value); }
		}
		public static readonly DependencyProperty BounceProperty = DependencyProperty.Register("Bounce", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(true));
		
		/// <summary>
		/// Read only inside AttachManipulationEvents, so a change takes effect on the next Loaded.
		/// The default true makes the control hand its handlers to the nearest manipulation-enabled
		/// ancestor.
		/// </summary>
		public bool AttachToParentManipulations {
			get { return (bool)GetValue(AttachToParentManipulationsProperty); }
			set { SetValue(AttachToParentManipulationsProperty, value); }
		}

		public static readonly DependencyProperty AttachToParentManipulationsProperty = DependencyProperty.RegisterAttached("AttachToParentManipulations", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(true));

		public static void SetAttachToParentManipulations(DependencyObject element, bool value) {
			element.SetValue(AttachToParentManipulationsProperty, value);
		}

		public bool GetAttachToParentManipulations(DependencyObject element) {
			return (bool)element.GetValue(AttachToParentManipulationsProperty);
		}

		public bool OverlapScrollbar {
			get { return (bool)GetValue(OverlapScrollbarProperty); }
			set { SetValue(OverlapScrollbarProperty, value); }
		}
		public static readonly DependencyProperty OverlapScrollbarProperty = DependencyProperty.RegisterAttached("OverlapScrollbar", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(false));

		public static void SetOverlapScrollbar(DependencyObject element, bool value) {
			element.SetValue(OverlapScrollbarProperty, value);
		}

		public bool GetOverlapScrollbar(DependencyObject element) {
			return (bool)element.GetValue(OverlapScrollbarProperty);
		}

		/// <summary>
		/// Turning this on subscribes to ScrollChanged and jumps to the end. The changed callback
		/// runs only when the value actually changes, so the handler is never added twice.
		/// </summary>
		public bool AutoScroll {
			get { return (bool)GetValue(AutoScrollProperty); }
			set { SetValue(AutoScrollProperty, value); }
		}
		public static readonly DependencyProperty AutoScrollProperty = DependencyProperty.RegisterAttached("AutoScroll", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(false, OnAutoScrollChanged));

		public static void SetAutoScroll(DependencyObject element, bool value) {
			element.SetValue(AutoScrollProperty, value);
		}

		public bool GetAutoScroll(DependencyObject element) {
			return (bool)element.GetValue(AutoScrollProperty);
		}

		private static void OnAutoScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as ScrollViewerEx)?.OnAutoScrollChanged(e);
		}

		private void OnAutoScrollChanged(DependencyPropertyChangedEventArgs e) {
			if ((bool)e.NewValue) {
				ScrollChanged += ScrollViewer_ScrollChanged;
				ScrollToEnd();
			}
			else {
				ScrollChanged -= ScrollViewer_ScrollChanged;
			}
		}

		/// <summary>
		/// Any change in extent height, growth or shrink, scrolls to the bottom. This is skipped
		/// during a touch drag so that it does not fight the user's finger.
		/// </summary>
		private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) {
			if (e.ExtentHeightChange != 0 && !IsDragging) {
				(sender as ScrollViewer)?.ScrollToBottom();
			}
		}

		/// <summary>
		/// Overscroll amount computed by GetOutboundX: positive past the start and negative past
		/// the end. It is eased back to 0 through the ScrollOutboundX animator key.
		/// </summary>
		private static readonly DependencyPropertyKey OutboundXPropertyKey = DependencyProperty.RegisterReadOnly("OutboundX", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0d, OnOutboundChanged));
		public double OutboundX {
			get { return (double)GetValue(OutboundXProperty); }
			private set { SetValue(OutboundXPropertyKey, value); }
		}
		public static readonly DependencyProperty OutboundXProperty = OutboundXPropertyKey.DependencyProperty;

		private static readonly DependencyPropertyKey OutboundYPropertyKey = DependencyProperty.RegisterReadOnly("OutboundY", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0d, OnOutboundChanged));
		public double OutboundY {
			get { return (double)GetValue(OutboundYProperty); }
			private set { SetValue(OutboundYPropertyKey, value); }
		}
		public static readonly DependencyProperty OutboundYProperty = OutboundYPropertyKey.DependencyProperty;

		private static void OnOutboundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			(d as ScrollViewerEx).OnOutboundChanged(e);
		}

		private void OnOutboundChanged(DependencyPropertyChangedEventArgs e) {
			OutboundChanged?.Invoke(this, e);
		}

		/// <summary>
		/// When false, the first inertial delta of a drag calls Complete, so the scroll stops when
		/// the finger lifts.
		/// </summary>
		public bool EnableInertia {
			get { return (bool)GetValue(EnableInertiaProperty); }
			set { SetValue(EnableInertiaProperty, value); }
		}
		public static readonly DependencyProperty EnableInertiaProperty = DependencyProperty.Register("EnableInertia", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(true));

		/// <summary>
		/// Makes every delta count as a drag in parent mode too. This bypasses the multi-touch and
		/// visible-area checks.
		/// </summary>
		public bool ForceDrag {
			get { return (bool)GetValue(ForceDragProperty); }
			set { SetValue(ForceDragProperty, value); }
		}
		public static readonly DependencyProperty ForceDragProperty = DependencyProperty.Register("ForceDrag", typeof(bool), typeof(ScrollViewerEx), new PropertyMetadata(false));

		/// <summary>
		/// Fraction (0–1) of this control's area that must lie inside the container for a
		/// single-finger gesture to start a drag in parent mode. With the default 0.15, a control
		/// only 10% visible leaves the gesture to the parent.
		/// </summary>
		public double MinDragVisibleArea {
			get { return (double)GetValue(MinDragVisibleAreaProperty); }
			set { SetValue(MinDragVisibleAreaProperty, value); }
		}
		public static readonly DependencyProperty MinDragVisibleAreaProperty = DependencyProperty.Register("MinDragVisibleArea", typeof(double), typeof(ScrollViewerEx), new PropertyMetadata(0.15d));

		/// <summary>
		/// Flags that let an axis take drags even when its scrollable size is 0.
		/// </summary>
		public ScrollMode ScrollMode {
			get { return (ScrollMode)GetValue(ScrollModeProperty); }
			set { SetValue(ScrollModeProperty, value); }
		}
		public static readonly DependencyProperty ScrollModeProperty = DependencyProperty.Register("ScrollMode", typeof(ScrollMode), typeof(ScrollViewerEx), new PropertyMetadata(ScrollMode.Auto));

		#endregion

		#region	Events

		public event DependencyPropertyChangedEventHandler OutboundChanged;
		public event DependencyPropertyChangedEventHandler IsDraggingChanged;

		/// <summary>
		/// Snapshot taken at touch down. A null value, or an InputPosition of None, makes the
		/// manipulation handlers ignore the gesture.
		/// </summary>
		class InputScrollInfo {
			public ScrollInputPosition InputPosition { get; set; }
			public double ThumbDensity { get; set; }
			public Point Value { get; set; }
			public double VisibleArea { get; set; }
		}
		/// <summary>
		/// None is also assigned mid-gesture to give the rest of the gesture up to the parent.
		/// </summary>
		enum ScrollInputPosition {
			None = 0,
			Thumb = 1,
			Scrollbar = 2,
			Panel = 3
		}

		/// <summary>
		/// Null means self mode, where this control's own manipulation events are used.
		/// </summary>
		private FrameworkElement parentManipulatorElement;
		private Panel manipulatorContainer;
		private IEnumerable<ScrollBar> scrollBars;
		/// <summary>
		/// Undoes whatever AttachManipulationEvents subscribed. It runs before re-attaching and on
		/// unload.
		/// </summary>
		private Action detachActions;

		#endregion

		#region	Neweables

		/// <summary>
		/// Once the cumulative movement on the other axis reaches 20, an undecided gesture can no
		/// longer start a drag on this axis.
		/// </summary>
		private const int maxOppositeTranslate = 20;
		/// <summary>
		/// A gesture shorter than 5 along an accepted axis is marked handled but does not start a
		/// drag yet.
		/// </summary>
		private const int minTranslate = 5;

		private InputScrollInfo info;
		/// <summary>
		/// Largest absolute rotated cumulative translation seen per axis since
		/// ManipulationStarting.
		/// </summary>
		private Size maxMovement;
		private Point movement;
		/// <summary>
		/// Ensures outbound-triggered inertia starts at most once per gesture.
		/// </summary>
		private bool outboundInertiaStarted;
		#endregion
		#region	Animation Types

		const string scrollOutboundY = "ScrollOutboundY";
		const string scrollOutboundX = "ScrollOutboundX";

		/// <summary>
		/// Registers getters and setters under string keys so ArtefactAnimator can ease the
		/// read-only OutboundX/OutboundY by name. The setters write through the property keys
		/// because the public properties have private setters. The ContainsKey guards avoid
		/// registering a key twice.
		/// </summary>
		static ScrollViewerEx() {
			if (!AnimationTypes.GetterSetterHash.ContainsKey(scrollOutboundY)) {
				GetterSetter scrollOutboundGetterSetterY = new GetterSetter {
					Getter = (o, d) => {
						return (o as ScrollViewerEx)?.GetValue(OutboundYProperty);
					},
					Setter = (o, d, p) => {
						(o as ScrollViewerEx)?.SetValue(OutboundYPropertyKey, EaseHelper.EaseValue((double)d.ValueStart, (double)d.ValueEnd, p));
					}
				};
				AnimationTypes.RegisterGetterSetter(scrollOutboundY, scrollOutboundGetterSetterY);
			}
			if (!AnimationTypes.GetterSetterHash.ContainsKey(scrollOutboundX)) {
				GetterSetter scrollOutboundGetterSetterX = new GetterSetter {
					Getter = (o, d) => {
						return (o as ScrollViewerEx)?.GetValue(OutboundXProperty);
					},
					Setter = (o, d, p) => {
						(o as ScrollViewerEx)?.SetValue(OutboundXPropertyKey, EaseHelper.EaseValue((double)d.ValueStart, (double)d.ValueEnd, p));
					}
				};
				AnimationTypes.RegisterGetterSetter(scrollOutboundX, scrollOutboundGetterSetterX);
			}
		}

		#endregion

		#region	Constructors

		public ScrollViewerEx() : base() {
			Loaded += Control_Load;
			Unloaded += Control_Unload;
		}

		#endregion
		#region	Event Functions

		protected void Control_Load(object sender, RoutedEventArgs e) {
			AttachManipulationEvents();
		}

		protected void Control_Unload(object sender, RoutedEventArgs e) {
			DetachManipulationEvents();
		}

		#endregion
		#region	Functions

		/// <summary>
		/// The earlier detach runs first, so a repeated Loaded does not stack handlers.
		/// </summary>
		protected void AttachManipulationEvents() {
			detachActions?.Invoke();
			detachActions = null;
			parentManipulatorElement = AttachToParentManipulations ? this.FindRecursiveParent<FrameworkElement>(el => { return el.IsManipulationEnabled; }) : null;
			scrollBars = this.FindRecursiveChilds<ScrollBar>();
			// The scroll bars come from the template, so the template is applied and the search
			// retried if none were found.
			if (scrollBars == null) {
				this.ApplyTemplate();
				scrollBars = this.FindRecursiveChilds<ScrollBar>();
			}

			// Built-in panning is switched off so that it does not compete with the manipulation
			// handlers below.
			base.PanningMode = PanningMode.None;

			if (parentManipulatorElement == null) {
				// In self mode, the nearest Panel ancestor becomes the manipulation container, and
				// gestures are handled entirely here.
				manipulatorContainer = this.FindRecursiveParent<Panel>();
				this.IsManipulationEnabled = true;
				this.PreviewTouchDown += OnPreviewTouchDown;
				this.ManipulationStarting += OnManipulationStarting;
				this.ManipulationInertiaStarting += OnManipulationInertiaStarting;
				this.ManipulationDelta += OnManipulationDelta;
				this.ManipulationCompleted += OnManipulationComplete;
				detachActions = () => {
					this.PreviewTouchDown -= OnPreviewTouchDown;
					this.ManipulationStarting -= OnManipulationStarting;
					this.ManipulationInertiaStarting -= OnManipulationInertiaStarting;
					this.ManipulationDelta -= OnManipulationDelta;
					this.ManipulationCompleted -= OnManipulationComplete;
					this.IsManipulationEnabled = false;
				};
			}
			else {
				// In parent mode, this control stops taking manipulations itself and hooks into
				// the ancestor's routed events through InsertRouteEventHandler, passing position
				// 0. Only touch down stays on this control.
				manipulatorContainer = parentManipulatorElement.FindRecursiveParent<Panel>();
				this.IsManipulationEnabled = false;
				this.PreviewTouchDown += OnPreviewTouchDown;
				parentManipulatorElement.InsertRouteEventHandler("ManipulationStarting", new EventHandler<ManipulationStartingEventArgs>(OnManipulationStarting), 0);
				parentManipulatorElement.InsertRouteEventHandler("ManipulationDelta", new EventHandler<ManipulationDeltaEventArgs>(OnManipulationDelta), 0);
				parentManipulatorElement.InsertRouteEventHandler("ManipulationInertiaStarting", new EventHandler<ManipulationInertiaStartingEventArgs>(OnManipulationInertiaStarting), 0);
				parentManipulatorElement.InsertRouteEventHandler("ManipulationCompleted", new EventHandler<ManipulationCompletedEventArgs>(OnManipulationComplete), 0);
				detachActions = () => {
					// The parent-mode detach sets base.PanningMode to VerticalOnly.
					base.PanningMode = PanningMode.VerticalOnly;
					this.PreviewTouchDown -= OnPreviewTouchDown;
					parentManipulatorElement.ManipulationStarting -= OnManipulationStarting;
					parentManipulatorElement.ManipulationDelta -= OnManipulationDelta;
					parentManipulatorElement.ManipulationInertiaStarting -= OnManipulationInertiaStarting;
					parentManipulatorElement.ManipulationCompleted -= OnManipulationComplete;
				};
			}
		}

		protected void DetachManipulationEvents() {
			detachActions?.Invoke();
			detachActions = null;
		}

		/// <summary>
		/// Captures the start offsets, which part was touched, the thumb density and the visible
		/// fraction. Every later delta is applied relative to this snapshot.
		/// </summary>
		private void OnPreviewTouchDown(object sender, TouchEventArgs e) {
			info = new InputScrollInfo {
				Value = new Point(HorizontalOffset, VerticalOffset),
				InputPosition = GetInputPosition(e),
				ThumbDensity = GetThumbDensity(e),
				VisibleArea = GetVisiblePercentageArea()
			};
			if (parentManipulatorElement != null) {
				// In parent mode the thumbs stop taking hit tests, so thumb drags reach the
				// manipulation path. In self mode they are re-enabled.
				scrollBars.Select(s => { return s.FindRecursiveChild<Thumb>(); }).Where(t => { return t != null; }).ForEach(t => { t.IsHitTestVisible = false; });
			}
			else {
				scrollBars.Select(s => { return s.FindRecursiveChild<Thumb>(); }).Where(t => { return t != null; }).ForEach(t => { t.IsHitTestVisible = true; });
			}
		}

		public void OnManipulationStarting(object sender, ManipulationStartingEventArgs e) {
			if (info != null && info.InputPosition != ScrollInputPosition.None) {
				// Stops running offset and outbound eases so that a new gesture is not overridden
				// by a leftover animation.
				this.ResetScrollAnimations();
				ArtefactAnimator.StopEase(this, scrollOutboundX, scrollOutboundY);
				outboundInertiaStarted = false;
				// Translate mode with single touch is requested only when this control owns the
				// manipulation or the ancestor is itself a ScrollViewer.
				if (parentManipulatorElement == null || parentManipulatorElement is ScrollViewer) {
					e.Mode = ManipulationModes.Translate;
					e.IsSingleTouchEnabled = true;
				}
				maxMovement = new Size(0, 0);
				movement = new Point(0, 0);
				if (parentManipulatorElement == null) {
					e.ManipulationContainer = manipulatorContainer;
					e.Handled = true;
				}
				if (Focusable) {
					Focus();
				}
				IsDragging = false;
			}
		}

		public void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e) {
			if (info != null && info.InputPosition != ScrollInputPosition.None) {
				// In self mode, or with ForceDrag, each delta marks the gesture as a drag at once.
				// Otherwise the multi-touch and visible-area checks may hand it to the parent.
				if (ForceDrag || parentManipulatorElement == null) {
					IsDragging = true;
				}
				else {
					int nManipulations = e.Manipulators.Count();
					// A second finger on a non-ScrollViewer parent drops the gesture for its
					// remainder. InputPosition stays None until the next touch down.
					if (nManipulations > 1 && !(parentManipulatorElement is ScrollViewer)) {
						IsDragging = false;
						info.InputPosition = ScrollInputPosition.None;
					}
					else if (!IsDragging && nManipulations == 1 && info.VisibleArea < MinDragVisibleArea) {
						IsDragging = false;
						info.InputPosition = ScrollInputPosition.None;
					}
				}
				if (info.InputPosition != ScrollInputPosition.None) {
					// The parent's rotation and scale are used so the finger motion maps to this
					// control's axes. Self mode uses an identity transform.
					Transformation2D parentTransformation = parentManipulatorElement == null ? new Transformation2D { Rotation = 0, ScaleX = 1, ScaleY = 1, X = 0, Y = 0 } : (Transformation2D)parentManipulatorElement.RenderTransform.Value;
					Vector deltaTranslation = e.CumulativeManipulation.Translation.RotateVector(parentTransformation.Rotation);
					maxMovement.Width = Math.Max(Math.Abs(deltaTranslation.X), maxMovement.Width);
					maxMovement.Height = Math.Max(Math.Abs(deltaTranslation.Y), maxMovement.Height);
					// Once IsDragging is true, both axis blocks apply the translation, even when
					// only one axis triggered the drag.
					if (ScrollableWidth > 0 || ScrollMode.HasFlag(ScrollMode.Horizontal)) {
						if (!IsDragging && maxMovement.Height < maxOppositeTranslate && deltaTranslation.IsHorizontal(DragAngle)) {
							if (deltaTranslation.Length < minTranslate) {
								e.Handled = true;
							}
							else {
								IsDragging = true;
							}
						}
						if (IsDragging) {
							// Thumb drags move with the finger by the track density. Panel drags
							// move opposite the finger by PanningRatio. Both are divided by the
							// parent's scale: with PanningRatio 1, ScaleX 2 and 100 to the right,
							// newValue = start − 50.
							double manipulationRatio = ((info.InputPosition == ScrollInputPosition.Thumb ? info.ThumbDensity : -PanningRatio) * 1 / parentTransformation.ScaleX);
							double newValue = Math.Round(info.Value.X + manipulationRatio * deltaTranslation.X, 1);
							// Outbound is computed before the ease and again on each animation
							// frame, so it follows the animated offset.
							OutboundX = GetOutboundX(ScrollViewerUtils.GetHorizontalOffset(this));
							if (AnimationTime == 0) {
								ScrollToHorizontalOffset(newValue);
							}
							else {
								this.ScrollHorizontalTo(newValue, AnimationTime, AnimationTransitions.SineEaseOut, 0)
									.OnUpdate(
										(easeObject, progress) => {
											OutboundX = GetOutboundX(ScrollViewerUtils.GetHorizontalOffset(this));
										}
									);
							}
						}
					}
					if (ScrollableHeight > 0 || ScrollMode.HasFlag(ScrollMode.Vertical)) {
						if (!IsDragging && maxMovement.Width < maxOppositeTranslate && deltaTranslation.IsVertical(DragAngle)) {
							if (deltaTranslation.Length < minTranslate) {
								e.Handled = true;
							}
							else {
								IsDragging = true;
							}
						}
						if (IsDragging) {
							// Same mapping as the horizontal axis, using ScaleY: a thumb drag with
							// density 3 and a 20 movement down gives start + 60.
							double manipulationRatio = ((info.InputPosition == ScrollInputPosition.Thumb ? info.ThumbDensity : -PanningRatio) * 1 / parentTransformation.ScaleY);
							double newValue = Math.Round(info.Value.Y + manipulationRatio * deltaTranslation.Y, 1);
							OutboundY = GetOutboundY(ScrollViewerUtils.GetVerticalOffset(this));
							if (AnimationTime == 0) {
								ScrollToVerticalOffset(newValue);
							}
							else {
								this.ScrollVerticalTo(newValue, AnimationTime, AnimationTransitions.SineEaseOut, 0)
									.OnUpdate(
										(easeObject, progress) => {
											OutboundY = GetOutboundY(ScrollViewerUtils.GetVerticalOffset(this));
										}
									);
							}
						}
					}
					if (IsDragging) {
						// While this control is dragging, the ancestor's IsInManipulation flag is
						// cleared.
						if (parentManipulatorElement != null && ManipulationUtils.GetIsInManipulation(parentManipulatorElement)) {
							parentManipulatorElement.SetValue(ManipulationUtils.IsInManipulationPropertyKey, false);
						}
						if (e.IsInertial && !EnableInertia) {
							e.Complete();
						}
						else if (e.IsInertial && !outboundInertiaStarted) {
							if (Math.Abs(OutboundX) > 10 || Math.Abs(OutboundY) > 10) {
								outboundInertiaStarted = true;
								e.StartInertia();
							}
						}
						e.Handled = true;
					}
				}
			}
			// In self mode every delta is handled so that it does not bubble.
			if (parentManipulatorElement == null) {
				e.Handled = true;
			}
		}

		/// <summary>
		/// Velocity is capped at MaxVelocity. When more than 10 past a bound, deceleration is ten
		/// times PanningDeceleration, so the overscroll stops quickly.
		/// </summary>
		public void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e) {
			if (IsDragging && MaxVelocity > 0) {
				bool outOfBounds = (Math.Abs(OutboundX) > 10 || Math.Abs(OutboundY) > 10);
				outboundInertiaStarted = outOfBounds;
				e.TranslationBehavior.InitialVelocity = e.InitialVelocities.LinearVelocity.LimitVector(MaxVelocity);
				e.TranslationBehavior.DesiredDeceleration = PanningDeceleration * (outOfBounds ? 10 : 1);
				e.Handled = true;
			}
			if (parentManipulatorElement == null) {
				e.Handled = true;
			}
		}

		/// <summary>
		/// Offset eases are stopped and both outbound values ease to 0 over 0.3. Clearing info
		/// makes later events of this gesture be ignored until the next touch down.
		/// </summary>
		public void OnManipulationComplete(object sender, ManipulationCompletedEventArgs e) {
			if (IsDragging) {
				ArtefactAnimator.StopEase(this, ScrollViewerUtils.VerticalOffsetProperty);
				ArtefactAnimator.StopEase(this, ScrollViewerUtils.HorizontalOffsetProperty);
				ArtefactAnimator.AddEase(this, scrollOutboundY, 0, 0.3, AnimationTransitions.SineEaseOut);
				ArtefactAnimator.AddEase(this, scrollOutboundX, 0, 0.3, AnimationTransitions.SineEaseOut);
				IsDragging = false;
			}
			if (parentManipulatorElement == null) {
				e.Handled = true;
			}
			info = null;
		}

		/// <summary>
		/// Thumb if the input is over a scroll bar's thumb, Scrollbar if it is elsewhere on a
		/// scroll bar, and Panel otherwise. Panel includes input outside this control, because
		/// GetInputScrollBar returns null there.
		/// </summary>
		private ScrollInputPosition GetInputPosition(InputEventArgs e) {
			ScrollBar scrollBar = GetInputScrollBar(e);
			if (scrollBar != null) {
				Thumb scrollThumb = scrollBar.FindRecursiveChild<Thumb>();
				if (scrollThumb != null && e.IsOverElement(scrollThumb)) {
					return ScrollInputPosition.Thumb;
				}
				return ScrollInputPosition.Scrollbar;
			}
			return ScrollInputPosition.Panel;
		}

		/// <summary>
		/// Reads the Track's non-public Density property through reflection. It returns 0 when that
		/// is unavailable, and a thumb drag with density 0 leaves the offset at its start.
		/// </summary>
		private double GetThumbDensity(InputEventArgs e) {
			ScrollBar scrollBar = GetInputScrollBar(e);
			if (scrollBar != null) {
				Track scrollTrack = scrollBar.FindRecursiveChild<Track>();
				if (scrollTrack != null) {
					PropertyInfo propertyInfo = scrollTrack.GetType().GetProperty("Density", BindingFlags.NonPublic | BindingFlags.Instance);
					if (propertyInfo != null) {
						return (double)propertyInfo.GetValue(scrollTrack);
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Fraction of this control's transformed bounds that overlaps the container rectangle. For
		/// example, bounds of 200×100 with 50×100 inside give 0.25. The result is 1 in self mode or
		/// when the container has no usable size.
		/// </summary>
		private double GetVisiblePercentageArea() {
			if (parentManipulatorElement == null) {
				return 1d;
			}
			if (manipulatorContainer == null) {
				return 1d;
			}
			Size bound = new Size(manipulatorContainer.ActualWidth, manipulatorContainer.ActualHeight);
			if (bound.IsEmpty || bound.Width <= 0 || bound.Height <= 0) {
				return 1d;
			}
			RectangleGeometry elementGeometry = new RectangleGeometry(this.GetBounds(parentManipulatorElement), 0, 0, new MatrixTransform(parentManipulatorElement.RenderTransform.Value));
			Geometry containerGeometry = new RectangleGeometry(new Rect(0, 0, bound.Width, bound.Height));
			CombinedGeometry intersionGeometry = new CombinedGeometry(GeometryCombineMode.Intersect, containerGeometry, elementGeometry);
			return intersionGeometry.GetArea() / elementGeometry.GetArea();
		}

		/// <summary>
		/// Returns the first scroll bar the input is over, or null when the input is not inside
		/// this control.
		/// </summary>
		private ScrollBar GetInputScrollBar(InputEventArgs e) {
			if (e.IsInElement(this)) {
				foreach (ScrollBar scrollBar in scrollBars) {
					if (e.IsOverElement(scrollBar)) {
						return scrollBar;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Rubber-band value used only for panel drags: the square root of the overshoot divided by
		/// 0.1. An offset of −10 gives 10, and ScrollableWidth + 40 gives −20, so the threshold of
		/// 10 in the delta handler matches 10 units of overshoot.
		/// </summary>
		private double GetOutboundX(double xPosition) {
			if (!Bounce) {
				return 0;
			}
			double outboundX = 0;
			if (info?.InputPosition == ScrollInputPosition.Panel) {
				if (xPosition < 0) {
					outboundX = Math.Sqrt(Math.Abs(xPosition / 0.1));
				}
				else if (xPosition > ScrollableWidth) {
					outboundX = -Math.Sqrt(Math.Abs((xPosition - ScrollableWidth) / 0.1));
				}
			}
			return outboundX;
		}
		/// <summary>
		/// Unlike GetOutboundX, this also computes a value when info is null, for example after the
		/// gesture has completed.
		/// </summary>
		private double GetOutboundY(double yPosition) {
			if (!Bounce) {
				return 0;
			}
			double outboundY = 0;
			if (info == null || info.InputPosition == ScrollInputPosition.Panel) {
				if (yPosition < 0) {
					outboundY = Math.Sqrt(Math.Abs(yPosition / 0.1));
				}
				else if (yPosition > ScrollableHeight) {
					outboundY = -Math.Sqrt(Math.Abs((yPosition - ScrollableHeight) / 0.1));
				}
			}
			return outboundY;
		}
		#endregion
	}
}
