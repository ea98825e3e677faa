/*
 * Picks the password dialog's icon from the requested device action. Assigning SetPwdDlgIcon
 * stores the mode and raises a change for GetPwdDlgIcon, so a binding re-reads the icon; any mode
 * other than the three listed gets the generic device image. Each read builds a new BitmapImage
 * from a pack URI in the application's Resources.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static pelveVel.App;
using pelveVel.View;

namespace pelveVel.ViewModel
{
    internal class PwdDlgViewModel : ViewModelBase
    {
        dialog_mode image_style;

        public BitmapImage GetPwdDlgIcon
        {
            get
            {
                if (image_style == dialog_mode.DOWNLOAD_DATA)
                    return new BitmapImage(new Uri("pack://application:,,,/Resources/device_download.png"));
                else if(image_style == dialog_mode.CLEAR_LOG)
                    return new BitmapImage(new Uri("pack://application:,,,/Resources/clear_log.png"));
                else if(image_style == dialog_mode.HW_SETTING)
                    return new BitmapImage(new Uri("pack://application:,,,/Resources/hw_setting.png"));

                return new BitmapImage(new Uri("pack://application:,,,/Resources/device.png"));
            }
        }

        public dialog_mode SetPwdDlgIcon
        {
            set
            {
                image_style =value;
                InvokePropertyChanged("GetPwdDlgIcon");
            }
        }

    }

}
