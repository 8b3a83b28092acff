using System.Windows;
using System.Windows.Controls;
using ALTEVEL.Win.Client.ViewModels;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for PasswordSettingView.xaml
    /// </summary>
    public partial class PasswordSettingView : UserControl
    {
        public PasswordSettingView()
        {
            InitializeComponent();

            // The view model clears the passwords when the view is left; the boxes follow when it
            // is shown again.
            Loaded += (s, e) =>
            {
                currentPassword.Clear();
                newPassword.Clear();
                confirmPassword.Clear();
            };
        }

        /// <summary>
        /// A PasswordBox cannot be bound, so its text is handed to the view model here.
        /// </summary>
        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not PasswordSettingViewModel vm)
            {
                return;
            }
            if (sender == currentPassword)
            {
                vm.CurrentPassword.Value = currentPassword.Password;
            }
            else if (sender == newPassword)
            {
                vm.NewPassword.Value = newPassword.Password;
            }
            else if (sender == confirmPassword)
            {
                vm.ConfirmPassword.Value = confirmPassword.Password;
            }
        }
    }
}
