namespace CoreLibraries.Controls
{
    public enum StrokeMode
    {
        Draw,
        Erase,
        Add
    }
}
