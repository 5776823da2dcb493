/*
 * Window placements as bit values: each row has its own hex digit (top 0x00X, middle 0x0X0, bottom
 * 0xX00), and within a row the columns use 1, 2 and 4.
 */
namespace Galvitia.State.Enum
{
    public enum WindowAlignmentEnum
    {
        /// <summary>
        /// Zero, so HasFlag(FillWindow) is true for every value.
        /// </summary>
        FillWindow = 0,
        TopLeft = 0x001,
        TopCenter = 0x002,
        TopRight = 0x004,
        MiddleLeft = 0x010,
        MiddleCenter = 0x020,
        MiddleRight = 0x040,
        BottomLeft = 0x100,
        BottomCenter = 0x200,
        BottomRight = 0x400
        ,
        // Placements used by 008's automation (WindowsHelper): flags that can be combined.
        Maximized = FillWindow,
        Left = 0x1000,
        Center = 0x2000,
        Middle = 0x4000,
        DragNDrop = 0x8000,
        VideoConferenceSecondScreen = 0x10000
    }
}
