// Stand-in for the whiteboard host SDK: a 2D transform split into translation, scale and rotation.
namespace WhiteboardBase
{
    public class Transformation2D
    {
        public double TranslateX { get; set; }

        public double TranslateY { get; set; }

        public double ScaleX { get; set; } = 1;

        public double ScaleY { get; set; } = 1;

        public double Rotation { get; set; }
    }
}
