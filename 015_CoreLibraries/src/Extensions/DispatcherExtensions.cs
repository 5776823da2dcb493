/*
 * Runs delegates on a dispatcher's thread. When the caller already owns that thread, the delegate
 * is called directly; otherwise it is marshalled to the dispatcher. The Invoke variants block
 * until the work finishes. The BeginInvoke variants queue the work and return at once.
 */
using System;
using System.Windows.Threading;

namespace CoreLibraries.Extensions
{
	public static class DispatcherExtensions
	{
		/// <summary>
		/// On the owning thread the action runs inline and the priority argument has no effect.
		/// </summary>
		public static void InvokeIfRequired(this Dispatcher dispatcher, Action action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (dispatcher.CheckAccess() == false)
			{
				dispatcher.Invoke(priority, action);
			}
			else
				action();
		}

		/// <summary>
		/// Returns the action's result on both paths; on the marshalled path the boxed result of
		/// Dispatcher.Invoke is cast back to T.
		/// </summary>
		public static T InvokeIfRequired<T>(this Dispatcher dispatcher, Func<T> action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (dispatcher.CheckAccess() == false)
			{
				// Invoking a delegate in another thread
				return (T)dispatcher.Invoke(priority, action);
			}

			else
				return action();
		}


		public static void BeginInvokeIfRequired(this Dispatcher dispatcher, System.Action action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (dispatcher.CheckAccess() == false)
			{
				// Returns without waiting, so any exception from the action is raised on the
				// dispatcher thread rather than here.
				dispatcher.BeginInvoke(priority, action);
			}
			else
				action();
		}

		/// <summary>
		/// The same arg reaches the action whether it runs inline or is queued.
		/// </summary>
		public static void BeginInvokeIfRequired<T>(this Dispatcher dispatcher, Action<T> action, T arg, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (dispatcher.CheckAccess() == false)
			{
				// Invoking a delegate in another thread
				dispatcher.BeginInvoke(priority, action, arg);
			}

			else
				action(arg);
		}
	}
}
