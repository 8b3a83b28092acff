using System.Windows.Controls;
using ALTEVEL.Win.Client.ViewModels;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for DiagView.xaml
    /// </summary>
    public partial class DiagView : UserControl
    {
        public DiagView()
        {
            InitializeComponent();

            // Each diagnosis run sets ResetScroll, which brings the results back to the top.
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is DiagViewModel vm)
                {
                    vm.ResetScroll.Subscribe(_ => scrollViewer.ScrollToTop());
                }
            };
        }
    }
}
