/*
 * Edits the program's preferences through a view model and writes them to the application's
 * setting profile only on OK. The constructor installs a fresh SWSettingViewModel as DataContext,
 * fills the unit box with localised metric and imperial names, and sizes the window from the view
 * model. OK copies the unit choice into the profile and has the view model's OK command copy each
 * option, save the profile and close. Cancel closes without touching the profile, which leaves
 * exit_result at Cancel.
 */
using System.Collections.Generic;
using System.Windows;
using ObreLin;
using pelveVel.ViewModel;

namespace pelveVel.View
{
    /// <summary>
    /// SWSettingWnd.xaml 的互動邏輯
    /// </summary>
    public partial class SWSettingWnd : Window
    {
        public MessageBoxResult exit_result = MessageBoxResult.Cancel;
        private SWSettingViewModel ViewModel
        {
            get { return (SWSettingViewModel)DataContext; }
        }
        public SWSettingWnd()
        {
            Log.D("APPLOG", "SWSettingWnd()");
            this.InitializeComponent();

            // Must come before any use of ViewModel, which just casts DataContext.
            this.DataContext = new SWSettingViewModel();

            var unit_list = new List<string>();
            unit_list.Add(App.L10String("uiUnitMetric"));
            unit_list.Add(App.L10String("uiUnitImperial"));
            this.MeasureUnitComboBox.ItemsSource = unit_list;
            // Index 0 means metric and 1 means imperial, matching the order in which the names
            // were added.
            this.MeasureUnitComboBox.SelectedIndex = ((App)App.Current).AppSettingProfile.IsMetricOrDefault ? 0 : 1;

            this.Width = this.ViewModel.SWSettingDlgWidth;
        }

        private void SWCheckBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("APPLOG", $"[ACTION] --> SWSettingWnd::SWCheckBtn_Click()");

            // Opened modally with this window as owner, so the settings dialog waits until the
            // update check closes.
            var wnd = new CheckForUpdateWnd();
            wnd.Owner = this;
            wnd.ShowDialog();
        }

        /// <summary>
        /// Index 0 of the unit box maps to IsMetric true; the view model copies the other flags one
        /// to one before a single Save persists them all.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("APPLOG", $"[ACTION] --> SWSettingWnd::OkBtn_Click()");

            ((App)App.Current).AppSettingProfile.IsMetric = (MeasureUnitComboBox.SelectedIndex == 0) ? true : false;
            // The view model copies the other flags, saves the profile and closes this window.
            ViewModel.OnOkClick.Execute(this);

            // Set only after the save, so OK is reported just when the profile was written.
            exit_result = MessageBoxResult.OK;
        }
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Log.D("APPLOG", $"[ACTION] --> SWSettingWnd::CancelBtn_Click()");

            this.Close();
        }
    }
}
