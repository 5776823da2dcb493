namespace GalbeLix.ViewModel
{
    /// <summary>
    /// The main state stream the view models read; set by the main window before they are built.
    /// </summary>
    public static class GalbeLixMainStateStream
    {
        public static MainStateStream MainStateStream { get; set; }
    }
}
