using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DorlaTor.Helpers;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for LoginPage.xaml
    /// </summary>
    public partial class LoginPage : Page
    {
        /// <summary>
        /// The default is false, so the password starts masked.
        /// </summary>
        public static readonly DependencyProperty UnmaskPasswordProperty =
            DependencyProperty.Register("UnmaskPassword", typeof(bool), typeof(LoginPage), 
                new PropertyMetadata(false));

        public bool UnmaskPassword
        {
            get => (bool) GetValue(UnmaskPasswordProperty);
            set => SetValue(UnmaskPasswordProperty, value);
        }

        /// <summary>
        /// The XAML collapses PasswordBox when this is true and shows UnmaskedPasswordBox, so this
        /// always names the visible box.
        /// </summary>
        private UIElement ActivePasswordControl => UnmaskPassword ? (UIElement)UnmaskedPasswordBox : PasswordBox;


        public LoginPage()
        {
            // The sizetocontent doesn't work off the bat on window portrait mode or when switching back from the account page since the xaml has no explicit height.
            // This manual sizetocontent gets applied anyways on unsecured connections causing the window to look flawed.
            Application.Current.MainWindow.SizeToContent = SizeToContent.WidthAndHeight;
            this.InitializeComponent();

            PasswordBox.PasswordChanged += PasswordBoxOnPasswordChanged;

            // If a password is already bound, move the caret to its end.
            if (GetValue(PasswordHelper.BoundPassword) != null)
            {
                // UnmaskPassword still has its default here, so this targets PasswordBox.
                EditingCommands.MoveToDocumentEnd.Execute(null, ActivePasswordControl);
            }

            (string.IsNullOrEmpty(EmailTextBox.Text) ? (UIElement) EmailTextBox : ActivePasswordControl).Focus();
        }

        /// <summary>
        /// This function gets fired after the SecurePasswordBinding and associated functions get through their calculations.
        /// We make sure the watermark (Translated to Password) shows when no Password is entered or when we toggle the eye.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void PasswordBoxOnPasswordChanged(object sender, RoutedEventArgs routedEventArgs)
        {
            // Only the length of SecurePassword is read, so the password is never read as a plain
            // string.
            if (PasswordBox.SecurePassword.Length > 0)
            {
                PasswordBox.SetValue(Watermark.VisibilityProperty, Visibility.Collapsed);
            }
            else
            {
                // ClearValue removes the local Collapsed, letting the style or default decide
                // again rather than forcing Visible.
                PasswordBox.ClearValue(Watermark.VisibilityProperty);
            }
        }

        /// <summary>
        /// Toggle the displayed password when the user wishes.
        /// </summary>
        //---------------------------------------------------------------------------------------
        private void MaskOrUnmask_ButtonClick(object sender, RoutedEventArgs e)
        {
            // The flag is flipped first so that ActivePasswordControl names the box that is now
            // shown, which then receives the focus and the caret.
            UnmaskPassword = !UnmaskPassword;
            ActivePasswordControl.Focus();
            EditingCommands.MoveToDocumentEnd.Execute(null, ActivePasswordControl);
        }
    }
}
