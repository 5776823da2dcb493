/*
 * Attached properties for ItemsControl. Two of them, when set true, subscribe to the Items
 * collection's change notifications and scroll newly added items into view; the third only stores
 * a Thickness. The undo step for each subscription is kept in a shared static dictionary keyed by
 * property name plus the control's unique ID. Setting a property again therefore first
 * unsubscribes the previous handlers, and setting it false leaves the control unsubscribed.
 * Entries are dropped on Unloaded only when IsDisposed reports the control as disposed.
 */
namespace CoreLibraries.Controls
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using CoreLibraries.Extensions;
    #endregion Using Directives

    public class ItemsControlUtils : DependencyObject
    {
        #region DependencyProperties

        /// <summary>
        /// Maps "PropertyName_ID" keys to the action that detaches that property's handlers. Its
        /// closures hold the control and its collection until the entry is removed.
        /// </summary>
        static Dictionary<string, Action> undoActions = new Dictionary<string, Action>();

        /// <summary>
        /// Takes the entry out of the dictionary and runs it, so the handlers are detached exactly
        /// once. An unknown key does nothing.
        /// </summary>
        private static void RemoveAction(string key)
        {
            Action undoAction;
            if (undoActions.TryRemove(key, out undoAction))
            {
                if (undoAction != null) undoAction();
            }
        }

        public static readonly DependencyProperty ScrollToBottomOnAddProperty =
            DependencyProperty.RegisterAttached(
                "ScrollToBottomOnAdd",
                typeof(bool),
                typeof(ItemsControlUtils),
                new UIPropertyMetadata(false, OnScrollToBottomOnAddChanged));

        public static bool GetScrollToBottomOnAdd(DependencyObject obj)
        {
            return (bool)obj.GetValue(ScrollToBottomOnAddProperty);
        }

        public static void SetScrollToBottomOnAdd(DependencyObject obj, bool value)
        {
            obj.SetValue(ScrollToBottomOnAddProperty, value);
        }

        public static void OnScrollToBottomOnAddChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            if (s is ItemsControl el)
            {
                if (el.Items is INotifyCollectionChanged collection)
                {
                    // The key combines the property name with the control's unique ID, so both
                    // properties can be active on the same control without replacing each other's
                    // entry.
                    string key = "ScrollToBottomOnAdd_" + ControlUtils.GetUniqueID(el).ToString();
                    // Runs before any new subscription, so toggling true twice does not stack two
                    // handlers, and a false value ends with nothing attached.
                    RemoveAction(key);
                    if ((bool)e.NewValue)
                    {
                        NotifyCollectionChangedEventHandler scrollToBottom = (sx, ex) =>
                        {
                            // Reacts only to changes that carry new items, so removals, moves and
                            // resets do not scroll. It scrolls the first ScrollViewer found below
                            // the control.
                            if (ex.NewItems?.Count > 0)
                                el?.FindRecursiveChild<ScrollViewer>()?.ScrollToBottom();
                        };

                        RoutedEventHandler unloaded = (sx, ex) =>
                        {
                            // A control that is merely unloaded, for example hidden and shown
                            // again, keeps its handlers. Cleanup happens only once IsDisposed is
                            // true.
                            if (el.IsDisposed())
                                RemoveAction(key);
                        };

                        collection.CollectionChanged += scrollToBottom;
                        el.Unloaded += unloaded;

                        // Stores the detach step under the key so that a later change or disposal
                        // can undo both subscriptions.
                        undoActions.AddOrUpdate(key, () =>
                        {
                            collection.CollectionChanged -= scrollToBottom;
                            el.Unloaded -= unloaded;
                        });
                    }
                }
            }
        }


        public static readonly DependencyProperty ScrollToNewItemOnAddProperty =
            DependencyProperty.RegisterAttached(
                "ScrollToNewItemOnAdd",
                typeof(bool),
                typeof(ItemsControlUtils),
                new UIPropertyMetadata(false, OnScrollToNewItemOnAddChanged));

        public static bool GetScrollToNewItemOnAdd(DependencyObject obj)
        {
            return (bool)obj.GetValue(ScrollToNewItemOnAddProperty);
        }

        public static void SetScrollToNewItemOnAdd(DependencyObject obj, bool value)
        {
            obj.SetValue(ScrollToNewItemOnAddProperty, value);
        }

        /// <summary>
        /// Works like ScrollToBottomOnAdd, but brings the first added item into view at its index
        /// instead of jumping to the end.
        /// </summary>
        public static void OnScrollToNewItemOnAddChanged(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            if (s is ItemsControl el)
            {
                if (el.Items is INotifyCollectionChanged collection)
                {
                    string key = "ScrollToNewItemOnAdd_" + ControlUtils.GetUniqueID(el).ToString();
                    RemoveAction(key);
                    if ((bool)e.NewValue)
                    {
                        NotifyCollectionChangedEventHandler scrollToItem = (sx, ex) =>
                        {
                            if (ex.NewItems?.Count > 0)
                            {
                                // A virtualizing panel may not have created a container for the
                                // new index yet. Asking the panel to bring index
                                // ex.NewStartingIndex into view, for example 5 after an insert at
                                // position 5, lets it create the container. Non-virtualizing
                                // panels fall back to calling BringIntoView on the existing
                                // container.
                                if (el?.FindRecursiveChild<ItemsPresenter>()?.FindRecursiveChild<Panel>() is VirtualizingPanel panel)
                                {
                                    panel.BringIndexIntoViewPublic(ex.NewStartingIndex);
                                }
                                else (el.ItemContainerGenerator.ContainerFromIndex(ex.NewStartingIndex) as FrameworkElement)?.BringIntoView();
                            }
                        };

                        RoutedEventHandler unloaded = (sx, ex) =>
                        {
                            if (el.IsDisposed())
                                RemoveAction(key);
                        };

                        collection.CollectionChanged += scrollToItem;
                        el.Unloaded += unloaded;

                        undoActions.AddOrUpdate(key, () =>
                        {
                            collection.CollectionChanged -= scrollToItem;
                            el.Unloaded -= unloaded;
                        }); ;
                    }
                }
            }
        }


        /// <summary>
        /// Registered without a change callback, so this class only stores the margin and applies
        /// it nowhere itself.
        /// </summary>
        public static readonly DependencyProperty ItemPanelMarginProperty =
         DependencyProperty.RegisterAttached("ItemPanelMargin", typeof(Thickness), typeof(ItemsControlUtils), new PropertyMetadata(new Thickness()));

        public static void SetItemPanelMargin(DependencyObject element, Thickness value)
        {
            element.SetValue(ItemPanelMarginProperty, value);
        }
        public static Thickness GetItemPanelMargin(DependencyObject element)
        {
            return (Thickness)element.GetValue(ItemPanelMarginProperty);
        }
        #endregion DependencyProperties
    }
}
