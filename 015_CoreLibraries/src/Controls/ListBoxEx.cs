/*
 * Replaces the ListBox's click-driven selection with gesture handling and mirrors selection into a
 * bindable Selected list. Preview handlers mark most mouse presses as handled, so the base class
 * never selects on click. Tap then sets or toggles IsSelected on the item under the gesture and
 * raises item-level routed events plus matching CLR events. Selected flows both ways: assigning it
 * sets IsSelected on realized containers, and SelectionChanged writes a fresh list back. After
 * item containers are generated, a 50 ms debounced task reapplies Selected to the new containers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using CoreLibraries.Common;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public class ListBoxEx : ListBox, IDraggableControl
	{
		#region Static Members

		/// <summary>
		/// Holds the selected item contents, not containers. Each change writes a new list instance
		/// rather than editing the old one.
		/// </summary>
		public static readonly DependencyProperty SelectedProperty = DependencyProperty.Register(
			"Selected",
			typeof(IList),
			typeof(ListBoxEx),
			new PropertyMetadata(default, OnSelectedChanged)
		);

		
		/// <summary>
		/// Direct routing means the event is raised on the ListBoxItem itself, and only handlers
		/// attached to that item run.
		/// </summary>
		public static readonly RoutedEvent ItemTapEvent = EventManager.RegisterRoutedEvent(
			"ItemTap",
			RoutingStrategy.Direct,
			typeof(TapRoutedEventHandler),
			typeof(ListBoxEx)
		);

		public static readonly RoutedEvent ItemDoubleTapEvent = EventManager.RegisterRoutedEvent(
			"ItemDoubleTap",
			RoutingStrategy.Direct,
			typeof(TapRoutedEventHandler),
			typeof(ListBoxEx)
		);

		public static readonly RoutedEvent ItemHoldEvent = EventManager.RegisterRoutedEvent(
			"ItemHold",
			RoutingStrategy.Direct,
			typeof(TapRoutedEventHandler),
			typeof(ListBoxEx)
		);

		#endregion



		#region Fileds

		/// <summary>
		/// Cancels a pending selection reapply when the generator status changes again before the
		/// 50 ms delay ends.
		/// </summary>
		private CancellationTokenSource? containerGeneratorCTS;
        #endregion



		#region Properties

		public IList? Selected
		{
			get { return (IList?)GetValue(SelectedProperty); }
			set { SetValue(SelectedProperty, value); }
		}
		private static void OnSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as ListBoxEx)?.UpdateSelections();
		}
		#endregion



		#region Events

        #region Tap

        /// <summary>
        /// Fires after ItemTapEvent for the same item, with that item as the parameter.
        /// </summary>
        public event ParamEventHandler<ListBoxItem> ListBoxItemTap;

        /// <summary>
        /// The static Add and Remove pair lets XAML attach ItemTap as an attached event on item
        /// elements.
        /// </summary>
        public static void AddItemTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            (d as FrameworkElement)?.AddHandler(ItemTapEvent, handler);
        }

        public static void RemoveItemTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            (d as FrameworkElement)?.RemoveHandler(ItemTapEvent, handler);
        }
        #endregion

        #region DoubleTap

        public event ParamEventHandler<ListBoxItem> ListBoxItemDoubleTap;

        public static void AddItemDoubleTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            (d as FrameworkElement)?.AddHandler(ItemDoubleTapEvent, handler);
        }

        public static void RemoveItemDoubleTapHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            (d as FrameworkElement)?.RemoveHandler(ItemDoubleTapEvent, handler);
        }
        #endregion

        #region Hold

        public event ParamEventHandler<ListBoxItem> ListBoxItemHold;

        public static void AddItemHoldHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            (d as FrameworkElement)?.AddHandler(ItemHoldEvent, handler);
        }

        public static void RemoveItemHoldHandler(DependencyObject d, TapRoutedEventHandler handler)
        {
            (d as FrameworkElement)?.RemoveHandler(ItemHoldEvent, handler);
        }

        #endregion
        #endregion



        public ListBoxEx()
		{
            // Tap, double tap and hold all come from the Gesture helper rather than from ListBox
            // mouse handling.
            Gesture.SetIsTapEnabled(this, true);
            Gesture.AddTapHandler(this, Tap);
            Gesture.AddDoubleTapHandler(this, DoubleTap);
            Gesture.AddHoldHandler(this, Hold);

            // Lets selection be reapplied after virtualization or an Items change creates new
            // containers.
            ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;

            PreviewMouseLeftButtonDown += Control_PreviewMouseLeftButtonDown;
            PreviewMouseRightButtonDown += Control_PreviewMouseRightButtonDown;
        }


        #region Handle underlying events
        private void Control_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-button presses never reach the list or its items.
            e.Handled = true;
        }

        protected void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Left presses are swallowed unless they are real mouse presses inside a ScrollBar.
            // Scrolling by mouse keeps working, while selection happens only through Tap.
            if (e.IsMousePromotedFromTouch() || !e.IsInside<ScrollBar>())
            {
                e.Handled = true;
            }
        }


        private void Tap(object sender, TapRoutedEventArgs e)
        {
            // Focus is taken only when the control allows it, so keyboard focus follows a tap.
            if (this.Focusable)
            {
                this.Focus();
            }

            var items = GetVisibleListBoxItems();
            if (e.OriginalSource is DependencyObject dependencyObject)
            {
                // Only ancestors among this list's visible items count, so an item of a nested
                // list whose content is not in this list's Items is skipped.
                if (dependencyObject.FindRecursiveParent((ListBoxItem el) => items.Contains(el)) is ListBoxItem listBoxItem)
                {
                    // In Single mode a tap always selects. In other modes it toggles, so tapping a
                    // selected item deselects it.
                    listBoxItem.IsSelected = SelectionMode == SelectionMode.Single || !listBoxItem.IsSelected;
                    listBoxItem.RaiseEvent(new TapRoutedEventArgs(e.Id, e.ScreenPoint, ItemTapEvent, e.Source));
                    this.ListBoxItemTap?.Invoke(this, new ParamEventArgs<ListBoxItem>(listBoxItem));
                }
            }
        }

        private void DoubleTap(object sender, TapRoutedEventArgs e)
        {
            var items = GetVisibleListBoxItems();
            if (e.OriginalSource is DependencyObject dependencyObject)
            {
                if (dependencyObject.FindRecursiveParent((ListBoxItem el) => items.Contains(el)) is ListBoxItem listBoxItem)
                {
                    listBoxItem.RaiseEvent(new TapRoutedEventArgs(e.Id, e.ScreenPoint, ItemDoubleTapEvent, e.Source));
                    this.ListBoxItemDoubleTap?.Invoke(this, new ParamEventArgs<ListBoxItem>(listBoxItem));
                }
            }
        }

        private void Hold(object sender, TapRoutedEventArgs e)
        {
            var items = GetVisibleListBoxItems();
            if (e.OriginalSource is DependencyObject dependencyObject)
            {
                if (dependencyObject.FindRecursiveParent((ListBoxItem el) => items.Contains(el)) is ListBoxItem listBoxItem)
                {
                    listBoxItem.RaiseEvent(new TapRoutedEventArgs(e.Id, e.ScreenPoint, ItemHoldEvent, e.Source));
                    this.ListBoxItemHold?.Invoke(this, new ParamEventArgs<ListBoxItem>(listBoxItem));
                }
            }
        }
        #endregion


        #region Api

        /// <summary>
        /// Applies Selected to the realized containers and re-subscribes to SelectionChanged.
        /// </summary>
        private void UpdateSelections()
        {
            // Does nothing before load, and in single mode only attaches the selection handler; the
            // container generator callback runs it again once items exist.
            if (!IsLoaded)
                return;

            if (SelectionMode == SelectionMode.Single)
            {
                // Removing the handler before adding it keeps exactly one subscription, however
                // often this runs.
                SelectionChanged -= Control_SelectionChanged;
                SelectionChanged += Control_SelectionChanged;
                return;
            }

            // Detached while the loop sets IsSelected; otherwise each change would write Selected
            // back and start this method again mid-loop.
            SelectionChanged -= Control_SelectionChanged;

            foreach (var listBoxItem in GetVisibleListBoxItems())
            {
                // A container is selected only if its content is in Selected. A null Selected
                // clears every visible container.
                if (Selected == null || !Selected.Contains(listBoxItem.Content))
                {
                    listBoxItem.IsSelected = false;
                }
                else
                {
                    listBoxItem.IsSelected = true;
                }
            }

            SelectionChanged += Control_SelectionChanged;
        }

        private void Control_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new list instance counts as a property change, which calls UpdateSelections again
            // with the handler detached.
            Selected = SelectedItems.Cast<object>().ToList();
        }


        private void ItemContainerGenerator_StatusChanged(object? s, EventArgs e)
        {
            // Any earlier pending reapply is cancelled on every status change, so only the last
            // ContainersGenerated within 50 ms runs.
            containerGeneratorCTS?.TryCancel();
            containerGeneratorCTS?.Dispose();
            containerGeneratorCTS = null;

            if (((ItemContainerGenerator)s!).Status == GeneratorStatus.ContainersGenerated)
            {
                containerGeneratorCTS = new();
                CancellationToken token = containerGeneratorCTS.Token;
                // The continuation runs even when the delay is cancelled, hence the token check.
                // It runs on the UI context, so UpdateSelections touches the containers on the
                // dispatcher thread.
                Task.Delay(50, token).ContinueWith(delegate (Task t)
                {
                    if (!token.IsCancellationRequested)
                    {
                        UpdateSelections();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }


        private IEnumerable<ListBoxItem> GetVisibleListBoxItems()
        {
            if (Items == null || Items.Count <= 0)
            {
                return Enumerable.Empty<ListBoxItem>();
            }

            // Searches the visual tree to depth 10 for containers whose content is in Items;
            // unrealized items are not included.
            return this.FindRecursiveChilds((ListBoxItem item) => Items.Contains(item.Content), 10);
        }
        #endregion

        public bool CanDrag()
        {
            // The list can be dragged only when it has no ScrollViewer or its ScrollViewer has
            // nothing to scroll, so drags that scroll the list are not taken for moves.
            var sv = this.FindRecursiveChild<ScrollViewer>();
            if (sv == null)
                return true;
            return !sv.IsScrollable();
        }
    }
}
