/*
 * Value converter configured in XAML with a list of cases. It returns the Then of the first case
 * that matches the bound value, or the converter parameter when none match.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows;
using System.Globalization;

namespace DorlaTor.Converters 
{
    /// <summary>
    /// Making Cases the content property lets case elements be written as direct XAML children of
    /// the converter.
    /// </summary>
    [ContentProperty("Cases")]
    public class SwitchConverter : IValueConverter
    {
        private List<SwitchConverterCase> _cases;
        public List<SwitchConverterCase> Cases
        {
            get { return _cases; }
            set { _cases = value; }
        }

        public SwitchConverter()
        {
            this._cases = new List<SwitchConverterCase>();
        }


        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {

            // The parameter is the fallback result, returned unchanged when no case matches.
            object result = parameter;//If we don't get a hit on the switch, as a default, return the parameter

            if (value == null)
            {
                // A null value throws rather than falling back to the parameter.
                throw new ArgumentNullException("value");
            }

            if (_cases != null && _cases.Count > 0)
            {
                for (int i = 0; i < _cases.Count; i++)
                {
                    SwitchConverterCase Case = _cases[i];
                    // A case matches either by reference to the case object itself or by comparing
                    // upper-cased ToString results. For example, an enum value Connected matches
                    // When "connected". Later matching cases are ignored because of the break.
                    if (value == Case || value.ToString().ToUpper() == Case.When.ToString().ToUpper())
                    {
                        result = Case.Then;
                        break;
                    }
                }
            }
            return result;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
