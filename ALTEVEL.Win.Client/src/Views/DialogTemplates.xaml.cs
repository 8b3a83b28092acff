/*
 * Code-behind for a resource dictionary of dialog templates. Each handler switches on the sender's
 * DataContext, acts for the listed dialog view model types and ignores any other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ALTEVEL.Win.Client.ViewModels;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// The DataTemplates of the dialog view models shown in the main window's dialog host. The
    /// handlers hand a password box's text and the secret box's key events to the dialog's view
    /// model.
    /// </summary>
    public partial class DialogTemplates : ResourceDictionary
    {
        public DialogTemplates()
        {
            // Loads the XAML part, which attaches the handlers below.
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so each
            // change is copied by hand.
            var box = (PasswordBox)sender;
            switch (box.DataContext)
            {
                case PasswordDialogViewModel vm:
                    vm.Password.Value = box.Password;
                    break;
                case OwnerPasswordDialogViewModel vm:
                    vm.Password.Value = box.Password;
                    break;
            }
        }

        /// <summary>
        /// Preview events reach this handler before the box applies the input, so the view model's
        /// command gets each typed text while it can still act on it.
        /// </summary>
        private void Secret_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            switch (((FrameworkElement)sender).DataContext)
            {
                case RasKeySecretDialogViewModel vm:
                    vm.NumberValidationCommand.Execute(e);
                    break;
                case DohKeySecretDialogViewModel vm:
                    vm.NumberValidationCommand.Execute(e);
                    break;
            }
        }

        /// <summary>
        /// Key presses, unlike text input, are routed here, again before the box handles them.
        /// </summary>
        private void Secret_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (((FrameworkElement)sender).DataContext)
            {
                case RasKeySecretDialogViewModel vm:
                    vm.SpaceIgnoranceCommand.Execute(e);
                    break;
                case DohKeySecretDialogViewModel vm:
                    vm.SpaceIgnoranceCommand.Execute(e);
                    break;
            }
        }
    }
}
