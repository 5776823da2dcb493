/*
 * Runs this trigger's actions when a named event is raised on a source object, which is
 * SourceObject or, when that is null, the element the trigger is attached to. Subscription happens
 * on attach and again whenever SourceObject or EventName changes, and each new subscription first
 * removes the previous one through the stored removal delegate. Unloading the element detaches the
 * trigger, which unsubscribes.
 */
using System;
using System.Reflection;
using System.Windows;
using Microsoft.Xaml.Behaviors;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public class EventTrigger : TriggerBase<FrameworkElement>
    {
        public static readonly DependencyProperty SourceObjectProperty = DependencyProperty.Register(
    nameof(SourceObject),
    typeof(object),
    typeof(EventTrigger),
    new FrameworkPropertyMetadata(null, OnSourceObjectChanged));

        public static readonly DependencyProperty EventNameProperty = DependencyProperty.Register(
    nameof(EventName),
    typeof(string),
    typeof(EventTrigger),
    new FrameworkPropertyMetadata(null, OnSourceObjectChanged));

        /// <summary>
        /// Removes the handler added by the latest successful Register; null until an event has
        /// been found and subscribed.
        /// </summary>
        private Action unregisterAction;

        protected override void OnAttached()
        {
            base.OnAttached();

            Register();

            AssociatedObject.Unloaded += AssociatedObject_Unloaded;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            Unregister();
        }

        protected void AssociatedObject_Unloaded(object sender, EventArgs e)
        {
            // The handler removes itself before Detach so it cannot run again for this element;
            // Detach then reaches OnDetaching, which unsubscribes.
            AssociatedObject.Unloaded -= AssociatedObject_Unloaded;
            Detach();
        }

        public object SourceObject
        {
            get => GetValue(SourceObjectProperty);
            set => SetValue(SourceObjectProperty, value);
        }

        private static void OnSourceObjectChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs e) => (dpo as EventTrigger).Register();

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        private void Register()
        {
            object source = SourceObject ?? AssociatedObject;
            if (source == null || string.IsNullOrEmpty(EventName)) return;

            Unregister();

            Type type = source.GetType();
            // GetEvent matches public events by name only; when none matches, nothing is
            // subscribed, though the previous handler was already removed above.
            EventInfo eventInfo = type.GetEvent(EventName);
            if (eventInfo != null)
            {
                // Reflection finds the private parameterless OnMethod, and a lambda bound to this
                // instance is passed to CreateHandler to get a delegate that fits the event.
                Delegate handler = eventInfo.CreateHandler(Expression.Lambda<Action>(Expression.Call(Expression.Constant(this), typeof(EventTrigger).GetMethod("OnMethod", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null))));
                eventInfo.AddEventHandler(source, handler);
                unregisterAction = () => eventInfo.RemoveEventHandler(source, handler);
            }
        }

        private void Unregister()
        {
            unregisterAction?.Invoke();
        }

        void OnMethod()
        {
            // Events raised on another thread are passed synchronously to the dispatcher thread
            // before the actions run.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(OnMethod);
            }
            else
            {
                InvokeActions(null);
            }
        }
    }
}
