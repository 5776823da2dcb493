/*
 * Animates a ScrollViewer's offsets by easing the attached ScrollViewerUtils offset properties,
 * and reports whether a viewer has anything to scroll. Each scroll call stops the running ease on
 * its property before adding a new one. ResetScrollAnimations stops both eases and copies the
 * viewer's real offsets into the attached properties.
 */
using Artefact.Animation;
using CoreLibraries.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace CoreLibraries.Extensions
{
    public static class ScrollViewExtensions
    {
        public static EaseObject ScrollVerticalTo(this ScrollViewer element, Double value, Double time, PercentHandler transition, Double delay)
        {
            // A null viewer returns null and starts nothing; otherwise the returned EaseObject is
            // the new animation.
            if (element == null)
                return null;

            // Stop existing ease animations
            element.StopEase(ScrollViewerUtils.VerticalOffsetProperty);

            // Start new animation
            return element.AddEase(ScrollViewerUtils.VerticalOffsetProperty, value, time, transition, delay);

        }

        public static EaseObject ScrollHorizontalTo(this ScrollViewer element, Double value, Double time, PercentHandler transition, Double delay)
        {
            if (element == null)
                return null;

            // Stop existing ease animations
            element.StopEase(ScrollViewerUtils.HorizontalOffsetProperty);

            // Start new animation
            return element.AddEase(ScrollViewerUtils.HorizontalOffsetProperty, value, time, transition, delay);
        }

        public static void ResetScrollAnimations(this ScrollViewer element)
        {
            element.StopEase(ScrollViewerUtils.VerticalOffsetProperty, ScrollViewerUtils.HorizontalOffsetProperty);
            // After the eases stop, this leaves the attached values equal to the viewer's actual
            // offsets.
            element.SetValue(ScrollViewerUtils.VerticalOffsetProperty, element.VerticalOffset);
            element.SetValue(ScrollViewerUtils.HorizontalOffsetProperty, element.HorizontalOffset);
        }

        /// <summary>
        /// Method to determine if the scrollviewer can scroll
        /// </summary>
        /// <param name="scrollViewer">Current ScrollViewer</param>
        /// <returns></returns>
        public static Boolean IsScrollable(this ScrollViewer scrollViewer)
        {
            // ScrollableWidth and ScrollableHeight measure how far the content extends past the
            // viewport, so either one being positive means the viewer can scroll.
            if (scrollViewer.ScrollableWidth > 0 || scrollViewer.ScrollableHeight > 0)
                return true;

            return false;
        }
    }
}
