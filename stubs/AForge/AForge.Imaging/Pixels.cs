// Part of the AForge.Imaging stand-in: reads a bitmap's pixels as 8-bit red, green and blue.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging
{
    internal static class Pixels
    {
        /// <summary>
        /// Calls <paramref name="pixel"/> with the red, green and blue of every pixel, row by row.
        /// </summary>
        public static void ForEach(Bitmap bitmap, Action<byte, byte, byte> pixel)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[bitmap.Width * 3];
                for (var y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + (y * data.Stride), row, 0, row.Length);
                    for (var x = 0; x < row.Length; x += 3)
                    {
                        // Format24bppRgb keeps each pixel as blue, green, red.
                        pixel(row[x + 2], row[x + 1], row[x]);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
