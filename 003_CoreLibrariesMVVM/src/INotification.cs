using System;
using System.Threading;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Defines an interface for a notification object that can be disposed and which can carry a reference to a ViewModel
    /// </summary>
    public interface INotification : IDisposable
    {
        /// <summary>
        /// Raised once the notification is disposed, so holders can drop it.
        /// </summary>
        event EventHandler Disposed;
        bool IsDisposed { get; }
        string Name { get; set; }
        /// <summary>
        /// Lets the holder of the notification cancel the work tied to it.
        /// </summary>
        CancellationToken Token { get; set; }
        object DataContext { get; set; }
        object Reference { get; set; }
    }
}
