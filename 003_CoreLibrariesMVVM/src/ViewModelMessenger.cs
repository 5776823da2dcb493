using System;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// A simple messenger for ViewModel communication.
    /// </summary>
    public class ViewModelMessenger : MessengerBase
    {
        /// <summary>
        /// Gets the current default messenger instance
        /// </summary>
        public static ViewModelMessenger Default { get { return defaultInstance.Value; } }
        /// <summary>
        /// Lazy makes the shared instance created once on first use, thread-safely by default.
        /// </summary>
        private static readonly Lazy<ViewModelMessenger> defaultInstance = new Lazy<ViewModelMessenger>(() => new ViewModelMessenger());

        /// <summary>
        /// Create a new instance of a private messenger
        /// </summary>
        public ViewModelMessenger() : base() { }
    }
}
