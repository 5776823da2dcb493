namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Defines an interface for an object which can be converted to a notification object
    /// </summary>
    public interface INotificationConvertible
    {
        /// <summary>
        /// Builds the notification form of this object.
        /// </summary>
        INotification ToNotification();
    }
}
