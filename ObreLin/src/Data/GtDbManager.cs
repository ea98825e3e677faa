using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObreLin.Utilities;

namespace ObreLin.Data
{
    public class GtDbManager
    {
        private static readonly Lazy<GtDbManager> mSingleton = new Lazy<GtDbManager>(() => new GtDbManager());
        private const string TAG = "DBM";
        private const string DATABASE_NAME_OLD = "gtlogger.db";
        private const string DATABASE_NAME_OLD_BACKUP = "_gtlogger_bk.db";
        private const string DATABASE_NAME_NEW = "gtdevice.db";
        private const string DATABASE_NAME_NEW_BACKUP = "_gtdevice_bk.db";
        private const bool DATABASE_RECREATION = false;             // For developer
        internal const int DATABASE_VERSION = 2;                    // A version number should be >= 1

        private string mDbSource;

        public static GtDbManager Instance => mSingleton.Value;
        public int DbVersion { get; private set; }

        public GtCompatibility Compatibility
        {
            get
            {
                switch (DbVersion)
                {
                    case 2:     return GtCompatibility.NORMAL;
                    case 1:     return GtCompatibility.DATA_UPGRADABLE;

                    default:    return DbVersion > 2
                                   ? GtCompatibility.APPL_UPGRADABLE
                                   : GtCompatibility.UNKNOWN;   // <= 0
                }
            }
        }

        public bool IsMigrating { get; }
        public GtDbContext NewDbContext => new GtDbContext(mDbSource);

        private GtDbManager()
        {
        }

        /// <summary>
        ///     Create DB file & tables if they don't exist. If DB file already exist then just open it & check DB version.
        /// </summary>
        /// <param name="recreate">If TRUE, DB will be recreated, i.e. DB file will be deleted & tables re-created.</param>
        public void Init(bool recreate = false)
        {
            var dbPath = ObreLin.GetPath(AppDirectory.DATABASE);
            if (!ObreLin.IsProductionMode && !Directory.Exists(dbPath))
                Directory.CreateDirectory(dbPath);

            var oldDbFile = Path.Combine(dbPath, DATABASE_NAME_OLD);
            var newDbFile = Path.Combine(dbPath, DATABASE_NAME_NEW);
            var oldDbEx = File.Exists(oldDbFile);
            var newDbEx = File.Exists(newDbFile);

            if (recreate)
            {
                Log.W(TAG, "Delete DB file (DATABASE_RECREATION)");
                Utils.DeleteFsEntry(oldDbFile);
                Utils.DeleteFsEntry(newDbFile);
                Utils.DeleteFsEntry(ObreLin.GetPath(AppDirectory.CACHE));

                newDbEx = oldDbEx = false;
            }

            if (newDbEx == oldDbEx)
            {
                if (oldDbEx)
                {
                    Log.W(TAG, "Case 4: Both new and old DB exist. DB has been migrated, but user has run the old software again! Discard cache");

                    var dbBk = Utils.GetUniqueFsEntry(Path.Combine(dbPath, DATABASE_NAME_OLD_BACKUP), true);
                    Utils.MoveFsEntry(oldDbFile, dbBk);

                    // Database migration & deployment will be performed when MigrateDatabase() is called
                    ObreLin.GetPath(AppDirectory.CACHE).DeleteFsEntry();
                };
            }
            else if (oldDbEx)
            {
                Log.D(TAG, "Case 2: DB needs to be migrated!");
                Utils.MoveFsEntry(oldDbFile, newDbFile);     // Just rename the file
            }
            // else Normal case: Either old or new, won't run both version concurrently (will cause illegal operation exception)

            // Prepare DB connection string
            mDbSource = ObreLin.IsProductionMode
                        ? $"data source=:memory:;mode=memory;cache=shared"     
                        : $"data source={newDbFile};foreign keys=true;";

            if ((oldDbEx | newDbEx) && GetDbVersion() < 0)  // Oops, DB ver. retrieval failed
            {
                Log.W(TAG, "Backup current DB file (DATABASE_INVALID ... ver. < 0) --> DATABASE_RECREATION");
                var dbBk = Utils.GetUniqueFsEntry(Path.Combine(dbPath, DATABASE_NAME_NEW_BACKUP), true);
                Utils.MoveFsEntry(newDbFile, dbBk);

                // Database migration & deployment will be performed when MigrateDatabase() is called
                ObreLin.GetPath(AppDirectory.CACHE).DeleteFsEntry();
                
                newDbEx = oldDbEx = false;
            }

            // First discard unrecoverable cases & situations, then proceed
            DbVersion = oldDbEx | newDbEx ? GetDbVersion() : CreateTables();    // Must be called after mDbSource init
        }

