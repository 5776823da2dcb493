namespace CoreLibraries.MarkupExtensions
{
	/// <summary>
	/// A filter of FilterExtension; false rejects the item.
	/// </summary>
	public interface IFilter
	{
		bool Filter(object item);
	}
}
