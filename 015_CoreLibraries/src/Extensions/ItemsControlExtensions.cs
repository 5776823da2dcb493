/*
 * Scrolls an ItemsControl to one of its edges through the ScrollViewer that FindRecursiveChild
 * returns from its subtree. A null control, or a control where no ScrollViewer is returned, makes
 * each method a no-op.
 */
using System.Windows.Controls;
using CoreLibraries.Input;


namespace CoreLibraries.Extensions
{
	public static class ItemsControlExtensions
	{
		public static void ScrollToLeftEnd(this ItemsControl element)
		{
			if (element == null)
				return;

			// FindRecursiveChild may yield null when the control contains no ScrollViewer; the
			// null-conditional call below then does nothing.
			var scrollViewer = element.FindRecursiveChild<ScrollViewer>();

			scrollViewer?.ScrollToLeftEnd();
		}

		public static void ScrollToRightEnd(this ItemsControl element)
		{
			if (element == null)
				return;

			var scrollViewer = element.FindRecursiveChild<ScrollViewer>();

			scrollViewer?.ScrollToRightEnd();
		}

		public static void ScrollToTop(this ItemsControl element)
		{
			if (element == null)
				return;

			var scrollViewer = element.FindRecursiveChild<ScrollViewer>();

			scrollViewer?.ScrollToTop();
		}

		public static void ScrollToBottom(this ItemsControl element)
		{
			if (element == null)
				return;

			var scrollViewer = element.FindRecursiveChild<ScrollViewer>();

			scrollViewer?.ScrollToBottom();
		}
	}
}
