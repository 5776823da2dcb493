namespace CoreLibraries.Controls
{
    /// <summary>
    /// A gesture recogniser kept in an element's ActiveGestures collection.
    /// </summary>
    public interface IGesture
    {
    }
}
