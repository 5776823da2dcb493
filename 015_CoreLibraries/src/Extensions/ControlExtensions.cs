/*
 * Extension helpers for WPF elements that search the visual and logical trees for typed ancestors
 * and descendants, report which touch and mouse devices are over an element, reorder an element's
 * Z-index among its Panel siblings, measure bounds relative to a window, and insert routed event
 * handlers at a chosen position by reflection. The tree searches share one pattern: a type match,
 * an optional predicate, and a maxRecursion budget that drops by one per level. The by-name
 * variants wrap them with a predicate on FrameworkElement.NameProperty. IsDisposed decides whether
 * GetBounds and GetTransformation2D do any work, and whether Unload removes from a Panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;

using CoreLibraries.Common;
using CoreLibraries.Controls;
using CoreLibraries.Input;
using CoreLibraries.Extensions;

using MetadataExtractor;
using Control = System.Windows.Controls.Control;

namespace CoreLibraries.Extensions
{
	public static class ControlExtensions
	{
		/// <summary>
		/// Includes IgnoreCase, so every GetField and GetProperty lookup using these flags matches
		/// member names regardless of case, across instance, static and non-public members.
		/// </summary>
		private const BindingFlags AllBindingFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;

		/// <summary>
		/// IsMouseOver is declared separately on the three input element base types, so each is
		/// tested in turn; any other DependencyObject reports false.
		/// </summary>
		private static bool IsMouseOver(this DependencyObject element)
		{
			if (element is UIElement)
				return ((UIElement)element).IsMouseOver;
			else if (element is UIElement3D)
				return ((UIElement3D)element).IsMouseOver;
			else if (element is ContentElement)
				return ((ContentElement)element).IsMouseOver;
			return false;
		}

		/// <summary>
		/// Returns an empty sequence instead of null for other object types, so callers can
		/// enumerate the result directly.
		/// </summary>
		public static IEnumerable<TouchDevice> GetTouchesOver(this DependencyObject element)
		{
			if (element is UIElement)
				return ((UIElement)element).TouchesOver;
			else if (element is UIElement3D)
				return ((UIElement3D)element).TouchesOver;
			else if (element is ContentElement)
				return ((ContentElement)element).TouchesOver;
			return Enumerable.Empty<TouchDevice>();
		}

		/// <summary>
		/// Lazily yields every touch over the element first, then the primary mouse if it is over
		/// the element. With excludeMouseIfPromoted, the mouse is left out when a primary
		/// NativePointerDevice is over the element or its window, or when the mouse's reflected
		/// StylusDevice property is non-null. Objects that are not input elements yield nothing.
		/// </summary>
		public static IEnumerable<InputDevice> GetInputDevicesOver(this DependencyObject element, bool excludeMouseIfPromoted = false)
		{
			if (element is UIElement || element is UIElement3D || element is ContentElement)
			{
				// Stays true once any yielded touch is a primary NativePointerDevice; it is never
				// reset within the loop.
				bool isPrimaryMouseDevice = false;

				foreach (TouchDevice device in element.GetTouchesOver())
				{
					yield return device;

					if (!isPrimaryMouseDevice && device is NativePointerDevice)
						isPrimaryMouseDevice = ((NativePointerDevice)device).IsPrimary;
				}

				if (element.IsMouseOver())
				{
					if (!excludeMouseIfPromoted)
						yield return Mouse.PrimaryDevice;
					else if (isPrimaryMouseDevice)
						yield break;
					else
					{
						// A primary pointer can be over the window without being over this
						// element, so the window's touches are checked too; a null window or null
						// TouchesOver gives false through the == true comparison.
						Window window = Window.GetWindow(element);
						isPrimaryMouseDevice = (window == null ? false : window.TouchesOver?.Any(d => d is NativePointerDevice && ((NativePointerDevice)d).IsPrimary) == true);

						if (isPrimaryMouseDevice)
							yield break;
						else if (Mouse.PrimaryDevice.GetType().GetProperty("StylusDevice", AllBindingFlags)?.GetValue(Mouse.PrimaryDevice) == null)
							yield return Mouse.PrimaryDevice;
					}
				}
			}
		}

		/// <summary>
		/// Touch devices always pass; the mouse passes only while its left button is down, so a
		/// hovering mouse is filtered out.
		/// </summary>
		public static IEnumerable<InputDevice> GetActiveInputDevices(this DependencyObject element, bool excludeMouseIfPromoted = false)
		{
			return GetInputDevicesOver(element, excludeMouseIfPromoted).Where(d => !(d is MouseDevice) || ((MouseDevice)d).LeftButton == MouseButtonState.Pressed);
		}

		/// <summary>
		/// Walks visual parents starting at the child itself until it finds a T with ClipToBounds
		/// set. If none is found, it falls back to the first T in a depth-first search of the
		/// window, whatever its ClipToBounds value.
		/// </summary>
		public static T GetClipParent<T>(this DependencyObject child) where T : DependencyObject
		{
			var parent = child;
			while (parent != null && !((parent is T) && ((FrameworkElement)parent).ClipToBounds))
				parent = VisualTreeHelper.GetParent(parent);

			if (parent != null && parent is T)
				return (T)parent;
			else
			{
				var currentWindow = Window.GetWindow(child);
				return currentWindow == null ? null : FindRecursiveChild<T>(currentWindow);
			}
		}

		/// <summary>
		/// Moves up through the visual parent and falls back to the logical parent when the visual
		/// one is null or throws. includeSelf only affects the first call, because the recursive
		/// call leaves it false. maxRecursion counts extra levels: 0 checks just the immediate
		/// parent, or just the child itself when includeSelf is set.
		/// </summary>
		public static T FindRecursiveParent<T>(this DependencyObject child, Func<T, bool> func = null, bool includeSelf = false, int maxRecursion = int.MaxValue) where T : DependencyObject
		{
			if (child == null) return null;

			// Get parent
			var parent = includeSelf ? child : TryGetVisualParent(child) ?? TryGetLogicalParent(child);
			if (parent != null)
			{
				if (parent is T)
					if (func == null || func((T)parent))
						return (T)parent;

				if (maxRecursion >= 1)
				{
					var typedParent = FindRecursiveParent<T>(parent, func, maxRecursion: maxRecursion - 1);
					if (typedParent != null) return typedParent;
				}
			}
			return default;
		}

		/// <summary>
		/// An empty or null name returns null without walking the tree.
		/// </summary>
		public static T FindRecursiveParentByName<T>(this DependencyObject child, string name, bool includeSelf = false, int maxRecursion = int.MaxValue) where T : DependencyObject
		{
			if (child == null || string.IsNullOrEmpty(name)) return null;

			return FindRecursiveParent<T>(child, c => object.Equals(name, c.GetValue(FrameworkElement.NameProperty)), includeSelf, maxRecursion);
		}

		public static T FindRecursiveChildByName<T>(this DependencyObject parent, string name, bool includeSelf = false, int maxRecursion = int.MaxValue) where T : DependencyObject
		{
			if (parent == null || string.IsNullOrEmpty(name)) return null;

			return FindRecursiveChild<T>(parent, c => object.Equals(name, c.GetValue(FrameworkElement.NameProperty)), includeSelf, maxRecursion);
		}

		/// <summary>
		/// Preorder depth-first search: each child is tested before its own subtree, and a later
		/// sibling only after the earlier sibling's whole subtree. The result is the first match in
		/// that order, not the shallowest one. maxRecursion 0 inspects direct children only.
		/// </summary>
		public static T FindRecursiveChild<T>(this DependencyObject parent, Func<T, bool> func = null, bool includeSelf = false, int maxRecursion = int.MaxValue) where T : DependencyObject
		{
			if (parent == null) return null;

			if (includeSelf && parent is T)
				if (func == null || func((T)parent))
					return (T)parent;

			int childsCount = VisualTreeHelper.GetChildrenCount(parent);
			if (childsCount > 0)
				for (int i = 0; i <= childsCount - 1; i++)
				{
					var childObject = VisualTreeHelper.GetChild(parent, i);
					if (childObject is T)
						if (func == null || func((T)childObject))
							return (T)childObject;

					if (maxRecursion >= 1)
					{
						T typedChildObject = FindRecursiveChild<T>(childObject, func, maxRecursion: maxRecursion - 1);
						if (typedChildObject != null) return typedChildObject;
					}
				}
			return default;
		}

		/// <summary>
		/// Yields every match in the same preorder; a matching element's descendants are still
		/// searched, so nested matches all appear.
		/// </summary>
		public static IEnumerable<T> FindRecursiveChilds<T>(this DependencyObject parent, Func<T, bool> func = null, int maxRecursion = int.MaxValue) where T : DependencyObject
		{
			if (parent == null) yield break;

			int childsCount = VisualTreeHelper.GetChildrenCount(parent);
			if (childsCount > 0)
				for (int i = 0; i <= childsCount - 1; i++)
				{
					var childObject = VisualTreeHelper.GetChild(parent, i);
					if (childObject is T)
						if (func == null || func((T)childObject))
							yield return (T)childObject;

					if (maxRecursion >= 1)
						foreach (T item in FindRecursiveChilds<T>(childObject, func, maxRecursion: maxRecursion - 1))
							yield return item;
				}
		}

		/// <summary>
		/// VisualTreeHelper.GetParent throws for objects that are not Visual or Visual3D; any
		/// exception becomes null here, so callers can fall back to the logical tree.
		/// </summary>
		public static DependencyObject TryGetVisualParent(DependencyObject child)
		{
			try
			{
				return VisualTreeHelper.GetParent(child);
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Any exception becomes null, which ends the upward walk in FindRecursiveParent.
		/// </summary>
		public static DependencyObject TryGetLogicalParent(DependencyObject child)
		{
			try
			{
				return LogicalTreeHelper.GetParent(child);
			}
			catch { }
			return null;
		}

		public static T FindRecursiveLogicalChildByName<T>(this DependencyObject parent, string name, int maxRecursion = int.MaxValue) where T : DependencyObject
		{
			if (parent == null || string.IsNullOrEmpty(name)) return null;

			return FindRecursiveLogicalChild<T>(parent, c => object.Equals(name, c.GetValue(FrameworkElement.NameProperty)), maxRecursion);
		}

		/// <summary>
		/// Logical children can include plain objects such as strings; those are skipped along with
		/// anything beneath them. includeSelf is the last parameter here, unlike in the visual
		/// variant.
		/// </summary>
		public static T FindRecursiveLogicalChild<T>(this DependencyObject parent, Func<T, bool> func = null, int maxRecursion = int.MaxValue, bool includeSelf = false) where T : DependencyObject
		{
			if (parent == null) return null;

			if (includeSelf && parent is T)
				if (func == null || func((T)parent))
					return (T)parent;

			foreach (var childObject in LogicalTreeHelper.GetChildren(parent))
			{
				if (childObject is DependencyObject)
				{
					if (childObject is T)
						if (func == null || func((T)childObject))
							return (T)childObject;

					if (maxRecursion >= 1)
					{
						T typedChildObject = FindRecursiveLogicalChild<T>(childObject as DependencyObject, func, maxRecursion: maxRecursion - 1);
						if (typedChildObject != null) return typedChildObject;
					}
				}
			}
			return default;
		}

		public static IEnumerable<T> FindRecursiveLogicalChilds<T>(this DependencyObject parent, Func<T, bool> func = null, int maxRecursion = int.MaxValue) where T : DependencyObject
		{
			if (parent == null) yield break;

			foreach (var childObject in LogicalTreeHelper.GetChildren(parent))
			{
				if (childObject is DependencyObject)
				{
					if (childObject is T)
						if (func == null || func((T)childObject))
							yield return (T)childObject;

					if (maxRecursion >= 1)
						foreach (T item in FindRecursiveLogicalChilds<T>(childObject as DependencyObject, func, maxRecursion: maxRecursion - 1))
							yield return item;
				}
			}
		}

		public static int SwapToFront(this FrameworkElement element)
		{
			// The direct Panel parent, visual or logical, supplies the siblings; the sort is
			// re-run by each enumeration below.
			var panel = FindRecursiveParent<Panel>(element, maxRecursion: 0);
			// Without a Panel parent nothing changes, and the current Z-index is returned.
			if (panel == null) return Panel.GetZIndex(element);
			var children = panel.Children.OfType<UIElement>().OrderByDescending(child => Panel.GetZIndex(child));

			int zIndex = 0;
			// Example: siblings at Z 0, 2 and 5 with the element at 2 gives 6. If the element
			// alone holds 5, it is returned unchanged; if it ties with another sibling at 5, it
			// becomes 6.
			UIElement maxElement = children.First();
			if (maxElement == element)
			{
				zIndex = Panel.GetZIndex(maxElement);

				if (children.Any(child => zIndex == Panel.GetZIndex(child) && child != element))
					zIndex += 1;
				else
					return zIndex;
			}
			else
				zIndex = Panel.GetZIndex(maxElement) + 1;

			Panel.SetZIndex(element, zIndex);
			return zIndex;
		}

		/// <summary>
		/// Mirror of SwapToFront. With siblings at 0, 2 and 5 and the element at 5, it becomes -1,
		/// so Z-indexes can go negative.
		/// </summary>
		public static int SwapToBack(this FrameworkElement element)
		{
			var panel = FindRecursiveParent<Panel>(element, maxRecursion: 0);
			if (panel == null) return Panel.GetZIndex(element);
			var children = panel.Children.OfType<UIElement>().OrderBy(child => Panel.GetZIndex(child));

			int zIndex = 0;
			UIElement minElement = children.First();
			if (minElement == element)
			{
				zIndex = Panel.GetZIndex(minElement);

				if (children.Any(child => zIndex == Panel.GetZIndex(child) && child != element))
					zIndex -= 1;
				else
					return zIndex;
			}
			else
				zIndex = Panel.GetZIndex(minElement) - 1;

			Panel.SetZIndex(element, zIndex);
			return zIndex;
		}

		/// <summary>
		/// Counts as disposed when null, not attached to a PresentationSource, not inside a Window,
		/// or when that window's source is disposed. For non-window elements it recurses once onto
		/// the hosting Window, and any exception counts as disposed.
		/// </summary>
		public static bool IsDisposed(this Visual element)
		{
			if (element == null) return true;
			try
			{
				PresentationSource source = PresentationSource.FromVisual(element);
				if (source == null) return true;

				if (element is Window) return source.IsDisposed;

				Window window = Window.GetWindow(element);
				if (window == null) return true;

				return IsDisposed(window);
			}
			catch
			{
				return true;
			}
		}

		public static Rect GetBounds(this FrameworkElement element, Visual relativeTo = null)
		{
			try
			{
				// Every failure path returns default(Rect), which is zero-sized at the origin and
				// not Rect.Empty.
				if (IsDisposed(element)) return default;

				if (relativeTo == null)
					relativeTo = Window.GetWindow(element);
				if (relativeTo == null) return default;

				var size = element.RenderSize;
				// Before layout, RenderSize is zero, so the declared Width and Height are used
				// instead.
				if (size.IsEmpty || size.Height <= 0 || size.Width <= 0)
					size = new Size(element.Width, element.Height);
				var bounds = new Rect(size);

				// TransformBounds returns the axis-aligned box of the transformed rectangle; a
				// 100x50 element rotated 90 degrees gives a 50x100 box.
				return element.TransformToVisual(relativeTo).TransformBounds(bounds);
			}
			catch { }
			return default;
		}

		public static Transformation2D GetTransformation2D(this FrameworkElement element, FrameworkElement relativeTo = null)
		{
			try
			{
				if (IsDisposed(element)) return null;

				if (relativeTo == null)
					relativeTo = Window.GetWindow(element);
				if (relativeTo == null) return null;

				// TransformToVisual returns a GeneralTransform. The cast to Transform throws when
				// no affine form is available, and the catch then returns null.
				return (Transformation2D)((Transform)element.TransformToVisual(relativeTo)).Value;
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Reads this element's own handlers for the routed event, removes them all, inserts the
		/// new delegate into the list and re-adds everything in list order. A negative position
		/// counts from the end: -1 with three handlers gives index 2, just before the last.
		/// Positions past the end are clamped to append. Existing handlers keep their
		/// handledEventsToo flag, but the new one always gets false.
		/// </summary>
		public static bool InsertRouteEventHandler(this UIElement element, string eventName, Delegate action, int position = 0)
		{
			if (element == null || action == null || string.IsNullOrEmpty(eventName)) return false;

			var eventField = element.GetEventFields(eventName).FirstOrDefault();
			if (eventField == null) return false;

			// The event's static RoutedEvent field ignores the instance argument; a field of
			// another type gives null, and the method then returns false.
			var routedEvent = eventField.GetValue(element) as RoutedEvent;
			if (routedEvent != null)
			{
				var handlers = element.GetRoutedEventHandlers(routedEvent);
				var items = new List<object>();
				var handledToo = new List<bool>();

				if (handlers != null)
					foreach (RoutedEventHandlerInfo handlerInfo in handlers)
					{
						items.Add(handlerInfo.Handler);
						handledToo.Add(handlerInfo.InvokeHandledEventsToo);
						element.RemoveHandler(routedEvent, handlerInfo.Handler);
					}

				if (position < 0)
					position = Math.Max(0, items.Count + position);

				position = Math.Min(position, items.Count);
				items.Insert(position, action);
				handledToo.Insert(position, false);

				for (int i = 0; i < items.Count; i++)
					element.AddHandler(routedEvent, items[i] as Delegate, handledToo[i]);

				return true;
			}
			return false;
		}

		/// <summary>
		/// The event name is compared case-sensitively, but the field lookup inherits IgnoreCase.
		/// It tries the "&lt;Name&gt;Event" field first, then a field with the event's own name. A
		/// null or empty name yields nothing.
		/// </summary>
		public static IEnumerable<FieldInfo> GetEventFields(this UIElement element, string eventName = null)
		{
			if (element != null && !string.IsNullOrEmpty(eventName))
			{
				var type = element.GetType();
				foreach (var eventInfo in type.GetEvents(AllBindingFlags))
				{
					if (string.IsNullOrEmpty(eventName) || string.Equals(eventName, eventInfo.Name))
					{
						var field = eventInfo.DeclaringType.GetField($"{eventInfo.Name}Event", AllBindingFlags);
						if (field == null)
							field = eventInfo.DeclaringType.GetField(eventInfo.Name, AllBindingFlags);

						if (field != null)
							yield return field;
					}
				}
			}
		}

		/// <summary>
		/// Reads the non-public EventHandlersStore by reflection. It returns null when the element
		/// has no store, which InsertRouteEventHandler treats as having no handlers.
		/// </summary>
		public static RoutedEventHandlerInfo[] GetRoutedEventHandlers(this UIElement element, RoutedEvent re)
		{
			if (element != null && re != null)
			{
				var prop = element.GetType().GetProperty("EventHandlersStore", AllBindingFlags);
				if (prop != null)
				{
					var eventHandlersStore = prop.GetValue(element, null);
					if (eventHandlersStore != null)
						return eventHandlersStore.GetType().InvokeMember("GetRoutedEventHandlers", BindingFlags.InvokeMethod, null, eventHandlersStore, new object[] { re }) as RoutedEventHandlerInfo[];
				}
			}
			return null;
		}

		/// <summary>
		/// The point is in the element's own coordinate space. The filter lets the test enter every
		/// descendant, and the first visual hit stops it, so a hit on any descendant counts.
		/// </summary>
		public static bool IsPointOverElement(this Visual element, System.Windows.Point pointForElement)
		{
			if (element == null) return false;
			DependencyObject result = null;

			VisualTreeHelper.HitTest(element, target => HitTestFilterBehavior.Continue, (hit) =>
			{
				result = hit.VisualHit;
				return HitTestResultBehavior.Stop;
			}, new PointHitTestParameters(pointForElement));

			return result != null;
		}

		/// <summary>
		/// Round-trips the object through a XAML fragment string. Expression mode writes bindings
		/// as markup expressions rather than their current values, and the loaded result is a new
		/// object tree with no parent.
		/// </summary>
		public static T XamlClone<T>(T obj) where T : DependencyObject
		{
			if (obj == null) return null;

			StringBuilder xaml = new StringBuilder();
			XmlWriterSettings writerSettings = new XmlWriterSettings();
			writerSettings.Indent = true;
			writerSettings.ConformanceLevel = ConformanceLevel.Fragment;
			writerSettings.OmitXmlDeclaration = true;
			writerSettings.NamespaceHandling = NamespaceHandling.OmitDuplicates;

			var xmlWriter = XmlWriter.Create(xaml, writerSettings);
			XamlDesignerSerializationManager serializationManager = new XamlDesignerSerializationManager(xmlWriter);
			serializationManager.XamlWriterMode = XamlWriterMode.Expression;
			XamlWriter.Save(obj, serializationManager);

			var targetString = new StringReader(xaml.ToString());
			var targetReader = XmlReader.Create(targetString);
			return (T)XamlReader.Load(targetReader);
		}

		/// <summary>
		/// Detaches the element from its nearest FrameworkElement ancestor according to that
		/// ancestor's kind. A Panel ancestor that IsDisposed reports as disposed is left untouched,
		/// yet UpdateLayout still runs. For content of a templated ContentControl, the nearest
		/// visual ancestor is usually its ContentPresenter, so that is what gets cleared.
		/// </summary>
		public static void Unload(this FrameworkElement element)
		{
			if (element == null) return;

			var ownerElement = element.FindRecursiveParent<FrameworkElement>();
			if (ownerElement != null)
			{
				if (ownerElement is Panel && !ownerElement.IsDisposed())
					((Panel)ownerElement).Children.Remove(element);
				else if (ownerElement is ContentControl)
					((ContentControl)ownerElement).Content = null;
				else if (ownerElement is ContentPresenter)
					((ContentPresenter)ownerElement).Content = null;
				else if (ownerElement is Border)
					((Border)ownerElement).Child = null;

				ownerElement.UpdateLayout();
			}
		}

		/// <summary>
		/// The caller owns the returned IDisposable listener.
		/// </summary>
		public static IDisposable PropertyChanged(this DependencyObject source, DependencyProperty property, Action<DependencyPropertyChangedEventArgs> onChanged = null)
		{
			return new DependencyPropertyListener(source, property, onChanged);
		}

		/// <summary>
		/// The rectangle is anchored at the origin, so translation does not change the result. A
		/// scale of 2 turns 10x5 into 20x10, and rotation gives the size of the bounding box.
		/// </summary>
		public static Size TransformSize(this GeneralTransform transform, Size size)
		{
			return transform.TransformBounds(new Rect(0, 0, size.Width, size.Height)).Size;
		}
	}
}
