using System.Windows.Input;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Interface used by the DependsOnAttribute class for ICommand's that are tied to UI elements.
    /// </summary>
    public interface ICanExecuteCommand
    {
        /// <summary>
        /// Raise's the interface's CanExecuteChanged event.
        /// </summary>
        void RaiseCanExecuteChanged();
    }
}
