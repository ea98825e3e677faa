/*
 * Defines the SDK's exception type carrying a GtStatus, the static entry point that picks the data
 * folder and starts logging and the database, and a logging facade over log4net. Init and
 * InitProduction both set AppDataFolder first. They then build the log file path from it, call
 * Log.Init, and only then start GtDbManager.Instance. GetPath derives every folder from
 * AppDataFolder, so it gives a useful answer only after one of the initializers has run. All
 * logging calls go through the root log4net repository, whose Threshold is the one on/off switch
 * shared by Log.Init and Log.IsEnabled.
 */
using System;
using System.IO;
using System.Reflection;
using ObreLin.Data;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace ObreLin
{
    /// <summary> SDK 调用异常 </summary>
    public class GtException : Exception
    {
        /// <summary>
        /// Status falls back to ERR_UNKNOWN when the caller gives no code, and the message is the
        /// framework default.
        /// </summary>
        public GtException(GtStatus status = GtStatus.ERR_UNKNOWN)
        {
            Status = status;
        }
        public GtException(GtStatus status, string message) : base(message)
        {
            Status = status;
        }
        /// <summary>
        /// Passes an empty message to the base, so the details come only from the inner exception.
        /// </summary>
        public GtException(GtStatus status, Exception innerException) : base("", innerException)
        {
            Status = status;
        }
        public GtException(GtStatus status, string message, Exception innerException) : base(message, innerException)
        {
            Status = status;
        }

        /// <summary> 调用失败返回状态码 </summary>
        public GtStatus Status { get; set; }

        /// <summary>
        /// Wraps the standard exception text with the status, e.g. "{Status=ERR_NOT_INIT,
        /// ObreLin.GtException: Call ObreLin.Init() first! ...}".
        /// </summary>
        public override string ToString()
        {
            return $"{{Status={Status}, {base.ToString()}}}";
        }
    }

    /// <summary> SDK 静态类 </summary>
    public static class ObreLin
    {
        public const bool LOG_ENABLED_DEFAULT = false;
        public static bool IsInit { get; private set; } = false;
        public static bool IsProductionMode { get; private set; } = false;
        /// <summary>
        /// Neither initializer sets this; callers assign it themselves.
        /// </summary>
        public static MassProdFlag ProductionFlags { get; set; }
        /// <summary>
        /// InitProduction sets this to 64, while Init leaves whatever value it already had (0 by
        /// default).
        /// </summary>
        public static int MaxLimitRecords { get; set; } // 最大记录数
        public static string AppDataFolder { get; private set; }
        /// <summary>
        /// A null or empty appDataFolder falls back to a built-in vendor path under the user's
        /// roaming ApplicationData folder; an absolute appDataFolder replaces that base, because
        /// Path.Combine keeps the last rooted part.
        /// </summary>
        public static void Init(string appDataFolder, bool logEnabled = false, string logFileNmae = "obrelin.log",
            bool newDatabase = false)
        {
            // Resets the flag in case InitProduction ran earlier, so the initializer called last
            // decides the mode.
            IsProductionMode = false;
            AppDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                !string.IsNullOrEmpty(appDataFolder) ? appDataFolder : "Sample Vendor\\Tracker_App");

            // Init log
            string fileName = Path.Combine(AppDataFolder, logFileNmae);
            Log.Init(logEnabled, fileName);
            // Runs after logging is configured, so database setup can already write log entries.
            GtDbManager.Instance.Init(newDatabase);
            IsInit = true;
        }

        /// <summary>
        /// Factory mode keeps data in a Data folder next to the executable instead of the user
        /// profile, and never asks for a new database.
        /// </summary>
        public static void InitProduction(bool logEnabled = false)
        {
            IsProductionMode = true;
            MaxLimitRecords = 64;
            AppDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

            // Init log
            var name = Assembly.GetCallingAssembly().GetName().Name;
            // Names the log after the assembly that called InitProduction, e.g. an assembly named
            // Station logs to Data\Station.log.
            string fileName = Path.Combine(AppDataFolder, $"{name}.log");
            Log.Init(logEnabled, fileName);
            GtDbManager.Instance.Init(false);
            IsInit = true;
        }

        internal static void CheckInitialized()
        {
            if (!IsInit) throw new GtException(GtStatus.ERR_NOT_INIT, "Call ObreLin.Init() first!");
        }

        /// <summary>
        /// DATA returns the root directly, and CACHE and DATABASE map to subfolders such as
        /// &lt;root&gt;\cache; any other value leaves subDir null and also returns the root. The
        /// folders are not created here.
        /// </summary>
        public static string GetPath(AppDirectory dir)
        {
            string subDir = null;
            switch (dir)
            {
                case AppDirectory.CACHE: subDir = "cache"; break;
                case AppDirectory.DATA: return AppDataFolder;
                case AppDirectory.DATABASE: subDir = "database"; break;
            }
            return subDir != null ? Path.Combine(AppDataFolder, subDir) : AppDataFolder;
        }
    }

    /// <summary> LOG Interface </summary>
    public static class Log
    {
        /// <summary>
        /// Both appenders are always attached; enabled only sets the repository Threshold, which
        /// IsEnabled can change later.
        /// </summary>
        public static void Init(bool enabled, string logFileName = null)
        {
            var repository = (Hierarchy)LogManager.GetRepository();

            // Init file log
            var fileAppender = new RollingFileAppender
            {
                File = string.IsNullOrEmpty(logFileName) ? "obrelin.log" : logFileName,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                DatePattern = "MM/dd/yy hh:mm:ss.fff",
                MaxSizeRollBackups = 3, // max file backup files
                MaximumFileSize = "5MB", // max per file size
                StaticLogFileName = true, // static file name
                Encoding = System.Text.Encoding.UTF8,
                Layout = new log4net.Layout.PatternLayout("%d [%-5p] %c(%thread) - %m%n")
            };
            // log4net appenders apply the properties set above only after ActivateOptions is
            // called.
            fileAppender.ActivateOptions();

            // Init trace(console) log
            var traceAppender = new TraceAppender
            {
                ImmediateFlush = true,
                Layout = new log4net.Layout.PatternLayout("%d{MM/dd/yy hh:mm:ss.fff} [%-5p](%thread) - %m%n"),
            };
            traceAppender.ActivateOptions();

            // Clearing the root first means calling Init again swaps the appenders instead of
            // doubling every line.
            repository.Root.RemoveAllAppenders();
            repository.Root.AddAppender(fileAppender);
            repository.Root.AddAppender(traceAppender);
            repository.Root.Level = Level.All;
            repository.Configured = true;

            repository.Threshold = enabled ? Level.All : Level.Off;

            // A handler is added on every call. On a crash it forces logging on even if it was
            // disabled, and writes a fatal entry with the thread's name and id.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var name = System.Threading.Thread.CurrentThread.Name;
                var id = System.Threading.Thread.CurrentThread.ManagedThreadId;
                var ex = e?.ExceptionObject as Exception;
                var msg = $"#### THREAD(\"{name}\", {id}) FATAL Exception!";

                IsEnabled = true; // Force enable log
                F("APP", msg, ex);
                if (ex != null) throw ex;
            };
        }

        /// <summary>
        /// Any threshold other than Off counts as enabled; the setter only ever stores All or Off.
        /// </summary>
        public static bool IsEnabled
        {
            get => ((Hierarchy)LogManager.GetRepository()).Threshold != Level.Off;
            set => ((Hierarchy)LogManager.GetRepository()).Threshold = value ? Level.All : Level.Off;
        }

        /// <summary>
        /// The tag becomes the logger name, which the file layout prints through %c.
        /// </summary>
        public static void D(string tag, object message) => LogManager.GetLogger(tag).Debug(message);
        public static void DebugFormat(string tag, string format, params object[] args) => LogManager.GetLogger(tag).DebugFormat(format, args);
        public static void I(string tag, object message) => LogManager.GetLogger(tag).Info(message);
        public static void InfoFormat(string tag, string format, params object[] args) => LogManager.GetLogger(tag).InfoFormat(format, args);
        public static void W(string tag, object message) => LogManager.GetLogger(tag).Warn(message);
        public static void WarnFormat(string tag, string format, params object[] args) => LogManager.GetLogger(tag).WarnFormat(format, args);
        public static void E(string tag, object message) => LogManager.GetLogger(tag).Error(message);
        /// <summary>
        /// The overloads that take an exception flush right after writing, so the entry is written
        /// out before the process may end.
        /// </summary>
        public static void E(string tag, object message, Exception exception)
        {
            LogManager.GetLogger(tag).Error(message, exception);
            FlushNow();
        }
        public static void ErrorFormat(string tag, string format, params object[] args) => LogManager.GetLogger(tag).ErrorFormat(format, args);
        public static void F(string tag, object message) => LogManager.GetLogger(tag).Fatal(message);
        public static void F(string tag, object message, Exception exception)
        {
            LogManager.GetLogger(tag).Fatal(message, exception);
            FlushNow();
        }
        public static void FatalFormat(string tag, string format, params object[] args) => LogManager.GetLogger(tag).FatalFormat(format, args);

        /// <summary>
        /// Only appenders derived from BufferingAppenderSkeleton are flushed; the as-cast turns
        /// every other appender into null, which is skipped.
        /// </summary>
        private static void FlushNow()
        {
            foreach (var a in LogManager.GetRepository().GetAppenders())
                (a as BufferingAppenderSkeleton)?.Flush();
        }
    }


}
