/*
 * Backs the software settings dialog. The constructor copies each option from the application's
 * setting profile into a bindable property, and the dialog edits those copies. The OK command
 * writes them back, saves the profile and closes the window, so edits made here reach the profile
 * only through OK. Two width properties size the dialog and a label by the current UI culture.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using ObreLin;

namespace pelveVel.ViewModel
{
    class SWSettingViewModel : ViewModelBase
    {
        private string _message;
        public SWSettingViewModel()
        {
            Log.D(App.LOG_CLASS, "SWSettingViewModel()");

            this._message = string.Format("abcdefgh ijklmnop qrstuv wxyz 1234567890 abcdefgh ijklmnop qrstuv wxyz 1234567890 abcdefgh ijklmnop qrstuv wxyz 1234567890");

            // Each flag is raised by hand after it is set, because these automatic properties do
            // not notify on their own.
            this.EnableUpdateFWCheck = ((App)Application.Current).AppSettingProfile.EnableUpdateFWCheck;
            this.InvokePropertyChanged("EnableUpdateFWCheck");

            this.EnableWPointsOptimize = ((App)Application.Current).AppSettingProfile.EnableWPointsOptimize;
            this.InvokePropertyChanged("EnableWPointsOptimize");

            this.LaunchPlugInDevice = ((App)Application.Current).AppSettingProfile.LaunchPlugInDevice;
            this.InvokePropertyChanged("LaunchPlugInDevice");

            this.ClearDataAfterDownload = ((App)Application.Current).AppSettingProfile.ClearDataAfterDownload;
            this.InvokePropertyChanged("ClearDataAfterDownload");

            this.ShowStartIconOnMap = ((App)Application.Current).AppSettingProfile.ShowStartIconOnMap;
            this.InvokePropertyChanged("ShowStartIconOnMap");

            this.CombineScheduledWps = ((App)Application.Current).AppSettingProfile.CombineScheduledWps;
            this.InvokePropertyChanged("CombineScheduledWps");

            this.IsWpDispTimeUsingLocalTime = ((App)Application.Current).AppSettingProfile.IsWpDispTimeUsingLocalTime;
            this.InvokePropertyChanged("IsWpDispTimeUsingLocalTime");
            // Only the local-time flag is stored. The system-time flag starts as its complement,
            // so exactly one of the pair is selected, and it is not written back on OK.
            this.IsWpDispTimeUsingSysTime = !this.IsWpDispTimeUsingLocalTime;
            this.InvokePropertyChanged("IsWpDispTimeUsingSysTime");

            this.EnableUpdateSWCheck = ((App)Application.Current).AppSettingProfile.EnableUpdateSWCheck;
            this.InvokePropertyChanged("EnableUpdateSWCheck");

            this.MapAlwaysOverMainWnd = ((App)Application.Current).AppSettingProfile.MapAlwaysOverMainWnd;
            this.InvokePropertyChanged("MapAlwaysOverMainWnd");
        }

        public string CurrentMessage
        {
            get
            {
                return this._message;
            }
            set
            {
                Log.D(App.LOG_CLASS, "modify CurrentMessage() -> " + value.ToString());
                // The event fires only for a different text, so setting the same message again
                // does not refresh bindings.
                if (!value.Equals(this._message))
                {
                    this._message = value;
                    InvokePropertyChanged("CurrentMessage");
                }
            }
        }

        public double SWSettingDlgWidth
        {
            get
            {
                // The width is chosen by the culture's LCID; any culture not listed, including
                // 1033, gets the default of 535.
                switch (((App)Application.Current).Culture.LCID)
                {
                    case 1036: return 635;   // FR-fr
                    case 1031: return 590;   // DE-de
                    case 1041: return 590;   // JA-JP
                    case 1028: return 470;   // ZH-TW
                    case 1033:
                    default: return 535; // EN-us
                }
            }
        }

        public double MeasureLblWidth
        {
            get
            {
                // Uses the same LCID choice as SWSettingDlgWidth, with unlisted cultures falling
                // back to 150.
                switch (((App)Application.Current).Culture.LCID)
                {
                    case 1036: return 180;   // FR-fr
                    case 1031: return 180;   // DE-de
                    case 1041: return 100;   // JA-JP
                    case 1028: return 100;   // ZH-TW
                    case 1033:
                    default: return 150; // EN-us
                }
            }
        }

        /// <summary>
        /// These flags hold the dialog's working copies; the profile changes only in DoOkAction.
        /// </summary>
        public bool EnableUpdateFWCheck { get; set; }

        public bool EnableWPointsOptimize { get; set; }

        public bool LaunchPlugInDevice { get; set; }

        public bool ClearDataAfterDownload { get; set; }

        public bool ShowStartIconOnMap { get; set; }

        public bool CombineScheduledWps { get; set; }

        public bool IsWpDispTimeUsingSysTime { get; set; }

        public bool IsWpDispTimeUsingLocalTime { get; set; }

        public bool EnableUpdateSWCheck { get; set; }

        public bool MapAlwaysOverMainWnd { get; set; }

        /// <summary>
        /// Each read builds a new command; the window to act on arrives as the command parameter.
        /// </summary>
        public ICommand OnOkClick
        {
            get
            {
                Log.D(App.LOG_CLASS, "### OnOkClick() ... BTN click");
                return new DelegateCommand<Window>(DoOkAction, CanOkExecute);
            }
        }

        /// <summary>
        /// With a null window nothing is copied or saved, so the command parameter must be bound to
        /// the dialog itself.
        /// </summary>
        private void DoOkAction(Window window)
        {
            if (window != null)
            {
                Log.D(App.LOG_CLASS, "[ACTION] --> SWSettingViewModel::DoOkAction() - WND: " + window.ToString());

                ((App)Application.Current).AppSettingProfile.EnableUpdateFWCheck = this.EnableUpdateFWCheck;
                ((App)Application.Current).AppSettingProfile.EnableWPointsOptimize = this.EnableWPointsOptimize;
                ((App)Application.Current).AppSettingProfile.LaunchPlugInDevice = this.LaunchPlugInDevice;
                ((App)Application.Current).AppSettingProfile.ClearDataAfterDownload = this.ClearDataAfterDownload;
                ((App)Application.Current).AppSettingProfile.ShowStartIconOnMap = this.ShowStartIconOnMap;
                ((App)Application.Current).AppSettingProfile.CombineScheduledWps = this.CombineScheduledWps;
                ((App)Application.Current).AppSettingProfile.IsWpDispTimeUsingLocalTime = this.IsWpDispTimeUsingLocalTime;
                ((App)Application.Current).AppSettingProfile.EnableUpdateSWCheck = this.EnableUpdateSWCheck;
                ((App)Application.Current).AppSettingProfile.MapAlwaysOverMainWnd = this.MapAlwaysOverMainWnd;
                ((App)Application.Current).AppSettingProfile.Save();

                // Closing comes after Save, so the window is dismissed only once the profile has
                // been written.
                window.Close();
            }
        }

        /// <summary>
        /// Always true, so OK is never disabled.
        /// </summary>
        public bool CanOkExecute(Window window)
        {
            return true;
        }
    }
}
