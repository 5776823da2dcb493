// Stand-in for Microsoft.Xaml.Behaviors.Wpf: a trigger attached to an element of type T that runs its actions.
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerBase<T> : DependencyObject where T : DependencyObject
    {
        public T AssociatedObject { get; private set; }

        /// <summary>
        /// Actions added after Attach get no associated object here, unlike the library, which
        /// attaches them.
        /// </summary>
        public Collection<TriggerAction> Actions { get; } = new Collection<TriggerAction>();

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == AssociatedObject)
            {
                return;
            }
            if (AssociatedObject != null)
            {
                throw new InvalidOperationException("The trigger is already attached to another object.");
            }
            AssociatedObject = (T)dependencyObject;
            foreach (var action in Actions)
            {
                action.AssociatedObject = AssociatedObject;
            }
            OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null)
            {
                return;
            }
            OnDetaching();
            foreach (var action in Actions)
            {
                action.AssociatedObject = null;
            }
            AssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected void InvokeActions(object parameter)
        {
            foreach (var action in Actions)
            {
                action.Invoke(parameter);
            }
        }
    }
}
