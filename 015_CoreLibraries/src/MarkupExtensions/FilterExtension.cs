/*
 * A XAML markup extension whose value is a FilterEventHandler. The handler accepts an item only if
 * every IFilter in Filters accepts it. PropertyFilter is one such filter: it takes a property
 * value, a method result or the item itself and compares it with Value using the chosen Operation.
 * Entries that are not IFilter are skipped, so an empty list accepts every item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CoreLibraries.MarkupExtensions
{
	/// <summary>
	/// Makes Filters the content property, so filters can be written as child elements.
	/// </summary>
	[ContentProperty("Filters")]
	public class FilterExtension : MarkupExtension
	{
		public IList Filters
		{
			get { return this._filters; }
		}

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			// The handler reads Filters each time it runs, so filters added after ProvideValue
			// still apply.
			return new FilterEventHandler((s, e) =>
			{
				foreach (object obj in this.Filters)
				{
					// The first filter that rejects the item stops the loop.
					if (obj is IFilter filter && filter.Filter(e.Item) == false)
					{
						e.Accepted = false;
						return;
					}
				}

				e.Accepted = true;
			});
		}

		private readonly List<object> _filters = new List<object>();
	}

	public class PropertyFilter : DependencyObject, IFilter
	{
		public static readonly DependencyProperty PropertyNameProperty =
			DependencyProperty.Register("PropertyName", typeof(string), typeof(PropertyFilter),
				new UIPropertyMetadata(null));

		public static readonly DependencyProperty MethodNameProperty =
			DependencyProperty.Register("MethodName", typeof(string), typeof(PropertyFilter),
				new UIPropertyMetadata(null));

		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register("Value", typeof(object), typeof(PropertyFilter),
				new UIPropertyMetadata(null));

		public static readonly DependencyProperty OperationProperty =
			DependencyProperty.Register("Operation", typeof(FilterOperation), typeof(PropertyFilter),
				new UIPropertyMetadata(FilterOperation.Equal));

		public string PropertyName
		{
			get { return (string)GetValue(PropertyNameProperty); }
			set { SetValue(PropertyNameProperty, value); }
		}

		public string MethodName
		{
			get { return (string)GetValue(MethodNameProperty); }
			set { SetValue(MethodNameProperty, value); }
		}

		public object Value
		{
			get { return GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		public FilterOperation Operation
		{
			get { return (FilterOperation)GetValue(OperationProperty); }
			set { SetValue(OperationProperty, value); }
		}

		/// <summary>
		/// The compared value comes from PropertyName if it is set, else from MethodName as a
		/// parameterless instance call, else from the item itself. A missing property or method, or
		/// a null value, rejects the item under every Operation, including NotEqual.
		/// </summary>
		public bool Filter(object item)
		{
			object obj = null;

			if (string.IsNullOrEmpty(PropertyName) == false)
				obj = item.GetType().GetProperty(PropertyName)?.GetValue(item, null);

			else if (string.IsNullOrEmpty(MethodName) == false)
				obj = item.GetType().GetMethod(MethodName)?.Invoke(item, null);

			else
				obj = item;


			if (obj == null)
				return false;


			if (Operation == FilterOperation.Equal || Operation == FilterOperation.NotEqual)
			{
				var isEqual = false;

				// When both sides are Types, equality means assignability: obj typeof(Button) with
				// Value typeof(Control) counts as equal.
				if (obj is Type type && Value is Type type1)
				{
					isEqual = type1.IsAssignableFrom(type);
				}

				else
				{
					// Value is converted to obj's runtime type before the object.Equals
					// comparison.
					var val = CoreLibraries.Common.Converter.ChangeType(Value, obj.GetType());
					isEqual = object.Equals(obj, val);
				}

				if (Operation == FilterOperation.NotEqual)
					return isEqual == false;

				return isEqual;
			}

			else if (Operation == FilterOperation.GreaterThan)
			{
				return CoreLibraries.Common.Converter.ToDouble(obj) > CoreLibraries.Common.Converter.ToDouble(Value);
			}

			else if (Operation == FilterOperation.GreaterOrEqualThat)
			{
				return CoreLibraries.Common.Converter.ToDouble(obj) >= CoreLibraries.Common.Converter.ToDouble(Value);
			}

			else if (Operation == FilterOperation.LessThat)
			{
				return CoreLibraries.Common.Converter.ToDouble(obj) < CoreLibraries.Common.Converter.ToDouble(Value);
			}

			else if (Operation == FilterOperation.LessOrEqualThat)
			{
				return CoreLibraries.Common.Converter.ToDouble(obj) <= CoreLibraries.Common.Converter.ToDouble(Value);
			}

			// Any other Operation value rejects the item.
			return false;
		}
	}
}
