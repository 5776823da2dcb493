/*
 * Enlarges the touch target of a Thumb without changing how it looks. UpdateMinHitSize grows
 * PART_HitBorder to at least MinHitSize. It gives the border an equal negative margin and positive
 * padding, so the hit area spreads outward while the content stays put. The update runs on Loaded,
 * on size changes to a non-empty size, and whenever MinHitSize changes. It does nothing until the
 * template has supplied the border.
 */
using CoreLibraries.Extensions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CoreLibraries.Controls
{
    [TemplatePart(Name = "PART_HitBorder", Type = typeof(Border))]
    public class ThumbEx : Thumb
    {
        public static readonly DependencyProperty RadiusProperty =
            DependencyProperty.Register("Radius", typeof(double), typeof(ThumbEx));

        public double Radius
        {
            get => (double)GetValue(RadiusProperty);
            set => SetValue(RadiusProperty, value);
        }

        /// <summary>
        /// Defaults to 0, which leaves the hit area at the control's own size.
        /// </summary>
        public static readonly DependencyProperty MinHitSizeProperty =
            DependencyProperty.Register("MinHitSize", typeof(double), typeof(ThumbEx), new PropertyMetadata(0.0, OnMinHitSizeChanged));

        public double MinHitSize
        {
            get => (double)GetValue(MinHitSizeProperty);
            set => SetValue(MinHitSizeProperty, value);
        }

        private static void OnMinHitSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ThumbEx)?.UpdateMinHitSize();
        }

        public ThumbEx() : base()
        {
            SizeChanged += Control_SizeChanged;
            Loaded += Control_Loaded;
        }

        private Border hitBorder;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            hitBorder = GetTemplateChild("PART_HitBorder") as Border;
        }

        private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.NewSize.IsNullOrEmpty())
            {
                UpdateMinHitSize();
            }
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateMinHitSize();
        }

        /// <summary>
        /// The shortfall is measured in scaled size, then divided by the scale back into local
        /// units, because margins are later scaled by the transform. Example: MinHitSize 40 and a
        /// 20x20 thumb at scale 1 give spacing 10 per side. At scale 2 the thumb is already 40, so
        /// spacing is 0.
        /// </summary>
        public void UpdateMinHitSize()
        {
            if (hitBorder == null) return;

            double horizontalSpacing = 0;
            double verticalSpacing = 0;
            Size controlSize = RenderSize;

            // When MinHitSize is not positive or the size is empty, both spacings stay 0. The
            // margin and padding below are then reset rather than left from an earlier call.
            if (MinHitSize > 0 && !controlSize.IsNullOrEmpty())
            {
                var originalTransformation2D = this.GetTransformation2D() ?? new Transformation2D();
                var scaledControlSize = new Size(controlSize.Width * originalTransformation2D.ScaleX, controlSize.Height * originalTransformation2D.ScaleY);

                if (originalTransformation2D.ScaleX > 0)
                {
                    // The result is rounded to one decimal and clamped at 0, so a thumb already
                    // larger than MinHitSize is never shrunk.
                    horizontalSpacing = System.Math.Max(System.Math.Round((MinHitSize - scaledControlSize.Width) / 2 / originalTransformation2D.ScaleX, 1), 0);
                }

                if (originalTransformation2D.ScaleY > 0)
                {
                    verticalSpacing = System.Math.Max(System.Math.Round((MinHitSize - scaledControlSize.Height) / 2 / originalTransformation2D.ScaleY, 1), 0);
                }
            }

            // The negative margin pushes the border out by the spacing, and the matching padding
            // pulls its content back, so the content keeps its place.
            hitBorder.Margin = new Thickness(-horizontalSpacing, -verticalSpacing, -horizontalSpacing, -verticalSpacing);
            hitBorder.Padding = new Thickness(horizontalSpacing, verticalSpacing, horizontalSpacing, verticalSpacing);
        }
    }
}
