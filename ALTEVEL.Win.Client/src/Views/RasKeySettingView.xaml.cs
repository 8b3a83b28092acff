using System.Windows.Controls;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for RasKeySettingView.xaml
    /// </summary>
    public partial class RasKeySettingView : UserControl
    {
        public RasKeySettingView()
        {
            InitializeComponent();
        }
    }
}
