/*
 * Sets up the WPF application: at construction it picks the UI culture from the saved setting
 * profile and exposes localized strings and bitmaps from the embedded resources. OnStartup keeps
 * one running instance with a named mutex and a named auto-reset event that are shared across
 * processes. The first instance, or one started with /restart, waits on the event. Any later
 * instance signals the event and shuts itself down, which brings the first instance's main window
 * forward. On exit the profile is saved when its always-save flag is set, and the wait, mutex and
 * event are released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;
using pelveVel.Model;

namespace pelveVel
{
    public partial class App : Application
    {
        /// <summary>Log tags of the windows (LTAG) and of the dialog view models (LOG_CLASS).</summary>
        public const string LTAG = "APP";
        public const string LOG_CLASS = "APPVM";

        private CultureInfo mCulture;
        private Mutex mSingletonMutex;
        private RegisteredWaitHandle mBringToTopWait;

        public static List<string> old_dev_AlreadyClearLogList = new List<string>();
        public static List<string> old_dev_NeedClearLogList = new List<string>();

        ///<summary>
        /// Resource Manager for localizing strings and bitmaps
        ///</summary>
        public ResourceManager ResManager { get; private set; }

        ///<summary>
        /// Current UI Culture
        ///</summary>
        public CultureInfo Culture
        {
            get => mCulture;
            // A null value is ignored, and a culture with the same name as the current one changes
            // nothing. Otherwise the culture becomes the default for new threads and for the
            // current thread, so resource lookups and formatting follow it.
            private set
            {
                if (value != null)
                {
                    if (mCulture == null || value.Name != mCulture.Name)
                    {
                        mCulture = value;
                        CultureInfo.DefaultThreadCurrentCulture = value;
                        CultureInfo.DefaultThreadCurrentUICulture = value;
                        Thread.CurrentThread.CurrentCulture = value;
                        Thread.CurrentThread.CurrentUICulture = value;
                    }
                }
            }
        }

        public EventWaitHandle BringToTopEvent { get; private set; }

        public static App Current => (App)Application.Current;

        public App()
        {
            ResManager = new ResourceManager("pelveVel.Properties.Resources", GetType().Assembly);
            try
            {
                // An empty Language setting keeps the thread's current UI culture; a name that
                // GetCultureInfo rejects falls back to that culture in the catch below.
                Culture = string.IsNullOrEmpty(AppSettingProfile.Language) ? Thread.CurrentThread.CurrentUICulture
                    : CultureInfo.GetCultureInfo(AppSettingProfile.Language);
            }
            catch (Exception) // unsupported language set by user
            {
                Culture = Thread.CurrentThread.CurrentUICulture;
            }
        }

        public static string L10String(string sid) => Current.GetString(sid);

        public string GetString(string sid) => ResManager.GetString(sid);

        public static System.Drawing.Bitmap LoadBitmap(string name) => Current.GetBitmap(name);

        public System.Drawing.Bitmap GetBitmap(string name) => ResManager.GetObject(name) as System.Drawing.Bitmap;

        public void Restart()
        {
            // The new process starts while this one may still hold the singleton mutex, so the
            // /restart argument lets it pass the check in OnStartup instead of exiting as a
            // duplicate.
            Process.Start(ResourceAssembly.Location, "/restart");
            Shutdown();
        }


        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            mSingletonMutex = new Mutex(true, @"com.example.pelveVel.SingletonMutex", out var createdNew);
            BringToTopEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"com.example.pelveVel.BringToTopEvent");
            bool onlineLogEnabled = false;
            // The 4th parameter is newDatabase, which deletes the database when true.
            ObreLin.ObreLin.Init("Sample Vendor\\i-gotU_GPS", onlineLogEnabled, "pelveVel.log", false);
            ObreLin.Log.IsEnabled = AppSettingProfile.IsDebugEnabledOrDefault;

            // createdNew is false when another process already owns the mutex. The registered
            // callback runs on a thread pool thread each time the event is set, so it hands the
            // work to the dispatcher; the auto-reset event clears itself after releasing the wait.
            if (createdNew || e.Args.Any(p => p.Equals("/restart", StringComparison.OrdinalIgnoreCase)))
            {
                // A second instance sets BringToTopEvent before it shuts down: bring this one's window to the front.
                mBringToTopWait = ThreadPool.RegisterWaitForSingleObject(BringToTopEvent,
                    (state, timedOut) => Dispatcher.BeginInvoke(new Action(BringMainWindowToTop)), null, Timeout.Infinite, false);
                return;
            }


            // This is a second instance: it wakes the first one, turns off saving so its own exit
            // does not write the profile, then quits.
            BringToTopEvent.Set();
            AppSettingProfile.IsAlwaysSave = false;
            Shutdown();
        }

        private void BringMainWindowToTop()
        {
            if (MainWindow == null)
                return;
            if (MainWindow.WindowState == WindowState.Minimized)
                MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
            // Toggling Topmost on and off lifts the window above others without leaving it pinned
            // on top.
            MainWindow.Topmost = true;
            MainWindow.Topmost = false;
        }

        private static SettingProfile _appProfile = null;

        public SettingProfile AppSettingProfile
        {
            get
            {
                // The field is static, so the profile is created and read once, on first access,
                // and then shared.
                if (_appProfile == null)
                {
                    _appProfile = new SettingProfile();
                    _appProfile = _appProfile.Read();
                }
                return _appProfile;
            }
        }
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (AppSettingProfile.IsAlwaysSave)
            {
                AppSettingProfile.Save();
            }
            mBringToTopWait?.Unregister(null);
            mSingletonMutex.Dispose();
            BringToTopEvent.Dispose();
        }
    }
}
