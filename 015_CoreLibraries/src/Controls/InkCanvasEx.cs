/*
 * Turns mouse and touch input into per-contact StrokeData records and hands each one to the
 * Strokes collection, which the InkPresenter inside the control's grid displays. Each contact is
 * keyed by the control's UID plus the device id. A down event stores a cloned pen and a mode under
 * that key, move events reuse the stored entry, and an up event removes it, so calls must arrive
 * in down, move, up order for each device. The public RaiseInput methods return the StrokeData
 * they built, or null when no stroke is open for that device.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;

using CoreLibraries.Controls.Annotations;
using CoreLibraries.Extensions;
using CoreLibraries.Input;

namespace CoreLibraries.Controls
{
    public class InkCanvasEx : ContentControl, IDraggableControl
    {
        #region Static Members

        /// <summary>
        /// Any non-null collection assigned here is pushed into the InkPresenter by
        /// OnStrokesChanged, so the presenter always shows the current collection.
        /// </summary>
        public static readonly DependencyProperty StrokesProperty = DependencyProperty.Register(nameof(Strokes), typeof(StrokeCollectionEx), typeof(InkCanvasEx), new FrameworkPropertyMetadata(default(StrokeCollectionEx), OnStrokesChanged));

        /// <summary>
        /// The validation callback rejects null, so the getter can rely on a value always being
        /// present.
        /// </summary>
        public static readonly DependencyProperty DefaultDrawingAttributesProperty = DependencyProperty.Register(nameof(DefaultDrawingAttributes), typeof(DrawingAttributes), typeof(InkCanvasEx), new FrameworkPropertyMetadata(new DrawingAttributes()), value => value != null);

        public static readonly DependencyProperty EditingModeProperty = DependencyProperty.Register(nameof(EditingMode), typeof(InkCanvasEditingMode), typeof(InkCanvasEx), new FrameworkPropertyMetadata(InkCanvasEditingMode.Ink));

        #endregion



        #region Fileds

        /// <summary>
        /// Holds one entry for each contact that has pressed but not yet lifted, keyed by UID and
        /// device id.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, InkDrawingDetail> drawingDetails = new System.Collections.Generic.Dictionary<string, InkDrawingDetail>();

        /// <summary>
        /// The presenter is not hit-test visible, so hit testing passes through it to the control,
        /// which receives the pointer events.
        /// </summary>
        private System.Windows.Controls.InkPresenter inkPresenter;
        private Grid mainGrid;
        #endregion



        [CanBeNull]
        public string UID { get; }



        public InkCanvasEx()
        {
            // Prefixes every stroke key, so the same device drawing on two canvases produces
            // different StrokeData UIDs.
            UID = Extensions.StringExtensions.GetShortGuid();

            // Gives each instance its own pen instead of the default metadata instance, which
            // every InkCanvasEx would share.
            DefaultDrawingAttributes = new DrawingAttributes();

            inkPresenter = new InkPresenter
            {
                SnapsToDevicePixels = false,
                UseLayoutRounding = false,
                IsHitTestVisible = false
            };
            mainGrid = new Grid();
            mainGrid.Children.Add(this.inkPresenter);
            // Paints the grid with the control's Background. With a null Background, empty areas
            // of the grid do not take hit tests.
            mainGrid.SetBinding(Panel.BackgroundProperty, new Binding()
            {
                Path = new PropertyPath(BackgroundProperty),
                Mode = BindingMode.OneWay,
                Source = this
            });

            AddChild(mainGrid);
        }

        /// <summary>
        /// Measuring and arranging at once sets RenderSize without a visual tree or layout pass,
        /// and every StrokeData records that size.
        /// </summary>
        public InkCanvasEx(Size size) : this()
        {
            Width = size.Width;
            Height = size.Height;

            Measure(size);
            Arrange(new Rect(size));
        }



        #region Properties

        [CanBeNull]
        public StrokeCollectionEx Strokes
        {
            get
            {
                // Reading the property lazily creates and stores an empty collection. The store
                // goes through SetValue, so the presenter is hooked up as well and a read never
                // returns null.
                if (GetValue(StrokesProperty) is not StrokeCollectionEx strokes)
                {
                    strokes = new();
                    SetValue(StrokesProperty, strokes);
                }
                return strokes;
            }
            set { SetValue(StrokesProperty, value); }
        }


        private static void OnStrokesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InkCanvasEx)?.OnStrokesChanged(e);
        }

        private void OnStrokesChanged(DependencyPropertyChangedEventArgs e)
        {
            // A null new value leaves the presenter showing its previous collection.
            if (e.NewValue is StrokeCollectionEx strokes && this.inkPresenter != null)
            {
                this.inkPresenter.Strokes = strokes;
            }
        }



        [NotNull]
        public DrawingAttributes DefaultDrawingAttributes
        {
            get { return GetValue(DefaultDrawingAttributesProperty) as DrawingAttributes; }
            set { SetValue(DefaultDrawingAttributesProperty, value); }
        }


        public InkCanvasEditingMode EditingMode
        {
            get { return (InkCanvasEditingMode)GetValue(EditingModeProperty); }
            set { SetValue(EditingModeProperty, value); }
        }
        #endregion



        public void DrawStrokeData(StrokeData data)
        {
            // Passes the current RenderSize together with the sample, so the collection knows
            // which size the point was taken in.
            Strokes?.DrawStrokeData(data, RenderSize);
        }



        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Touch contacts also raise promoted mouse events. Skipping them here stops one finger
            // from drawing two strokes under two device keys.
            if (e.IsMousePromotedFromTouch())
            {
                return;
            }

            RaiseInputDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Movement without the left button pressed is hover, and it draws nothing.
            if (e.IsMousePromotedFromTouch() || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // Passing true lets a move whose down was missed start a new stroke instead of being
            // dropped.
            RaiseInputMove(e, true);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (e.IsMousePromotedFromTouch())
            {
                return;
            }

            RaiseInputUp(e);
        }

        protected override void OnTouchDown(TouchEventArgs e)
        {
            RaiseInputDown(e);
        }

        protected override void OnTouchMove(TouchEventArgs e)
        {
            RaiseInputMove(e, true);
        }

        protected override void OnTouchUp(TouchEventArgs e)
        {
            RaiseInputUp(e);
        }



        public StrokeData RaiseInputDown(InputEventArgs e)
        {
            // For example, UID "abc" and device id 3 give the key "abc_3".
            string key = UID + "_" + e.Device.GetId();

            var device = e.Device as PointerDeviceBase;

            // The pen is cloned, so later changes to DefaultDrawingAttributes do not alter a
            // stroke already in progress. Only Ink mode adds ink; every other editing mode becomes
            // Erase.
            InkDrawingDetail info = new()
            {
                DrawingAttributes = DefaultDrawingAttributes.Clone(),
                Mode = EditingMode switch
                {
                    InkCanvasEditingMode.Ink => StrokeMode.Add,
                    _ => StrokeMode.Erase
                }
            };

            // Divides the pen size by the scale reported by GetTransformation2D. For example,
            // width 4 at ScaleX 2 is stored as 2, which draws as 4 after scaling.
            Transformation2D transformation = this.GetTransformation2D();
            info.DrawingAttributes.Width /= transformation.ScaleX;
            info.DrawingAttributes.Height /= transformation.ScaleY;

            // A second down on the same device replaces the open entry instead of adding another.
            drawingDetails.AddOrUpdate(key, info);

            var data = new StrokeData
            {
                UID = key,
                State = StrokeState.Down,
                Point = e.GetPosition(this),
                Size = RenderSize,
                Mode = info.Mode,
                DrawingAttributes = info.DrawingAttributes,

                PressureFactor = device?.PressureFactor ?? 0.5f,
            };
            DrawStrokeData(data);

            // Capture keeps move and up events coming to this control after the pointer leaves its
            // bounds.
            e.CaptureDevice(this);

            return data;
        }

        public StrokeData RaiseInputMove(InputEventArgs e, bool addIfNotExists = false)
        {
            string key = UID + "_" + e.Device.GetId();

            if (this.drawingDetails.TryGetValue(key, out var info))
            {
                var device = e.Device as PointerDeviceBase;

                var data = new StrokeData
                {
                    UID = key,
                    State = StrokeState.Move,
                    Point = e.GetPosition(this),
                    Size = RenderSize,
                    Mode = info.Mode,
                    DrawingAttributes = info.DrawingAttributes,

                    PressureFactor = device?.PressureFactor ?? 0.5f,
                };
                DrawStrokeData(data);

                return data;
            }

            if (addIfNotExists)
            {
                return RaiseInputDown(e);
            }

            return null;
        }

        public StrokeData RaiseInputUp(InputEventArgs e)
        {
            string key = UID + "_" + e.Device.GetId();
            // Removing the entry ends the stroke. An up with no matching down returns null and
            // draws nothing. No pressure is set, so StrokeData's default of 0.5 is used.
            if (this.drawingDetails.TryRemove(key, out var info))
            {
                var data = new StrokeData
                {
                    UID = key,
                    State = StrokeState.Up,
                    Point = e.GetPosition(this),
                    Size = this.RenderSize,
                    Mode = info.Mode,
                    DrawingAttributes = info.DrawingAttributes,
                };
                DrawStrokeData(data);

                // Capture is released only after the final sample has been drawn.
                e.ReleaseCaptureDevice(this);

                return data;
            }

            return null;
        }



        /// <summary>
        /// Holds the pen and mode fixed at down time and shared by every sample of that contact's
        /// stroke.
        /// </summary>
        public class InkDrawingDetail
        {
            public DrawingAttributes DrawingAttributes { get; set; }
            public StrokeMode Mode { get; set; }
        }

        /// <summary>
        /// Always false, so pointer drags on the canvas draw ink instead of moving the control.
        /// </summary>
        public bool CanDrag()
        {
            return false;
        }
    }
}
