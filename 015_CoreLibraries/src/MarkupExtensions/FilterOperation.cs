namespace CoreLibraries.MarkupExtensions
{
	public enum FilterOperation
	{
		Equal,
		NotEqual,
		GreaterThan,
		LessThat,
		LessOrEqualThat,
		GreaterOrEqualThat
	}
}
