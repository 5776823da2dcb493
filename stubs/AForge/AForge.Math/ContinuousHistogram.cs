// Stand-in for AForge.Math's ContinuousHistogram: a histogram whose n bins spread evenly over [min, max], and its mean.
namespace AForge.Math
{
    public class ContinuousHistogram
    {
        public ContinuousHistogram(int[] values, float min, float max)
        {
            var bins = new Histogram(values);
            Mean = values.Length < 2 ? min : min + bins.Mean * (max - min) / (values.Length - 1);
        }

        public double Mean { get; }
    }
}
