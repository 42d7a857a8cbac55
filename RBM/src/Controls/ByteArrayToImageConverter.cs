/*
 * Turns a byte array of image data into a BitmapImage for WPF bindings. It finds where the picture
 * starts by scanning for one of two byte markers and decodes from that point. Each decoded image
 * is cached against its source array, so repeat conversions skip the work. Arrays with neither
 * marker yield null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace RBM.Controls
{
    public class ByteArrayToImageConverter : IValueConverter
    {
        /// <summary>
        /// Shared by all converter instances and keyed by the incoming array itself; an entry goes
        /// when its array is collected.
        /// </summary>
        private static ConditionalWeakTable<object, BitmapImage> cache = new ConditionalWeakTable<object, BitmapImage>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            BitmapImage result = null;
            // A record without an image shows none.
            if (value == null || cache.TryGetValue(value, out result))
            {
                return result;
            }

            // Any non-null value that is not a byte[] throws InvalidCastException here.
            byte[] byteArray = (byte[])value;
            MemoryStream ms = null;
            bool valid = false;

            // The two-byte marker is searched across the whole array before the three-byte one is
            // tried, so it wins even if the other occurs earlier. For example, with bytes 00 00 42
            // 4D … the stream starts at offset 2 and covers the rest of the array.
            for (int i = 0; i < byteArray.Length - 1; i++)
            {
                if (byteArray[i] == 0x42 && byteArray[i + 1] == 0x4D)
                {
                    // The stream is a view over the original array starting at the marker, so
                    // nothing is copied and position 0 is the marker.
                    ms = new MemoryStream(byteArray, i, byteArray.Length - i);
                    valid = true;
                    break;
                }
            }

            if (!valid)
            {
                for (int i = 0; i < byteArray.Length - 2; i++)
                {
                    if (byteArray[i] == 0x47 && byteArray[i + 1] == 0x49 && byteArray[i + 2] == 0x46)
                    {
                        ms = new MemoryStream(byteArray, i, byteArray.Length - i);
                        valid = true;
                        break;
                    }
                }
            }

            if (valid)
            {
                ms.Seek(0, SeekOrigin.Begin);

                result = new BitmapImage();
                result.BeginInit();
                result.StreamSource = ms;
                result.EndInit();

                // Only successful decodes are cached, so an array with no marker is rescanned on
                // every call.
                cache.Add(value, result);
            }               

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
