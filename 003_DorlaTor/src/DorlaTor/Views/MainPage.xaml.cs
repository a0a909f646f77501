using System.Windows.Controls;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        public MainPage()
        {
            InitializeComponent();
            DataContext = WpfApplication.Current.Context.MainPageVm;
        }
    }
}
