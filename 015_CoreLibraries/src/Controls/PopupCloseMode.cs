namespace CoreLibraries.Controls
{
    public enum PopupCloseMode
    {
        None,
        Tap,
        DownOutside
    }
}
