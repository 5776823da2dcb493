namespace CoreLibraries.Controls
{
    public enum SwipeDirection
    {
        None,
        Left,
        Right,
        Up,
        Down
    }
}
