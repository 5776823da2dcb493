namespace CoreLibraries.Controls
{
    /// <summary>
    /// When manipulation events are marked handled.
    /// </summary>
    public enum ManipulationHandledMode
    {
        Always,
        OnChange
    }
}
