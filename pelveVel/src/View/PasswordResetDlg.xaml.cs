/*
 * Confirmation dialog for resetting the device. OK stays disabled until the ResetDevice checkbox
 * is checked, and the two messages turn bold while it is checked. OK sets exit_result to OK;
 * Cancel and the title bar leave it Cancel, which the caller reads after ShowDialog.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using pelveVel.Utils;

namespace pelveVel.View
{
    /// <summary>
    /// PasswordResetDlg.xaml 的互動邏輯
    /// </summary>
    public partial class PasswordResetDlg : Window
    {
        public MessageBoxResult exit_result = MessageBoxResult.Cancel;

        public PasswordResetDlg()
        {
            InitializeComponent();
        }

        private void ResetDevice_Checked(object sender, RoutedEventArgs e)
        {
            OkBtn.IsEnabled = true;
            ResetCheckboxMsg.FontWeight = FontWeights.Bold;
            ResetDeviceMsg.FontWeight = FontWeights.Bold;
        }

        private void ResetDevice_Unchecked(object sender, RoutedEventArgs e)
        {
            OkBtn.IsEnabled = false;
            ResetCheckboxMsg.FontWeight = FontWeights.Normal;
            ResetDeviceMsg.FontWeight = FontWeights.Normal;
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ImageSource err_img;
            // The system error icon is converted to a BitmapSource, and the intermediate GDI
            // bitmap is disposed by the using block.
            using (Bitmap bmp = SystemIcons.Error.ToBitmap())
            {
                err_img = bmp.ToBitmapSource();
            }

            IconImage.Source = err_img;
            // OK starts disabled because the checkbox starts unchecked.
            OkBtn.IsEnabled = false;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            exit_result = MessageBoxResult.OK;
            this.Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
