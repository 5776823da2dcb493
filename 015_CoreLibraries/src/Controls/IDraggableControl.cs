namespace CoreLibraries.Controls
{
    /// <summary>
    /// A control that decides whether a drag starting on it may move its manipulated ancestor.
    /// </summary>
    public interface IDraggableControl
    {
        bool CanDrag();
    }
}
