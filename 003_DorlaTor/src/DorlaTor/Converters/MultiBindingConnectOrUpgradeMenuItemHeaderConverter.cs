/*
 * Builds the header text for the connect menu item from three bound values: the connection state,
 * an upgrade flag and a location name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using ConnectionStates = DorlaTor.Core.Ipc.Model.ConnectionStates;

namespace DorlaTor.Converters
{
    public class MultiBindingConnectOrUpgradeMenuItemHeaderConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // All three values must have the expected types, or the header is left unchanged.
            if (values.Length < 3 || !(values[0] is ConnectionStates) || !(values[1] is bool) || !(values[2] is string))
                return Binding.DoNothing;

            // When the upgrade flag is true, the header is "Upgrade" whatever the connection
            // state.
            if ((bool)values[1])
                return "Upgrade";

            ConnectionStates state = (ConnectionStates)values[0];
            string connectMenuItemHeaderFormat;
            if (!headersFormatByState.TryGetValue(state, out connectMenuItemHeaderFormat))
                return string.Empty;

            string locationName = (string)values[2];

            // Only the Disconnected format uses {0}. For example, Disconnected with location
            // "Paris" gives "Connect to Paris". Every other state ignores the name.
            return string.Format(connectMenuItemHeaderFormat, locationName);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion

        private static Dictionary<ConnectionStates, string> headersFormatByState =
            new Dictionary<ConnectionStates, string>()
            {
                { ConnectionStates.Disconnecting, "Disconnecting"},
                { ConnectionStates.Disconnected, "Connect to {0}" },
                { ConnectionStates.Connecting, "Connecting" },
                { ConnectionStates.Reconnecting, "Reconnecting" },
                { ConnectionStates.Connected, "Disconnect" },
            };

    }
}
