using System;
using System.Windows;
using System.Windows.Data;

namespace CoreLibraries.Extensions
{
	/// <summary>
	/// Calls back on every change of a dependency property of a source object, through a one-way
	/// binding; disposing it removes the binding.
	/// </summary>
	public class DependencyPropertyListener : DependencyObject, IDisposable
	{
		private static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(DependencyPropertyListener), new PropertyMetadata(null, OnValueChanged));

		private readonly DependencyProperty property;
		private readonly Action<DependencyPropertyChangedEventArgs> onChanged;
		private bool listening;

		public DependencyPropertyListener(DependencyObject source, DependencyProperty property, Action<DependencyPropertyChangedEventArgs> onChanged)
		{
			this.property = property;
			this.onChanged = onChanged;
			BindingOperations.SetBinding(this, ValueProperty, new Binding { Source = source, Path = new PropertyPath(property), Mode = BindingMode.OneWay });
			listening = true;
		}

		public void Dispose()
		{
			listening = false;
			BindingOperations.ClearBinding(this, ValueProperty);
		}

		private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var listener = (DependencyPropertyListener)d;
			if (listener.listening)
			{
				listener.onChanged?.Invoke(new DependencyPropertyChangedEventArgs(listener.property, e.OldValue, e.NewValue));
			}
		}
	}
}
