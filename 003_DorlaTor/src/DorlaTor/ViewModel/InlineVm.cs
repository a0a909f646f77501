using System.ComponentModel;
using System.Windows.Input;

namespace DorlaTor.ViewModel
{
    public class InlineVm : INotifyPropertyChanged
    {
        public string Text { get; set; }
        
        private string _styleKey;
        public string StyleKey
        {
            get { return _styleKey; }
            set
            {
                if (string.Equals(_styleKey, value, System.StringComparison.Ordinal))
                    return;
		        _styleKey = value;
                OnPropertyChanged(new PropertyChangedEventArgs("StyleKey"));
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "INotifyPropertyChanged requires the raising method to have this signature")]
        [field: System.NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "INotifyPropertyChanged requires the raising method to have this signature")]
		[System.CodeDom.Compiler.GeneratedCode("PropertyChanged.Fody", "3.2.6.0"), System.Diagnostics.DebuggerNonUserCode]
		protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs) {
			var propertyChanged = PropertyChanged;
			if (propertyChanged != null) { 
				propertyChanged(this, eventArgs);
			}
		}
    }

    public class InlineButtonVm : InlineVm
    {
        private ICommand _command;
        public ICommand Command
        {
            get { return _command; }
            set
            {
                if (object.Equals(_command, value))
                    return;
                _command = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Command"));
            }
        }

        private object _commandParameter;
        public object CommandParameter
        {
            get { return _commandParameter; }
            set
            {
                if (object.Equals(_commandParameter, value))
                    return;
                _commandParameter = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CommandParameter"));
            }
        }
    }
}
