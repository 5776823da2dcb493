using System.Windows;
using System.Windows.Input;

namespace CoreLibraries.Controls
{
    /// <summary>
    /// Binds the system window commands (close, maximize, minimize, restore) to a window.
    /// </summary>
    public class WindowCommandHelper
    {
        private readonly Window window;

        public WindowCommandHelper(Window window)
        {
            this.window = window;
        }

        public void ActiveCommands()
        {
            window.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (s, e) => SystemCommands.CloseWindow(window)));
            window.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (s, e) => SystemCommands.MaximizeWindow(window)));
            window.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (s, e) => SystemCommands.MinimizeWindow(window)));
            window.CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, (s, e) => SystemCommands.RestoreWindow(window)));
        }
    }
}
