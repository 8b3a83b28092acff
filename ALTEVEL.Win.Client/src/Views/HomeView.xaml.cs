using System.Linq;
using System.Windows.Controls;
using ALTEVEL.Win.Client.ViewModels;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the selected servers to the view model's SelectionChangedCommand.
        /// </summary>
        private void RasKeyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is HomeViewModel vm)
            {
                vm.SelectionChangedCommand.Execute(rasKeyList.SelectedItems.Cast<object>().ToArray());
            }
        }
    }
}
