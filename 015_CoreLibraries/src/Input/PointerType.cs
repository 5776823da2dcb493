namespace CoreLibraries.Input
{
	/// <summary>
	/// The Windows pointer input types (POINTER_INPUT_TYPE).
	/// </summary>
	public enum PointerType
	{
		Pointer = 1,
		Touch = 2,
		Pen = 3,
		Mouse = 4,
		Touchpad = 5
	}
}
