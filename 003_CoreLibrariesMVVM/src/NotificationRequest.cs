namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Represents the type of request that is raised when application fires an interaction event.
    /// </summary>
    /// <typeparam name="T">The type of Notification this request holds.</typeparam>
    public class NotificationRequest<T> where T : INotification
    {
        /// <summary>
        /// Occurs when this instance of <see cref="NotificationRequest{T}"/> is Raised.
        /// </summary>
        public event Common.ParamEventHandler<T>? Raised;

        /// <summary>
        /// Raises this request causing subscribers to react following a particular logic.
        /// </summary>
        /// <param name="context">The object containing the data associated with this particular request.</param>
        public void Raise(T context)
        {
            // The sender is this request, not the notification; the notification travels inside
            // the event args.
            Raised?.Invoke(this, new Common.ParamEventArgs<T>(context));
        }
    }

}
