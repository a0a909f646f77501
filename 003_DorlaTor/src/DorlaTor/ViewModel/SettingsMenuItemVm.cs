/*
 * A plain data holder for one settings-menu entry; none of its setters raises a change
 * notification.
 */
using System.Windows.Input;

namespace DorlaTor.ViewModel
{
    public class SettingsMenuItemVm
    {
        public string Text { get; set; }
        public bool IsSelected { get; set; }
        public string ImagePath { get; set; }
        public ICommand ClickCommand { get; set; }
    }
}
