using System.Windows;

namespace ALTEVEL.Win.Client.ViewHelper
{
    /// <summary>
    /// Attached settings of the main window about the taskbar.
    /// </summary>
    public static class MetroWindowBehaviorOnTaskBar
    {
        /// <summary>
        /// Whether the window stays on the taskbar when it is minimized (else it is hidden). Bound
        /// in MainWindow.xaml to the view model's IsVisibleOnTaskbar and read when the window state
        /// changes.
        /// </summary>
        public static readonly DependencyProperty IsVisibleOnTaskbar = DependencyProperty.RegisterAttached(
            "IsVisibleOnTaskbar", typeof(BoolProperty), typeof(MetroWindowBehaviorOnTaskBar),
            new PropertyMetadata(new BoolProperty(true)));

        public static BoolProperty GetIsVisibleOnTaskbar(DependencyObject element)
        {
            return (BoolProperty)element.GetValue(IsVisibleOnTaskbar);
        }

        public static void SetIsVisibleOnTaskbar(DependencyObject element, BoolProperty value)
        {
            element.SetValue(IsVisibleOnTaskbar, value);
        }
    }
}
