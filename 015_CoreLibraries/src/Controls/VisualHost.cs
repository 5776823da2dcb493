namespace CoreLibraries.Controls
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Provides a minimalistic container for displaying Visuals in the context of a parent element.
    /// </summary>
    public class VisualHost : UIElement
    {
        /// <summary>
        /// The Visual instance to render inside this host container.
        /// </summary>
        public Visual Visual { get; set; }

        /// <summary>
        /// Returns 1 if Visual is defined, else 0.
        /// </summary>
        protected override int VisualChildrenCount
        {
            // A VisualHost has at most one visual child: Visual, when it is set.
            get { return (this.Visual == null) ? 0 : 1; }
        }

        /// <summary>
        /// Return Visual.
        /// </summary>
        /// <param name="index">Must be zero.</param>
        /// <returns>The children</returns>
        protected override Visual GetVisualChild(int index)
        {
            // WPF asks only for indices below VisualChildrenCount, so index is not checked and
            // Visual is always returned.
            return this.Visual;
        }
    }
}