        /// <summary>
        ///     Migrate DB file! Return ERR_NONE if DB has been migrated; an error status otherwise.
        /// </summary>
        public async ValueTask<GtStatus> MigrateDatabaseAsync(IProgress<float> progress = null)
            // NOTE: Should do nothing if DB is of the newest version
        {
            var ret = GtStatus.ERR_NOT_AVAILABLE;
            try
            {
                var comp = Compatibility;
                Log.D(TAG, $"MigrateDatabase, comp={comp}");
                if (comp != GtCompatibility.DATA_UPGRADABLE) return ret = GtStatus.ERR_NOT_SUPPORT;

                ret = await Task.Run(() =>
                                     {
                                         var status = DbVersion == 1
                                                      ? GtDbUtils.MigrateFromV1(progress)
                                                      : GtStatus.ERR_NONE;
                                         return status;
                                     });

                if (ret == GtStatus.ERR_NONE)
                    SetDbVersion(DATABASE_VERSION);
            }
            catch (Exception ex)
            {
                Log.E(TAG, "Migrate failed!", ex);
                ret = ex is GtException ge ? ge.Status : GtStatus.ERR_INTERNAL;
            }
            finally
            {
                Log.D(TAG, $"MigrateDatabase< {ret}");
            }
            return ret;
        }

        /// <summary>
        ///     Create DB tables
        /// </summary>
        /// <returns>Database version; -1 if failed</returns>
        private int CreateTables()
        {
            Log.D(TAG, "Create DB tables");

            SQLiteConnection conn = null;
            try
            {
                conn = GtDbContext.CreateConnection(mDbSource);
                conn.Open();                        // MUST be opened!

                using (var cmd = new SQLiteCommand(conn))
                {
                    foreach (var sql in GtDeviceInfo.SqlCreationStatements
                                                    .Concat(GtWaypoint.SqlCreationStatements)
                                                    .Concat(GtEvent.SqlCreationStatements))
                    {
                        if (sql.IsNotEmpty())
                        {
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    cmd.CommandText = $"PRAGMA user_version = {DATABASE_VERSION}";      // Set the version!
                    cmd.ExecuteNonQuery();

                    return DATABASE_VERSION;
                }
            }
            catch (Exception ex)
            {
                Log.E(TAG, "CreateTables failed", ex);
                return -1;
            }
            finally
            {
                // Close connection if not shared
                if (!GtDbContext.IsSharedConnection(mDbSource))
                    conn?.Dispose();
            }
        }

        /// <summary>
        ///     Retrieve DB version
        /// </summary>
        /// <returns>DB version; -1 if failed</returns>
        private int GetDbVersion()
        {
            try
            {
                var obj = SQLiteCommand.Execute("PRAGMA user_version", SQLiteExecuteType.Scalar, mDbSource);
                Log.D(TAG, $"DB version={obj}");
                return obj is long v
                        ? (int)v
                        : -1;
            }
            catch (Exception ex)
            {
                Log.E(TAG, "GetDbVersion failed", ex);
                return -1;
            }
        }

        /// <summary>
        ///     Call this function to set updated version number
        /// </summary>
        private void SetDbVersion(int newVersion)
        {
            try
            {
                SQLiteCommand.Execute($"PRAGMA user_version = {newVersion}",
                                      SQLiteExecuteType.NonQuery, mDbSource);
                DbVersion = newVersion;
            }
            catch (Exception ex)
            {
                Log.E(TAG, $"SetDbVersion({newVersion}) failed", ex);
                throw;
            }
        }
    }
}
