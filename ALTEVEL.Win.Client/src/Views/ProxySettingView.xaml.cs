using System.Windows;
using System.Windows.Controls;
using ALTEVEL.Win.Client.ViewModels;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for ProxySettingView.xaml
    /// </summary>
    public partial class ProxySettingView : UserControl
    {
        public ProxySettingView()
        {
            InitializeComponent();

            // A PasswordBox cannot be bound: it shows the saved password when the view is shown.
            Loaded += (s, e) =>
            {
                if (DataContext is ProxySettingViewModel vm)
                {
                    proxyPassword.Password = vm.ProxyPassword.Value;
                }
            };
        }

        private void ProxyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProxySettingViewModel vm)
            {
                vm.ProxyPassword.Value = proxyPassword.Password;
            }
        }
    }
}
