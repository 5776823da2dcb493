/*
 * A taskbar window bound to a screen type that re-lays out its UI, moves after the whiteboard,
 * resets its area, and reports its height and screen.
 */
using Galvitia.State.Enum;

namespace Galvitia.Service.Interface
{
    public interface ITaskbarWindow
    {
        ScreenDefinitionType ScreenType { get; }

        void ReadaptUi(string source);
        void MoveAfterWhiteboard();
        void ResetTaskbarArea();
        int GetTaskbarActualHeight();
        ScreenDefinitionType GetScreen();
    }
}
