// Stand-in for the whiteboard host SDK: the host application (its customizations, whiteboard state and windows).
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CoreLibraries.MVVM;

namespace WhiteboardBase
{
    public class AppBase : ObservableObject
    {
        private static readonly Lazy<AppBase> current = new Lazy<AppBase>(() => new AppBase());
        private bool isWhiteboardActive;

        public static AppBase Current => current.Value;

        public OwnerCustomizations OwnerCustomizations { get; } = new OwnerCustomizations();

        public Dispatcher Dispatcher => Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        public bool IsWhiteboardActive
        {
            get => isWhiteboardActive;
            set
            {
                isWhiteboardActive = value;
                OnPropertyChanged(nameof(IsWhiteboardActive));
            }
        }

        /// <summary>
        /// The open window of the given type, or null.
        /// </summary>
        public Task<T> GetWindowAsync<T>(DispatcherPriority priority) where T : Window
        {
            return Dispatcher.InvokeAsync(() => Application.Current?.Windows.OfType<T>().FirstOrDefault(), priority).Task;
        }

        public Task CloseWindowAsync<T>(DispatcherPriority priority) where T : Window
        {
            return Dispatcher.InvokeAsync(() =>
            {
                foreach (var window in Application.Current?.Windows.OfType<T>().ToList() ?? Enumerable.Empty<T>().ToList())
                {
                    window.Close();
                }
            }, priority).Task;
        }
    }
}
