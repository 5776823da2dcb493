/*
 * A pointer device that adds a pointer type plus primary and eraser flags, all fixed at
 * construction, to the touch behaviour inherited from PointerDeviceBase.
 */
using System.Windows;

namespace CoreLibraries.Input
{
	public class NativePointerDevice : PointerDeviceBase
	{
		public bool IsPrimary { get; }

		public bool IsEraser { get; }

		public PointerType PointerType { get; }

		public NativePointerDevice(int pointerId, PointerType pointerType, bool isPrimary, bool isEraser)
		: base(pointerId)
		{
			this.PointerType = pointerType;

			this.IsPrimary = isPrimary;
			this.IsEraser = isEraser;
		}
	}
}
