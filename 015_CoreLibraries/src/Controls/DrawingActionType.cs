namespace CoreLibraries.Controls
{
    public enum DrawingActionType
    {
    }
}
