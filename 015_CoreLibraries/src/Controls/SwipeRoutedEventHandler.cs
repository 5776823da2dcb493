namespace CoreLibraries.Controls
{
    public delegate void SwipeRoutedEventHandler(object sender, SwipeRoutedEventArgs e);
}
