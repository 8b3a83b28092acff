using Prism.Events;
using ALTEVEL.Win.Client.ViewHelper.PubSubEvents;
using System.Windows;
using System.Windows.Controls;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// Interaction logic for ClientPolicySettingView.xaml
    /// </summary>
    public partial class ClientPolicySettingView : UserControl
    {
        public ClientPolicySettingView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            // Only names of generated XAML fields, such as UseProxy, are found, and the scroll
            // viewer brings that element into view; an unknown name or a non-element field is
            // ignored without error.
            eventAggregator.GetEvent<ScrollToElementEvent>().Subscribe((elementName) =>
            {
                var field = GetType().GetField(elementName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var control = field?.GetValue(this) as FrameworkElement;
                if (control != null)
                {
                    control.BringIntoView();
                }
            });
        }
    }
}
