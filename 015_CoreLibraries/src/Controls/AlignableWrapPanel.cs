/*
 * Lays out children left to right in rows and starts a new row when the next child's desired width
 * would pass the available width. Each row is shifted horizontally according to
 * HorizontalContentAlignment. MeasureOverride and ArrangeOverride run the same row-breaking loop
 * over each child's DesiredSize, so the rows measured are the rows arranged. ArrangeOverride
 * passes each finished row to ArrangeLine, which places the row's children. A child wider than the
 * available width gets a row to itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CoreLibraries.Controls
{
    public class AlignableWrapPanel : Panel
    {
        public HorizontalAlignment HorizontalContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
            set { SetValue(HorizontalContentAlignmentProperty, value); }
        }
        /// <summary>
        /// AffectsArrange only: alignment moves rows sideways but never changes where rows break,
        /// so a fresh measure is not needed.
        /// </summary>
        public static readonly DependencyProperty HorizontalContentAlignmentProperty =
            DependencyProperty.Register("HorizontalContentAlignment", typeof(HorizontalAlignment),
                typeof(AlignableWrapPanel), new FrameworkPropertyMetadata(HorizontalAlignment.Left,
                FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// Returns the width of the widest row and the sum of all row heights. Example with width
        /// 100 and children 40x10, 50x20, 30x15: 40+50 fits, giving a row of 90x20; adding 30
        /// passes 100, so 30x15 starts a second row; the result is 90x35.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            Size curLineSize = new Size();
            Size panelSize = new Size();
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(constraint);
                Size childSize = child.DesiredSize;
                if (curLineSize.Width + childSize.Width > constraint.Width) //need to switch to another line
                {
                    panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
                    panelSize.Height += curLineSize.Height;
                    // The child that did not fit becomes the first item of the new row.
                    curLineSize = childSize;
                    // An oversized child is counted as a complete row at once and the current row
                    // is reset to empty. If it is the first child, the row pushed just before is
                    // empty and adds zero height.
                    if (childSize.Width > constraint.Width) //if the element is wider then the constraint - give it a separate line                  
                    {
                        panelSize.Width = Math.Max(childSize.Width, panelSize.Width);
                        panelSize.Height += childSize.Height;
                        curLineSize = new Size();
                    }
                }
                else //continue to accumulate a line
                {
                    curLineSize.Width += childSize.Width;
                    curLineSize.Height = Math.Max(childSize.Height, curLineSize.Height);
                }
            }
            // Adds the last, still open row, which the loop never closes.
            panelSize.Width = Math.Max(curLineSize.Width, panelSize.Width);
            panelSize.Height += curLineSize.Height;
            return panelSize;
        }
        /// <summary>
        /// Repeats the measure loop on the DesiredSize values that measure produced, and tracks
        /// firstInLine as the index where the open row begins. Returning arrangeBounds makes the
        /// panel take all the space it is offered.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            int firstInLine = 0;
            Size curLineSize = new Size();
            double accumulatedHeight = 0;
            UIElementCollection children = InternalChildren;
            for (int i = 0; i < children.Count; i++)
            {
                Size sz = children[i].DesiredSize;
                if (curLineSize.Width + sz.Width > arrangeBounds.Width) //need to switch to another line
                {
                    // The row runs from firstInLine up to i, excluding i, because child i is the
                    // one that did not fit.
                    ArrangeLine(accumulatedHeight, curLineSize, arrangeBounds.Width, firstInLine, i);
                    accumulatedHeight += curLineSize.Height;
                    curLineSize = sz;
                    if (sz.Width > arrangeBounds.Width) //if the element is wider then the constraint - give it a separate line                  
                    {
                        // The oversized child is arranged alone. firstInLine moves past it, and
                        // continue skips the assignment below so the next row starts after it.
                        ArrangeLine(accumulatedHeight, sz, arrangeBounds.Width, i, i + 1);
                        accumulatedHeight += sz.Height;
                        curLineSize = new Size();
                        firstInLine = i + 1;
                        continue;
                    }
                    firstInLine = i;
                }
                else //continue to accumulate a line
                {
                    curLineSize.Width += sz.Width;
                    curLineSize.Height = Math.Max(sz.Height, curLineSize.Height);
                }
            }

            // Closes the last row. This is skipped when there are no children or the last child
            // was oversized, because firstInLine then equals Count.
            if (firstInLine < children.Count)
                ArrangeLine(accumulatedHeight, curLineSize, arrangeBounds.Width, firstInLine, children.Count);

            return arrangeBounds;
        }

        /// <summary>
        /// Arranges children from start (inclusive) to end (exclusive) in a row at height y. Each
        /// child gets its own desired width and the full row height. Center splits the leftover
        /// width: bounds 100 and row 90 give x=5. Right gives x=10. An oversized row gives a
        /// negative x.
        /// </summary>
        private void ArrangeLine(double y, Size lineSize, double boundsWidth, int start, int end)
        {
            double x = 0;
            if (HorizontalContentAlignment == HorizontalAlignment.Center)
                x = (boundsWidth - lineSize.Width) * 0.5;
            else if (HorizontalContentAlignment == HorizontalAlignment.Right)
                x = boundsWidth - lineSize.Width;

            UIElementCollection children = InternalChildren;
            for (int i = start; i < end; i++)
            {
                UIElement child = children[i];
                child.Arrange(new Rect(x, y, child.DesiredSize.Width, lineSize.Height));
                x += child.DesiredSize.Width;
            }
        }
    }
}
