/*
 * Shows a notification window that closes itself when its OK button is clicked.
 */
using System.Windows;

using MahApps.Metro.Controls;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for MetroNotificationWindow.xaml
    /// </summary>
    public partial class MetroNotificationWindow : MetroWindow
    {
        public MetroNotificationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closing is the only action taken; no result is set.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
