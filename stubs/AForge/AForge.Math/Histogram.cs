// Stand-in for AForge.Math's Histogram: a histogram of integer values 0..n-1 and its mean.
namespace AForge.Math
{
    public class Histogram
    {
        public Histogram(int[] values)
        {
            long total = 0;
            long sum = 0;
            for (var i = 0; i < values.Length; i++)
            {
                total += values[i];
                sum += (long)i * values[i];
            }

            Mean = total == 0 ? 0 : (double)sum / total;
        }

        public double Mean { get; }
    }
}
