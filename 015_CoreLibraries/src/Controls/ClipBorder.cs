/*
 * Clips a Border's Child to a rounded rectangle shaped by the border's CornerRadius, with each
 * corner radius reduced by half of the adjacent border thickness. Loading, visibility changes,
 * size changes and child changes all call ApplyChildClip. ApplyChildClip rebuilds the geometry
 * through GetRoundRectangle only when the size, thickness or corner radius differ from the values
 * cached in lastClipData.
 */
using CoreLibraries.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CoreLibraries.Controls
{
    public class ClipBorder : Border
    {
        public ClipBorder()
        {
            IsVisibleChanged += Control_VisibleChanged;
            Loaded += Control_Loaded;
            SizeChanged += ClipBorder_SizeChanged;
        }

        private void ClipBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyChildClip();
        }

        private void Control_VisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ApplyChildClip();
        }
        private void Control_Loaded(object sender, System.EventArgs e)
        {
            ApplyChildClip();
        }

        /// <summary>
        /// Inputs of the last clip built. Its default is all zeros, which can never match, because
        /// ApplyChildClip only runs with a positive ActualWidth and ActualHeight.
        /// </summary>
        private ClipData lastClipData;
        protected struct ClipData
        {
            public double Width { get; set; }
            public double Height { get; set; }
            public Thickness Border { get; set; }
            public CornerRadius CornerRadius { get; set; }
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            // Clears the cache so that a newly added child receives a clip even if the border's
            // size is unchanged.
            this.lastClipData = new ClipData();
            ApplyChildClip();
        }

        protected void ApplyChildClip()
        {
            // Does nothing until the border is loaded, visible, has a child and has a non-zero
            // size. The size events that fire later call this again.
            if (IsLoaded && IsVisible && Child != null && ActualWidth > 0 && ActualHeight > 0)
            {
                // The clip is only rebuilt when an input changed. A changed Child resets
                // lastClipData, so a replacement child of the same size still gets a new clip here.
                if (this.lastClipData.Width != this.ActualWidth || this.lastClipData.Height != this.ActualHeight || this.lastClipData.Border != this.BorderThickness || this.lastClipData.CornerRadius != this.CornerRadius)
                {
                    // The rectangle starts at 0,0 and spans the border's full actual size.
                    Geometry createdClip = GetRoundRectangle(new Rect(0, 0, this.ActualWidth, this.ActualHeight), this.BorderThickness, this.CornerRadius);
                    Child.Clip = createdClip;
                    this.lastClipData = new ClipData { Width = this.ActualWidth, Height = this.ActualHeight, Border = this.BorderThickness, CornerRadius = this.CornerRadius };
                }
            }
        }

        /// <summary>
        /// Builds one box per corner, with each box's size serving as the ellipse radii of that
        /// corner's arc. Boxes that overlap along a side are scaled to share that side. The outline
        /// is then traced clockwise as arcs joined by straight edges. cornerRadius is a struct
        /// parameter, so clamping it here leaves the caller's value unchanged.
        /// </summary>
        protected static Geometry GetRoundRectangle(Rect baseRect, Thickness thickness, CornerRadius cornerRadius)
        {
            // Radii below double.Epsilon, including negative ones, are treated as zero.
            if (cornerRadius.TopLeft < double.Epsilon)
                cornerRadius.TopLeft = 0;
            if (cornerRadius.TopRight < double.Epsilon)
                cornerRadius.TopRight = 0;
            if (cornerRadius.BottomLeft < double.Epsilon)
                cornerRadius.BottomLeft = 0;
            if (cornerRadius.BottomRight < double.Epsilon)
                cornerRadius.BottomRight = 0;

            // Half of each border thickness is taken off the corner radii, with tiny or negative
            // values treated as zero.
            double halfThicknessLeft = thickness.Left * 0.5;
            if (halfThicknessLeft < double.Epsilon)
                halfThicknessLeft = 0;
            double halfThicknessTop = thickness.Top * 0.5;
            if (halfThicknessTop < double.Epsilon)
                halfThicknessTop = 0;
            double halfThicknessRight = thickness.Right * 0.5;
            if (halfThicknessRight < double.Epsilon)
                halfThicknessRight = 0;
            double halfThicknessBottom = thickness.Bottom * 0.5;
            if (halfThicknessBottom < double.Epsilon)
                halfThicknessBottom = 0;

            Rect topLeftRect = new Rect(baseRect.Location.X,
                                        baseRect.Location.Y,
                                        System.Math.Max(0, cornerRadius.TopLeft - halfThicknessLeft), //if small, make it zero
                                        System.Math.Max(0, cornerRadius.TopLeft - halfThicknessRight)); //if small, make it zero

            // The box stays anchored to the outer corner while its size shrinks. Example: width
            // 100, TopRight 10, right thickness 4: half is 2, so X = 100-10+2 = 92 and width 8,
            // spanning 92 to 100.
            Rect topRightRect = new Rect(baseRect.Location.X + baseRect.Width - cornerRadius.TopRight + halfThicknessRight,
                                         baseRect.Location.Y,
                                         System.Math.Max(0, cornerRadius.TopRight - halfThicknessRight), //if small, make it zero
                                         System.Math.Max(0, cornerRadius.TopRight - halfThicknessTop)); //if small, make it zero

            Rect bottomRightRect = new Rect(baseRect.Location.X + baseRect.Width - cornerRadius.BottomRight + halfThicknessRight,
                                            baseRect.Location.Y + baseRect.Height - cornerRadius.BottomRight + halfThicknessBottom,
                                            System.Math.Max(0, cornerRadius.BottomRight - halfThicknessRight), //if small, make it zero
                                            System.Math.Max(0, cornerRadius.BottomRight - halfThicknessBottom)); //if small, make it zero

            Rect bottomLeftRect = new Rect(baseRect.Location.X,
                                           baseRect.Location.Y + baseRect.Height - cornerRadius.BottomLeft + halfThicknessBottom,
                                           System.Math.Max(0, cornerRadius.BottomLeft - halfThicknessLeft), //if small, make it zero
                                           System.Math.Max(0, cornerRadius.BottomLeft - halfThicknessBottom)); //if small, make it zero

            //handle overlapping of corners
            if (topLeftRect.Right > topRightRect.Left)
            {
                double hor = (topLeftRect.Width / (topLeftRect.Width + topRightRect.Width)) * baseRect.Width;
                topLeftRect = new Rect(topLeftRect.Location.X, topLeftRect.Location.Y, hor, topLeftRect.Height);
                topRightRect = new Rect(baseRect.Left + hor, topRightRect.Location.Y, System.Math.Max(0, baseRect.Width - hor), topRightRect.Height);
            }
            if (topRightRect.Bottom > bottomRightRect.Top)
            {
                double ver = (topRightRect.Height / (topRightRect.Height + bottomRightRect.Height)) * baseRect.Height;
                topRightRect = new Rect(topRightRect.Location.X, topRightRect.Location.Y, topRightRect.Width, ver);
                bottomRightRect = new Rect(bottomRightRect.Location.X, baseRect.Top + ver, bottomRightRect.Width, System.Math.Max(0, baseRect.Height - ver));
            }
            if (bottomRightRect.Left < bottomLeftRect.Right)
            {
                double hor = (bottomLeftRect.Width / (bottomLeftRect.Width + bottomRightRect.Width)) * baseRect.Width;
                bottomLeftRect = new Rect(bottomLeftRect.Location.X, bottomLeftRect.Location.Y, hor, bottomLeftRect.Height);
                bottomRightRect = new Rect(baseRect.Left + hor, bottomRightRect.Location.Y, System.Math.Max(0, baseRect.Width - hor), bottomRightRect.Height);
            }
            if (bottomLeftRect.Top < topLeftRect.Bottom)
            {
                double ver = (topLeftRect.Height / (topLeftRect.Height + bottomLeftRect.Height)) * baseRect.Height;
                topLeftRect = new Rect(topLeftRect.Location.X, topLeftRect.Location.Y, topLeftRect.Width, ver);
                bottomLeftRect = new Rect(bottomLeftRect.Location.X, baseRect.Top + ver, bottomLeftRect.Width, System.Math.Max(0, baseRect.Height - ver));
            }

            // The figure is filled and closed. It starts on the left edge at the bottom of the
            // top-left box and alternates arc and line around the four corners clockwise. When a
            // corner box has zero size, both ends of its arc are the same point, so that corner
            // comes out square.
            var result = new StreamGeometry();
            using (var c = result.Open())
            {
                c.BeginFigure(topLeftRect.BottomLeft, isFilled: true, isClosed: true);
                c.ArcTo(topLeftRect.TopRight, topLeftRect.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                c.LineTo(topRightRect.TopLeft, isStroked: true, isSmoothJoin: true);
                c.ArcTo(topRightRect.BottomRight, topRightRect.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                c.LineTo(bottomRightRect.TopRight, isStroked: true, isSmoothJoin: true);
                c.ArcTo(bottomRightRect.BottomLeft, bottomRightRect.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                c.LineTo(bottomLeftRect.BottomRight, isStroked: true, isSmoothJoin: true);
                c.ArcTo(bottomLeftRect.TopLeft, bottomLeftRect.Size, 0, isLargeArc: false, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            }

            return result;
        }
    }
}
