/*
 * Main window that forwards OpenHistoryEvent to the history view. When minimized, it either stays
 * on the taskbar or hides itself, depending on an attached setting.
 */
using ALTEVEL.Win.Client.ViewHelper;
using ALTEVEL.Win.Client.ViewHelper.PubSubEvents;
using MahApps.Metro.Controls;
using Prism.Events;
using System;
using System.Windows;

namespace ALTEVEL.Win.Client.Views
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow(IEventAggregator eventAggregator)
        {
            this.InitializeComponent();
            eventAggregator.GetEvent<OpenHistoryEvent>().Subscribe(HistoryView.ShowHistory);
        }

        private void MetroWindow_Closed(object sender, EventArgs e)
        {
        }

        public void MetroWindow_StateChanged(object sender, EventArgs args)
        {
            var visibleOnTaskbar = (BoolProperty)this.GetValue(MetroWindowBehaviorOnTaskBar.IsVisibleOnTaskbar);
            // Any state other than minimized shows the window again, undoing an earlier Hide.
            if (this.WindowState != WindowState.Minimized)
            {
                Show();
                return;
            }

            if (visibleOnTaskbar.Value)
            {
                this.WindowState = WindowState.Minimized;
                return;
            }

            // Without taskbar visibility, a minimized window is hidden entirely.
            Hide();
        }
    }
}
