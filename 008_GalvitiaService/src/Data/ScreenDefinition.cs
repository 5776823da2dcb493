/*
 * Describes one display: its device, position and size in pixels, scaling ratios, model and
 * refresh rate, along with derived edges and rectangles. Properties marked JsonIgnore, such as
 * IsSaved, Index and MonitorHandle, are left out of JSON. ScreenRect and PhysicalSize are computed
 * but have no such mark.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using Galvitia.State.Enum;

namespace Galvitia.Service.Data
{
    public class ScreenDefinition
    {
        public string DeviceName { get; set; }
        public bool IsPrimary { get; set; }

        [JsonIgnore]
        public bool IsSaved { get; set; }

        public bool IsTouchscreen { get; set; }

        public int Left { get; set; }
        public int Top { get; set; }

        public int Width { get; set; }
        public int Height { get; set; }


        public ScreenDefinitionType ScreenType { get; set; }
        public Point Ratio { get; set; }

        [JsonIgnore]
        public int Right => Left + Width;
        [JsonIgnore]
        public int Bottom => Top + Height;

        public Point MainRatio { get; set; }
        [JsonIgnore]
        public int Index { get; set; }
        [JsonIgnore]
        public IntPtr MonitorHandle { get; set; }
        public string Model { get; set; }
        public uint RefreshRate { get; set; }
        public int? PhysicalSizeInInches { get; set; }
        /// <summary>
        /// Divides pixel values by MainRatio. At 1.5, Left 2880 and Width 1920 become X 1920 and
        /// width 1280.
        /// </summary>
        public Rect ScreenRect => new Rect(Left / MainRatio.X, Top / MainRatio.Y, Width / MainRatio.X, Height / MainRatio.Y);
        /// <summary>
        /// Example: Width 1920, Ratio.X 1.5 and MainRatio.X 1.0 give 2880; the result is truncated
        /// to int.
        /// </summary>
        public Size PhysicalSize => new Size((int)(Width * Ratio.X / MainRatio.X), (int)(Height * Ratio.Y / MainRatio.Y));
        [JsonIgnore]
        public bool HasConsoleInches => PhysicalSizeInInches < 32;

        /// <summary>
        /// Copies the display fields and applies the new ScreenType and Visible values; IsSaved,
        /// Index and MainRatio are not copied and start at their defaults.
        /// </summary>
        public ScreenDefinition Clone(ScreenDefinitionType type, bool visible = true)
        {
            return new ScreenDefinition()
            {
                DeviceName = DeviceName,
                IsPrimary = IsPrimary,
                IsTouchscreen = IsTouchscreen,
                Left = Left,
                Width = Width,
                Top = Top,
                Height = Height,
                ScreenType = type,
                Visible = visible,
                Ratio = Ratio,
                Model = Model,
                RefreshRate = RefreshRate,
                PhysicalSizeInInches = PhysicalSizeInInches,
                MonitorHandle = MonitorHandle
            };
        }
        public override string ToString()
        {
            return $"Model: {Model}, device: {DeviceName}, pos: {Left}x{Top}," +
                $" size: {Width}x{Height}, {Ratio.X * 100}%, {RefreshRate} Hz, {PhysicalSizeInInches}\"";
        }
        public bool Visible { get; set; } = true;
        public bool BoundsContains(System.Drawing.Point mousePosition)
        {
            // The test is half-open, so a point at X == Right belongs to the neighbouring screen,
            // not this one.
            return Left <= mousePosition.X && mousePosition.X < Right && Top <= mousePosition.Y && mousePosition.Y < Bottom;
        }
    }
}
