/*
 * Maps a ConnectionState to an icon image for one-way WPF bindings. GetIconPath picks a resource
 * path for each state, and Convert turns that path into an image source through one shared
 * ImageSourceConverter.
 */
using System;
using System.Windows.Data;
using F6aX2mGThhJ8wPdqF6E;
using IZd9A2QEF8VuBGBqNI;
namespace Converters
{
    public class ConnectionStateIconConverter : IValueConverter
    {
        static readonly ImageSourceConverter converter = new ImageSourceConverter();

        public static string GetIconPath(ConnectionState value)
        {
            // Disconnecting still shows the connected icon, and Reconnecting shares the connecting
            // icon; any value outside the five listed states yields null.
            switch (value)
            {
                case ConnectionState.Connected:
                case ConnectionState.Disconnecting:
                    return "/Skin/images/icons/connected.ico";
                case ConnectionState.Connecting:
                case ConnectionState.Reconnecting:
                    return "/Skin/images/icons/connecting.ico";
                case ConnectionState.Disconnected:
                    return "/Skin/images/icons/disconnect.ico";
            }
            return null;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Inputs that are not a ConnectionState, including null, leave the binding target
            // unchanged through Binding.DoNothing instead of raising an error.
            if (!(value is ConnectionState))
                return Binding.DoNothing;
            string strImage = GetIconPath((ConnectionState) value);
            return converter.Convert(strImage, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
