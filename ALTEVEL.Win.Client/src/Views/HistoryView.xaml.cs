/*
 * Keeps a single history window: ShowHistory creates it on first use with a view model from the
 * app container, restores it from minimized and brings it forward.
 */
using System.ComponentModel;
using MahApps.Metro.Controls;
using ALTEVEL.Win.Client.ViewModels;
using Unity;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for HistoryView.xaml
    /// </summary>
    public partial class HistoryView : MetroWindow
    {

        private HistoryView()
        {
            InitializeComponent();
            DataContext = App.Container.Resolve<HistoryViewModel>();
        }

        private void History_Closing(object sender, CancelEventArgs e)
        {
            // Dropping the instance makes the next ShowHistory build a new window instead of
            // reusing the closed one.
            window = null;
        }

        private static HistoryView window;
        internal static void ShowHistory()
        {
            if (window == null)
                window = new HistoryView();

            if (window.WindowState == System.Windows.WindowState.Minimized)
            {
                window.WindowState = System.Windows.WindowState.Normal;
            }
            window.Activate();
            window.Show();

        }
    }

}
