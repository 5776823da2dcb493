/*
 * Reads a MediaElement's current playback state from two non-public instance fields via
 * reflection. If either field does not exist, GetField returns null and the next GetValue call
 * throws.
 */
using System.Reflection;
using System.Windows.Controls;

namespace CoreLibraries.Extensions
{
	public static class MediaElementExtensions
	{
		public static MediaState GetMediaState(this MediaElement element)
		{
			var mediaControllerMgr = typeof(MediaElement).GetField("_helper", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(element);
			object state = mediaControllerMgr.GetType().GetField("_currentState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mediaControllerMgr);

			return (MediaState)state;
		}
	}
}
