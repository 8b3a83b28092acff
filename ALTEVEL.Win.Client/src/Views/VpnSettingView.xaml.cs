/*
 * Settings view that answers ScrollToElementEvent by scrolling its content to the bottom.
 */
using Prism.Events;
using Prism.Ioc;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ALTEVEL.Win.Client.ViewHelper;
using ALTEVEL.Win.Client.ViewHelper.PubSubEvents;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// VpnSettingView.xaml の相互作用ロジック
    /// </summary>
    public partial class VpnSettingView : UserControl
    {
        public VpnSettingView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            eventAggregator.GetEvent<ScrollToElementEvent>().Subscribe(elementName =>
            {
                // The name is matched against non-public instance fields, such as those generated
                // for named XAML elements. The view scrolls to the bottom rather than to the
                // element itself, and unknown names are ignored.
                if (this.GetType().GetField(elementName,
                    BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this) is FrameworkElement)
                {
                    scrollViewer.ScrollToBottom();
                }
            });
        }
    }
}
