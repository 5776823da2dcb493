/*
 * Declares system-level commands: loading the configuration from a file and saving a MainState to
 * it, toggling a virtual keyboard and touchpad at given coordinates, invoking the task switcher,
 * opening keyboard or touchpad panels within a rectangle, and moving the cursor to the primary
 * screen.
 */
using GalbeLix.State;

namespace GalbeLix.Actor.Interface
{
    public interface ISystemResourceCommandHandler
    {
        void LoadConfigurationFromFile();
        void SaveConfigurationToFile(MainState state);
        void ToggleVirtualKeyboard(double x, double y);
        void InvokeWindowsTaskSwitcher();
        void ToggleVirtualTouchpad(double x, double y, bool moveCenter = false);

        void OpenVelvevoTouchpad(double left, double top, double right, double bottom);
        void OpenVelvevoKeyboard(double left, double top, double right, double bottom);
        void SetCursorOnPrimaryScreen();
    }
}
