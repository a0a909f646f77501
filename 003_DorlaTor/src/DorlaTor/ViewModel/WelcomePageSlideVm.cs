/*
 * Carries a single selection flag for one welcome page slide, without change notification.
 */
using System.Windows;
using DorlaTor.Misc;


namespace DorlaTor.ViewModel
{
    public class WelcomePageSlideVm
    {
        public bool IsSelected { get; set; }
    }
}
