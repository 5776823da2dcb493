/*
 * Freezes a Freezable when it allows freezing; null input and any exception from Freeze are
 * silently ignored.
 */
using System.Windows;

namespace CoreLibraries.Extensions
{
	public static class FreezableExtensions
	{
		public static void TryFreeze(this Freezable freezable)
		{
			if (freezable == null)
				return;

			try
			{
				if (freezable.CanFreeze == true)
					freezable.Freeze();
			}
			catch { }
		}
	}
}
