namespace CoreLibraries.Controls
{
    public delegate void TapRoutedEventHandler(object sender, TapRoutedEventArgs e);
}
