// Stand-in for AForge.Imaging's ImageStatistics: red, green and blue histograms of a colour image and its count of
// pixels that are not black.
using System.Drawing;
using AForge.Math;

namespace AForge.Imaging
{
    public class ImageStatistics
    {
        public ImageStatistics(Bitmap image)
        {
            var red = new int[256];
            var green = new int[256];
            var blue = new int[256];
            Pixels.ForEach(image, (r, g, b) =>
            {
                red[r]++;
                green[g]++;
                blue[b]++;
                if (r != 0 || g != 0 || b != 0)
                {
                    PixelsCountWithoutBlack++;
                }
            });

            Red = new Histogram(red);
            Green = new Histogram(green);
            Blue = new Histogram(blue);
        }

        public Histogram Red { get; }

        public Histogram Green { get; }

        public Histogram Blue { get; }

        public int PixelsCountWithoutBlack { get; private set; }
    }
}
