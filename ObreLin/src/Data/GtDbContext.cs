/*
 * Sets up Entity Framework 6 to run over SQLite and supplies a context for the Devices table. The
 * configuration class registers the SQLite provider and turns off EF's database initializer, so
 * GtDbManager handles the schema and version number. Each context gets its connection from
 * CreateConnection. In-memory connection strings reuse one static connection that the context is
 * told not to own, while file-based strings get a fresh connection that the context disposes.
 * GtDbManager.Instance.Init() must have set a version before any context is built.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace ObreLin.Data
{
    internal class GtDbConfiguration : DbConfiguration
    {
        public GtDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            // Both invariant names are registered, so EF resolves to SQLite whichever provider
            // name it looks up.
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)) as DbProviderServices);
            // With a null initializer EF never creates or alters the schema; the tables come from
            // the SQL run in GtDbManager.CreateTables.
            SetDatabaseInitializer<GtDbContext>(null);
        }
    }

    //-----GtDbContext--------------------------

    [DbConfigurationType(typeof(GtDbConfiguration))]
    public class GtDbContext : DbContext
    {
        private GtTimezoneLookup mTimezoneLookup;
        private bool mIsDisposed;

        /// <summary>
        /// A single process-wide connection is reused by every in-memory context. An in-memory
        /// SQLite database exists only while its connection is open, so this connection is never
        /// handed to a context to dispose.
        /// </summary>
        internal static SQLiteConnection SharedConnection;

        /// <summary>
        /// With DATABASE_VERSION at 2, this is true only for version 1. Version 0 (not initialized)
        /// and newer versions are excluded.
        /// </summary>
        public bool IsMigrationNeeded => GtDbManager.Instance.DbVersion > 0 
                                       && GtDbManager.Instance.DbVersion < GtDbManager.DATABASE_VERSION;
        public DbSet<GtDeviceInfo> Devices { get; set; }

        internal GtTimezoneLookup TimezoneLookup => mTimezoneLookup ?? (mTimezoneLookup = new GtTimezoneLookup());

        /// <summary>
        ///     Constructor: Parameters are fed to base class's constructor. Thread-safety is guaranteed only if all parameters
        ///     are thread-safe.
        /// </summary>
        /// <param name="connString">SQLite DB Connection string</param>
        public GtDbContext(string connString) 
            : base(CreateConnection(connString), !IsSharedConnection(connString))
        {
            // Only 0 is rejected here; a failed version lookup that yields -1 still passes this
            // check.
            if (GtDbManager.Instance.DbVersion == 0)
                throw new GtException(GtStatus.ERR_NOT_INIT, "Call GtDbManager.Instance.Init() first!");

            Configuration.AutoDetectChangesEnabled = false;
        }

        internal static bool IsSharedConnection(string connString)
        {
            return connString.ToLower().Contains("mode=memory");
        }

        internal static SQLiteConnection CreateConnection(string connString)
        {
            // The first in-memory string creates the shared connection, and any later in-memory
            // string is ignored in favour of it.
            return   IsSharedConnection(connString)
                    ? SharedConnection ?? (SharedConnection = new SQLiteConnection(connString))
                    : new SQLiteConnection(connString);
        }

        internal static bool EnsureCompatibility(bool mayThrows = true)
        {
            switch (GtDbManager.Instance.Compatibility)
            {
                case GtCompatibility.NORMAL:            return true;

                case GtCompatibility.DATA_UPGRADABLE:   if (mayThrows) throw new GtException(GtStatus.ERR_INCOMPATIBLE, "DB should be migrated!");
                                                        break;
                case GtCompatibility.APPL_UPGRADABLE:   if (mayThrows) throw new GtException(GtStatus.ERR_INCOMPATIBLE, "Application should be upgraded!");
                                                        break;
                case GtCompatibility.UNKNOWN:           if (mayThrows) throw new GtException(GtStatus.ERR_DATABASE, "DB init failed!");
                                                        break;
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (mIsDisposed) return;

            base.Dispose(disposing);
            
            if (disposing)
            {
                // Dispose other fields...
                mTimezoneLookup?.Dispose();
            }

            mIsDisposed = true;
        }
    }
}
