/*
 * Extends Grid with two read-only dependency properties, HasChildren and ChildrenCount, that
 * follow the number of non-null entries in Children, so styles and bindings can react to an empty
 * or filled grid. Both are recomputed from scratch whenever the visual children change.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CoreLibraries.Controls
{
    public class GridEx : Grid
    {
        /// <summary>
        /// Defaults to false, which matches a grid created with no children.
        /// </summary>
        public static readonly DependencyPropertyKey HasChildrenPropertyKey = DependencyProperty.RegisterReadOnly(nameof(HasChildren), typeof(bool), typeof(GridEx), new PropertyMetadata(false));
        public static readonly DependencyProperty HasChildrenProperty = HasChildrenPropertyKey.DependencyProperty;
        public bool HasChildren
        {
            get { return (bool)GetValue(HasChildrenProperty); }
            private set { SetValue(HasChildrenPropertyKey, value); }
        }

        /// <summary>
        /// Defaults to 0. It is always written together with HasChildren, so HasChildren is true
        /// exactly when this is above 0.
        /// </summary>
        public static readonly DependencyPropertyKey ChildrenCountPropertyKey = DependencyProperty.RegisterReadOnly(nameof(ChildrenCount), typeof(int), typeof(GridEx), new PropertyMetadata(0));
        public static readonly DependencyProperty ChildrenCountProperty = ChildrenCountPropertyKey.DependencyProperty;
        public int ChildrenCount
        {
            get { return (int)GetValue(ChildrenCountProperty); }
            private set { SetValue(ChildrenCountPropertyKey, value); }
        }

        /// <summary>
        /// Recounts Children on every visual add or remove instead of adding or subtracting 1, so
        /// the values cannot drift. Null entries are filtered out before counting.
        /// </summary>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);

            var children = Children.Cast<DependencyObject>().Where(el => el != null).ToList();
            HasChildren = children.Count > 0;
            ChildrenCount = children.Count;
        }
    }
}
