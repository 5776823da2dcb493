// Stand-in for AForge.Imaging's ImageStatisticsHSL: the saturation histogram (HSL model, 256 bins over 0..1) of a
// colour image.
using System.Drawing;
using AForge.Math;

namespace AForge.Imaging
{
    public class ImageStatisticsHSL
    {
        /// <summary>
        /// Only saturation is computed in this stub; AForge's class also gives luminance
        /// histograms.
        /// </summary>
        public ImageStatisticsHSL(Bitmap image)
        {
            var saturation = new int[256];
            Pixels.ForEach(image, (r, g, b) =>
            {
                var max = System.Math.Max(r, System.Math.Max(g, b)) / 255.0;
                var min = System.Math.Min(r, System.Math.Min(g, b)) / 255.0;
                var lightness = (max + min) / 2;
                var s = max == min ? 0 : lightness <= 0.5 ? (max - min) / (max + min) : (max - min) / (2 - max - min);
                saturation[(int)System.Math.Round(s * 255)]++;
            });

            Saturation = new ContinuousHistogram(saturation, 0, 1);
        }

        public ContinuousHistogram Saturation { get; }
    }
}
