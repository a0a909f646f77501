/*
 * A bindable holder for one text value that raises a change notification only when the new text
 * differs by ordinal comparison.
 */
using System;
using GalaSoft.MvvmLight;

namespace DorlaTor.ViewModel
{
    public class SecuredWifiMsg : ViewModelBase
    {
        private string _text;
        public string Text { get { return _text; } set { if (String.Equals(_text,value,StringComparison.Ordinal)) return; _text = value; RaisePropertyChanged(nameof(Text)); }}
    }
}
