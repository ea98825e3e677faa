/*
 * Hosts the map control in a separate window that is placed according to how many screens there
 * are. With more than one screen it fills the second screen at load. Otherwise, unless the
 * MapAlwaysOverMainWnd setting is on, it starts minimized and is restored and activated once the
 * dispatcher is idle. A user close is redirected to the main window, and the map control is
 * disposed only after the window has actually closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace pelveVel.View
{
    /// <summary>
    /// ExternalMapWnd.xaml 的互動邏輯
    /// </summary>
    public partial class ExternalMapWnd : Window
    {
        /// <summary>
        /// Main window that handles the close request; Closing uses it first and falls back to
        /// Owner when it is null.
        /// </summary>
        public MainWindow mainWnd = null;
        public ExternalMapWnd()
        {
            InitializeComponent();

            bool bMapOverMainWnd = (Application.Current as App).AppSettingProfile.MapAlwaysOverMainWnd;

            if (bMapOverMainWnd == false)
            {
                // Starting minimized lets Loaded bring the window up later, at idle priority,
                // instead of at once.
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Thread.Sleep runs on a pool thread, so the UI stays responsive for the 300 ms. The code
        /// after the await runs back on the UI thread, where the window can be restored and
        /// activated.
        /// </summary>
        public async void ForceBringUpWindowToTop(ExternalMapWnd anotherWnd)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "--> ExternalMapWnd::ForceBringUpWindowToTop()");

            await Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.Sleep(300);
            });

            anotherWnd.WindowState = WindowState.Normal;
            anotherWnd.Activate();
        }

        private async void ExternalMapWnd_Loaded(object sender, RoutedEventArgs e)
        {
            ObreLin.Log.DebugFormat(App.LTAG, "--> ExternalMapWnd::ExternalMapWnd_Loaded() >>>");

            if (Screen.AllScreens.Length > 1)
            {
                Screen secondScreen = Screen.AllScreens[1];

                // Left and Top are set before the window is maximized, so it maximizes on the
                // monitor that holds that point.
                this.Left = secondScreen.WorkingArea.Left;
                this.Top = secondScreen.WorkingArea.Top;
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                bool bMapOverMainWnd = (Application.Current as App).AppSettingProfile.MapAlwaysOverMainWnd;

                if (bMapOverMainWnd == false)
                {
                    ObreLin.Log.DebugFormat(App.LTAG, "--> BeginInvoke()...");
                    // The awaited operation finishes when ForceBringUpWindowToTop reaches its
                    // first await, not after the window has been restored.
                    await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action<ExternalMapWnd>(ForceBringUpWindowToTop), this);
                }
            }

            ObreLin.Log.DebugFormat(App.LTAG, "--> ExternalMapWnd::ExternalMapWnd_Loaded() <<<");
        }

        private async void ExternalMapWnd_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow mainWnd = (this.mainWnd != null) ? this.mainWnd : (MainWindow)this.Owner;

            if (mainWnd != null)
            {
                // The close is cancelled so the window stays open; the queued
                // MainWindow.CloseExternalMapWnd runs after this handler has returned.
                e.Cancel = true;
                await Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action<MainWindow>(MainWindow.CloseExternalMapWnd), mainWnd);
            }
        }


        private void ExternalMapWnd_Closed(object sender, EventArgs e)
        {
            MapCtrl.Dispose();
        }

        private void ExternalMapWnd_OnLocationChanged(object sender, EventArgs eventArgs)
        {
            MapCtrl.RepositionPopup(false);
        }

        private void ExternalMapWnd_OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState != System.Windows.WindowState.Minimized)
            {
                // A minimized window needs no repositioning, so only Normal and Maximized states
                // move the popup.
                MapCtrl.RepositionPopup(true);
            }
        }
    }
}
