using CoreLibraries.Common;
using System;
using System.Windows.Data;

namespace CoreLibraries.Converters
{
    /// <summary>
    /// Converts a <see cref="byte[]"/> into a <see cref="ImageSource"/>.
    /// <para>
    /// The optional <see cref="ConverterParameter"/> can be used to define the image size, 
    /// which will setupemory efficient decoding in the background.
    /// Eg: Width=100; Height=200
    /// </para>
    /// </summary>
    public class ByteToImageConverter : IValueConverter
    {
        /// <summary>
        /// Converts a <see cref="byte[]"/> into a <see cref="ImageSource"/>.
        /// <para>
        /// The optional ConverterParameter can be used to define the image size, 
        /// which will setupemory efficient decoding in the background.
        /// Eg: Width=100; Height=200
        /// </para>
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            var imagebytes = value as Byte[];
            if (imagebytes == null)
                return null;

            // The parameter is turned into a decode size, for example "Width=100; Height=200", so
            // the image is decoded at that size rather than full size.
            var boundries = Converter.ToSize(parameter);
            return ImageUtils.GetBitmapImageFromByte(imagebytes, boundries, true);
        }

        /// <summary>
        /// Two way conversion is not supported
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Two way conversion is not supported.");
        }
    }
}
