// Stand-in for Microsoft.Xaml.Behaviors.Wpf: an action a trigger runs.
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerAction : DependencyObject
    {
        public DependencyObject AssociatedObject { get; internal set; }

        protected internal abstract void Invoke(object parameter);
    }
}
