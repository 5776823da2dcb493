/*
 * Ties a WPF Window to its native handle and the screen it covers; the constructor sets all three,
 * and none can change later.
 */
using Galvitia.State.Enum;
using System.Windows;

namespace Galvitia.State.Data
{
    public class PodWindowData
    {
        public PodWindowData(nint handle, Window window, ScreenDefinitionType coverScreen)
        {
            Handle = handle;
            Window = window;
            CoverScreen = coverScreen;
        }

        public nint Handle { get; }

        public Window Window { get; }

        public ScreenDefinitionType CoverScreen { get; }
    }
}
