namespace CoreLibraries.Controls
{
    public enum StrokeState
    {
        Down,
        Move,
        Up
    }
}
