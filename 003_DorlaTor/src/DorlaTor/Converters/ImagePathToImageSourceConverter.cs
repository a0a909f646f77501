/*
 * Loads a BitmapImage from a path inside this assembly's resources by turning the path into a pack
 * URI.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Reflection;

namespace DorlaTor.Converters 
{
    public class ImagePathToImageSourceConverter : IValueConverter
    {
        public static Uri GetImageUri(string imagePath)
        {
            return new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component{imagePath}");
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return Binding.DoNothing;
            }

            // UriSource must be set between BeginInit and EndInit for BitmapImage to load from it.
            BitmapImage imgSource = new BitmapImage();
            imgSource.BeginInit();
            imgSource.UriSource = GetImageUri(value.ToString());
            imgSource.EndInit();
            return imgSource;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
