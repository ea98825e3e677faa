/*
 * Migrates the local track database when the dialog loads and shows the result. UpgradeDB awaits
 * the migration and moves the bar through a Progress callback. IsDisableClose blocks closing until
 * the await completes, and exit_result becomes OK only on success.
 */
using System;

using System.Windows;
using System.Windows.Media;
using System.ComponentModel;

using ObreLin;
using ObreLin.Data;


namespace pelveVel.View
{
    /// <summary>
    /// DBUpgradeWnd.xaml: Interaction logic
    /// </summary>
    public partial class DBUpgradeWnd : Window
    {
        #region Properties.
        /// <summary>
        /// Checked by upgradeDB_Dlg_Closing; true from the start of UpgradeDB until it finishes.
        /// </summary>
        public bool IsDisableClose = false;

        public MessageBoxResult exit_result = MessageBoxResult.Cancel;
        #endregion


        #region Class initials.
        public DBUpgradeWnd()
        {
            InitializeComponent();

            // Migration is started from Loaded so the dialog is visible before the work begins.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ProcessMsg.Content = App.L10String("msgWaitForUpgradeDB");
            UpgradeResultMsg.Text = "";
            UpgradeProgress.Value = 0.0;

            // Right now upgrade new DB version.
            UpgradeDB();
        }
        #endregion


        /// <summary>
        /// async void, so the caller cannot await it; the dialog signals completion only by
        /// enabling OK.
        /// </summary>
        async void UpgradeDB()
        {
            // Prevent user to close dialog.
            IsDisableClose = true;

            // Disable OK button here.
            OkBtn.IsEnabled = false;

            /*
                Migrate database.
            */
            var status = await GtDbManager.Instance.MigrateDatabaseAsync(new Progress<float>((percentage) =>
            {
                // The Progress object is created on the UI thread, so this runs there; the
                // reported value is assigned directly to a bar whose range is 0 to 100.
                UpgradeProgress.Value = percentage;

                Log.DebugFormat("KENT", $"UpgradeAsync - progress {percentage}");
            }));

            // Update the progress bar to 100%
            UpgradeProgress.Value = 100.0;

            // The bar was already forced to 100 before this check, so it shows full even on
            // failure; only the colors and texts differ.
            if (status == GtStatus.ERR_NONE)
            {
                Log.DebugFormat("KENT", $"UpgradeAsync - SUCCESS ... upgrade");

                ProcessMsg.Content = App.L10String("msgUpgradeDBFinish");
                ProcessMsg.Foreground = Brushes.DarkGreen;
                UpgradeResultMsg.Text = App.L10String("msgUpgradeSuccessDB");
                UpgradeResultMsg.Foreground = Brushes.DarkGreen;

                exit_result = MessageBoxResult.OK;
            }
            else
            {
                Log.DebugFormat("KENT", $"UpgradeAsync - ERROR code ({status.ToString()})");

                ProcessMsg.Content = App.L10String("msgUpgradeDBFinish");
                ProcessMsg.Foreground = Brushes.DarkRed;
                UpgradeResultMsg.Text = App.L10String("msgUpgradeErrorDB");
                UpgradeResultMsg.Foreground = Brushes.DarkRed;

                exit_result = MessageBoxResult.Cancel;
            }
            OkBtn.IsEnabled = true;

            // Cleared after OK is enabled, so from here either OK or the X button closes the
            // window with the exit_result set above.
            IsDisableClose = false;
        }


        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void upgradeDB_Dlg_Closing(object sender, CancelEventArgs e)
        {
            if (IsDisableClose == true)
            {
                // Cancelling here makes the X button do nothing while the migration runs.
                e.Cancel = true;
                return;
            }
        }
    }
}
