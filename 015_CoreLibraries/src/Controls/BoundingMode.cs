namespace CoreLibraries.Controls
{
    /// <summary>
    /// How a manipulated element is kept within its parent's bounds.
    /// </summary>
    public enum BoundingMode
    {
        Contained,
        Inside,
        Outside,
        // The whiteboard host's name for Inside.
        InsideBoundaries = Inside
    }
}
