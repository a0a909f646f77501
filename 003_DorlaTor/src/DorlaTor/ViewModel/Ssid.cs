/*
 * Wraps an SSID string in a bindable object that raises PropertyChanged when Value changes; a
 * plain string converts implicitly to a new instance, and EditableSsid is a subtype with no
 * members of its own.
 */
using System.ComponentModel;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// Represents an SSID.
    /// </summary>
    public class Ssid : System.ComponentModel.INotifyPropertyChanged
    {
        public static implicit operator Ssid(string val)
        {
            // Every conversion builds a new instance, so converting the same string twice gives
            // two distinct objects.
            return new Ssid() { Value = val };
        }

        private string ssidVal;
        public string Value
        {
            get { return ssidVal; }
            set
            {
                if (string.Equals(ssidVal, value))
                {
                    return;
                }

                ssidVal = value;
                // CallerMemberName fills in "Value" as the property name here.
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            var handlers = PropertyChanged;
            if (handlers != null)
                handlers(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class EditableSsid : Ssid
    {
    }
}
