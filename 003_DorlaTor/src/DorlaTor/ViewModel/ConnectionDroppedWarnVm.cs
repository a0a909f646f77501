/*
 * Bindable holder for a balloon's title, text and BaloonPriorities value, implementing
 * IPriorityBaloon; each setter stores a new value and raises a change notification only when the
 * value actually differs.
 */
using GalaSoft.MvvmLight;
using DorlaTor.Helpers;

namespace DorlaTor.ViewModel
{
	public class ConnectionDroppedWarnVm : ViewModelBase, IPriorityBaloon
	{
		private string _title;
		private string _text;
		private BaloonPriorities _baloonPriorities;

		
        public string Title
        {
            get { return _title; }
            set
            {
                // Ordinal comparison means a change only in letter case still counts as a change
                // and is announced.
                if (string.Equals(_title, value, System.StringComparison.Ordinal))
                    return;
                _title = value;
                RaisePropertyChanged();
            }
        }
        public string Text
        {
            get { return _text; }
            set
            {
                if (string.Equals(_text, value, System.StringComparison.Ordinal))
                    return;
                _text = value;
                RaisePropertyChanged();
            }
        }

	    public BaloonPriorities BaloonPriority
	    {
		    get { return _baloonPriorities; }
		    set
		    {
			    if (_baloonPriorities == value)
				    return;
			    _baloonPriorities = value;
			    RaisePropertyChanged();
		    }
	    }
    }
}
