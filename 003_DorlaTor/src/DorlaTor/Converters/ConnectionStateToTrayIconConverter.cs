/*
 * Maps a connection state to a tray icon image. It picks a relative resource path for the state,
 * then passes that path to ImagePathToImageSourceConverter to load the bitmap.
 */
using System;
using System.Windows.Data;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;

namespace DorlaTor.Converters {
    public class ConnectionStateToTrayIconConverter : IValueConverter {
        private static readonly ImagePathToImageSourceConverter imgPathConverter = new ImagePathToImageSourceConverter();

        /// <summary>
        /// Several states share an icon. Connecting and Reconnecting both give connecting.ico, and
        /// Disconnecting still shows connected.ico. Values outside the five states give null.
        /// </summary>
        public static string GetRelativeImgResourcePath(ConnectionStates state) {
            switch(state) {
                case ConnectionStates.Connected:
                    return "/Skin/images/icons/connected.ico";
                case ConnectionStates.Connecting:
                    return "/Skin/images/icons/connecting.ico";
                case ConnectionStates.Disconnected:
                    return "/Skin/images/icons/disconnect.ico";
                case ConnectionStates.Reconnecting:
                    return "/Skin/images/icons/connecting.ico";
                case ConnectionStates.Disconnecting:
                    return "/Skin/images/icons/connected.ico";
                default:
                    return null;
            }
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Anything that is not a ConnectionStates leaves the target unchanged. A null path
            // from an unknown state reaches the image converter, which also returns
            // Binding.DoNothing for null.
            if(!(value is ConnectionStates)) {
                return Binding.DoNothing;
            }
            string imagePath = GetRelativeImgResourcePath((ConnectionStates)value);
            return imgPathConverter.Convert(imagePath, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
