/*
 * Holds the button label, button command and question text for an unsecured Wi-Fi warning, and
 * raises change notification through the MVVM Light base only when a value differs; Tag carries
 * arbitrary caller data and raises no notification.
 */
using GalaSoft.MvvmLight;
using System;
using System.Windows.Input;

namespace DorlaTor.ViewModel
{
    public class UnsecuredWifiWarnVm : ViewModelBase
    {
        private string buttonText;
        public string ButtonText
        {
            get { return buttonText; }
            set
            {
                if (string.Equals(buttonText, value))
                {
                    return;
                }

                buttonText = value;
                RaisePropertyChanged("ButtonText");
            }
        }

        private ICommand buttonCommand;
        public ICommand ButtonCommand
        {
            get { return buttonCommand; }
            set
            {
                if (Equals(buttonCommand, value))
                {
                    return;
                }

                buttonCommand = value;
                RaisePropertyChanged("ButtonCommand");
            }
        }

        private string questionText;
        /// <summary>
        /// Backed by questionText but notified under the name Text, which bindings must use.
        /// </summary>
        public string Text
        {
            get { return questionText; }
            set
            {
                if (string.Equals(questionText, value))
                {
                    return;
                }

                questionText = value;
                RaisePropertyChanged("Text");
            }
        }

        public object Tag { get; set; }
    }
}
