using System.Windows.Controls;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for DnsFilterSettingView.xaml
    /// </summary>
    public partial class DnsFilterSettingView : UserControl
    {
        public DnsFilterSettingView()
        {
            InitializeComponent();
        }
    }
}
