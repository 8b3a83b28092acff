using MahApps.Metro.Controls;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for MetroPopupWindow.xaml
    /// </summary>
    public partial class MetroPopupWindow : MetroWindow
    {
        /// <summary>
        /// No logic of its own beyond loading its XAML.
        /// </summary>
        public MetroPopupWindow()
        {
            InitializeComponent();
        }
    }
}
