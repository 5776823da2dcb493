using System;
using System.Threading;

namespace CoreLibraries.MVVM
{


    /// <summary>
    /// Represents notification between a View Model and an action that may or may not be handled
    /// by a user interface element (typically a View).
    /// </summary>
    public class Notification : ObservableObject, INotification, IDisposable
    {
        /// <summary>
        /// Occurs when notification is disposed.
        /// </summary>
        public event EventHandler? Disposed;

        #region IDisposable Members
        /// <summary>
        /// Disposes this notification and raises <see cref="Disposed"/> the first time it is called.
        /// </summary>
        public void Dispose()
        {
            // Guard so Disposed is raised at most once, even if Dispose is called repeatedly.
            if (!IsDisposed)
            {
                IsDisposed = true;

                Disposed?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion


        /// <summary>
        /// Gets or sets the name of this notification.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets a value indicating whether this notification has been disposed.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Gets or sets an external reference object.
        /// </summary>
        public object Reference { get; set; }
        /// <summary>
        /// Gets or sets the token that tracks this notification and offers cancellation.
        /// </summary>
        public CancellationToken Token { get; set; }
        /// <summary>
        /// Gets or sets an item that is used as a data context for this Notification.
        /// </summary>
        public object DataContext { get => _DataContext; set => SetProperty(ref _DataContext, value); }
        private object _DataContext;
    }
}
