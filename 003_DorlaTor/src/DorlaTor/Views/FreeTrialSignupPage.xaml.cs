using System.Windows.Controls;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for FreeTrialSignupPage.xaml
    /// </summary>
    public partial class FreeTrialSignupPage : Page
    {
        public FreeTrialSignupPage()
        {
            InitializeComponent();
        }
    }
}
