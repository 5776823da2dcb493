using System.Windows;

namespace ZoomAutomationService.Utils
{
    /// <summary>
    /// Message boxes shown by the helper, which has no window of its own.
    /// </summary>
    public static class MessageUtils
    {
        public static void ShowMessageBox(string message, bool isError = false)
        {
            MessageBox.Show(message, "Zoom", MessageBoxButton.OK, isError ? MessageBoxImage.Error : MessageBoxImage.Information);
        }
    }
}
