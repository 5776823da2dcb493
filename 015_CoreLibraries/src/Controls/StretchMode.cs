namespace CoreLibraries.Controls
{
    public enum StretchMode
    {
        Fill,
        Uniform
    }
}
