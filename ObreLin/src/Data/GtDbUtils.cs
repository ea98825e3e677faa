/*
 * Stores and queries device records, device events and waypoints in a SQLite database, and groups
 * waypoints into routes by session and by local calendar period. Device rows go through the Entity
 * Framework context. Events and waypoints are read and written with raw SQLite commands on fresh
 * connections built from that context's connection string, and the raw-SQL writers other than the
 * migration lock the context object so writes through one instance run one at a time. Two static
 * dictionaries cache devices by device ID and by row ID: GetDeviceItemsAsync rebuilds them,
 * AddDeviceItem and RemoveDeviceItem patch them, and the event and waypoint readers look up each
 * row's owner there, so a device must be cached before its rows are read. Paged readers return a
 * token for the next page, and MigrateFromV1 rebuilds the waypoint table while reporting progress.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObreLin.Device;
using ObreLin.Utilities;

namespace ObreLin.Data
{
    /// <summary>
    /// The only state is the two device caches. Every public method either takes a caller-owned
    /// GtDbContext or creates and disposes one itself, and a context passed in is never disposed
    /// here.
    /// </summary>
    public static class GtDbUtils
    {
        /// <summary>
        /// Log tag passed to every Log.E and Log.D call in this class.
        /// </summary>
        private const string TAG = "DBU";

        /// <summary>
        /// Calendar period GetRoutesAsync uses to build its DateGroup column. Each value picks a
        /// strftime pattern, and NONE yields an empty string so routes split by session alone.
        /// </summary>
        public enum DateGroup
        {
            /// <summary>
            /// Groups by local year, month and day, giving keys shaped like "YYYY,MM,DD";
            /// GetRoutesAsync also falls back to this pattern for any value outside the enum.
            /// </summary>
            DAY,
            /// <summary>
            /// Groups by local year and Monday-based week number (%W), with -1 in the month slot so
            /// every key keeps three comma-separated parts.
            /// </summary>
            WEEK,
            /// <summary>
            /// Groups by local year and month, with -1 in the day slot.
            /// </summary>
            MONTH,
            /// <summary>
            /// Groups by local year only, with -1 in both the month and day slots.
            /// </summary>
            YEAR,
            /// <summary> by session only </summary>
            NONE
        }
        
        /// <summary> Default maximum rows to be queried for each time </summary>
        public const int DEFAULT_QUERY_ITEMS = 90000;
        /// <summary> The value the <see cref="GtWaypoint.Session"/> need to be divided to get actual ID </summary>
        private const int SESSION_DIVIDED = 100_000_000;
        /// <summary> 是否按时区对路段分组 </summary>
        private const bool ROUTE_GROUPING_TIMEZONE = false;
        // DeviceID => Device Info
        private static Dictionary<string, GtDeviceInfo> sDeviceIdMap = new Dictionary<string, GtDeviceInfo>();
        // DevRowID => Device Info
        private static Dictionary<long, GtDeviceInfo> sDevRowIdMap = new Dictionary<long, GtDeviceInfo>();
        
        #region DeviceItem
        //<editor-fold desc="DeviceItem">
        public static async ValueTask<IEnumerable<GtDeviceInfo>> GetDeviceItemsAsync(GtDbContext dbContext = null)
        {
            // When the schema check fails, an empty sequence is returned and both caches keep
            // whatever they held before.
            if (!GtDbContext.EnsureCompatibility(false))
                return Enumerable.Empty<GtDeviceInfo>();

            List<GtDeviceInfo> devInfos;
            // A null context means a context is opened here and disposed once the list is loaded;
            // a passed-in context is used and left open.
            if (dbContext == null) {
                using (var db = GtDbManager.Instance.NewDbContext) {
                    devInfos = await db.Devices.ToListAsync();
                }
            } else {
                devInfos = await dbContext.Devices.ToListAsync();
            }
            // Both caches are replaced wholesale rather than merged. ToDictionary throws on a
            // duplicate DeviceID or RowID, and because the two assignments run one after the
            // other, a throw on the second leaves the first cache already replaced.
            sDeviceIdMap = devInfos.ToDictionary(d => d.DeviceID);    // → DEVICE ID
            sDevRowIdMap = devInfos.ToDictionary(d => d.RowID);       // → DEV ROW-ID
            return devInfos;
        }

        /// <summary>
        /// Opens a short-lived context for a single lookup, so the returned entity is no longer
        /// tracked by any live context once this returns.
        /// </summary>
        public static GtDeviceInfo GetDeviceItem(string deviceID)
        {
            using (var dbContext = GtDbManager.Instance.NewDbContext) {
                return GetDeviceItem(dbContext, deviceID);
            }
        }
        
        /// <summary>
        /// Returns null when no device has the given ID. Unlike AddDeviceItem, it does not branch
        /// on the compatibility check's return value.
        /// </summary>
        public static GtDeviceInfo GetDeviceItem(GtDbContext dbContext, string deviceID)
        {
            GtDbContext.EnsureCompatibility(true);
            // A DbContext instance cannot serve concurrent operations, so the lookup takes the
            // same monitor on the context object that the raw-SQL writers in this class take.
            lock (dbContext) {
                return dbContext.Devices.FirstOrDefault(d => d.DeviceID.Equals(deviceID));
            }
        }

        /// <summary> 添加设备信息到数据库 </summary>
        public static GtDeviceInfo AddDeviceItem(GtDeviceInfo devInfo, bool keepAliasName = false)
        {
            using GtDbContext dbContext = GtDbManager.Instance.NewDbContext;
            // The context declared just above is disposed when this method returns, after the
            // overload has saved its changes.
            return AddDeviceItem(dbContext, devInfo, keepAliasName);
        }

        /// <summary> 添加设备信息到数据库 </summary>
        public static GtDeviceInfo AddDeviceItem(GtDbContext dbContext, GtDeviceInfo devInfo, bool keepAliasName = false)
        {
            // Returns null without touching the database or the caches if the schema check fails.
            if (!GtDbContext.EnsureCompatibility(true)) return null;
            
            GtDeviceInfo rslt;
            // A missing DeviceID is rejected up front because it is the key for both the database
            // match and the ID cache.
            if (string.IsNullOrEmpty(devInfo.DeviceID)) {
                Log.E(TAG, "AddDeviceItem fail, DeviceID is empty!");
                rslt = null;
            } else {
                try {
                    // The match is by DeviceID, not RowID, so an incoming object with a stale or
                    // zero RowID still updates the right stored row.
                    var dbDev = dbContext.Devices.FirstOrDefault(d => d.DeviceID.Equals(devInfo.DeviceID));
                    if (dbDev == null) {            // NEW
                        // DbSet.Add returns the same object it is given, so here rslt and devInfo
                        // are one instance, and the later RowID copy writes the saved key back
                        // onto itself.
                        rslt = dbContext.Devices.Add(devInfo);
                        dbContext.SaveChanges();
                    } else {                        // UPDATE
                        // Snapshots the stored row before Copy overwrites it. The RowID and, with
                        // keepAliasName, the Alias, Description and ExtraInfo are restored from
                        // this snapshot below.
                        var oldRowID = new GtDeviceInfo(dbDev);
                        dbDev.Copy(devInfo);
                        // Whatever RowID Copy brought over, the stored key is put back so the
                        // entity keeps pointing at its existing row.
                        dbDev.RowID = oldRowID.RowID;
                        // Re-adding a device that RemoveDeviceItem flagged as hidden makes it
                        // visible again.
                        dbDev.Flags &= ~GtDeviceInfo.Flag.FLAG_HIDDEN;      // Remove hidden flag
                        // With keepAliasName the user-edited Alias, Description and ExtraInfo
                        // survive the update. The caller's object is patched too, so it matches
                        // what is saved and what the caches will hold.
                        if (keepAliasName) {
                            devInfo.Alias = oldRowID.Alias;
                            dbDev.Alias = oldRowID.Alias;
                            devInfo.Description = oldRowID.Description;
                            dbDev.Description = oldRowID.Description;
                            devInfo.ExtraInfo = oldRowID.ExtraInfo;
                            dbDev.ExtraInfo = oldRowID.ExtraInfo;
                        }

                        rslt = dbDev;
                        // Marking the entry Modified makes SaveChanges write every column of the
                        // row, not only the properties change tracking noticed.
                        dbContext.Entry(dbDev).State = EntityState.Modified;
                        dbContext.SaveChanges();
                    }

                    // The caches hold the caller's devInfo instance, not the tracked entity, so
                    // later edits to that object show through sDeviceIdMap and sDevRowIdMap.
                    devInfo.RowID = rslt.RowID;
                    sDeviceIdMap[devInfo.DeviceID] = devInfo;   // → DEVICE ID
                    sDevRowIdMap[devInfo.RowID] = devInfo;      // → DEV ROW-ID
                } catch (Exception ex) {
                    // Any failure is logged and reported as a null result. The caches are written
                    // only after a successful save, so they stay as they were on failure.
                    Log.E(TAG, $"AddDeviceItem fail! item={devInfo}", ex);
                    rslt = null;
                }
            }

            return rslt;
        }

        /// <summary>
        /// Opens and disposes its own context. Because asHidden defaults to true, the row is kept
        /// and only flagged unless the caller asks otherwise.
        /// </summary>
        public static void RemoveDeviceItem(string deviceId, bool asHidden = true)
        {
            using (var dbContext = GtDbManager.Instance.NewDbContext) {
                RemoveDeviceItem(dbContext, deviceId, asHidden);
            }
        }
        
        /// <summary>
        /// asHidden true keeps the device row and sets FLAG_HIDDEN; false deletes the row and drops
        /// the device from GtDeviceManager's cache. Either way the device leaves both caches, so
        /// readers that index sDevRowIdMap with its row ID throw inside their try blocks and return
        /// empty results until GetDeviceItemsAsync or AddDeviceItem caches it again.
        /// </summary>
        public static void RemoveDeviceItem(GtDbContext dbContext, string deviceId, bool asHidden = true)
        {
            try {
                var dbDev = dbContext.Devices.FirstOrDefault(d => d.DeviceID.Equals(deviceId));
                if (dbDev != null) {
                    if (asHidden) {
                        dbDev.Flags |= GtDeviceInfo.Flag.FLAG_HIDDEN;
                    } else {
                        dbContext.Devices.Remove(dbDev);
                        dbContext.Entry(dbDev).State = EntityState.Deleted;
                        GtDeviceManager.Instance.RemoveDeviceCache(deviceId);
                    }
                    // An unknown ID is a silent no-op, and every failure is logged and swallowed.
                    // A failed save skips the cache removal below, although on the delete path
                    // GtDeviceManager's cache has already been cleared by then.
                    dbContext.SaveChanges();

                    sDeviceIdMap.Remove(dbDev.DeviceID);
                    sDevRowIdMap.Remove(dbDev.RowID);
                }
            } catch (Exception ex) {
                Log.E(TAG, "RemoveDeviceItem fail! id=" + deviceId, ex);
            }
        }
        
        //</editor-fold>
        #endregion
        
        #region EventItem
        //<editor-fold desc="EventItem">
        /// <summary> 添加设备事件 </summary>
        /// <param name="newItem">Event</param>
        /// <param name="toDevRowId">Device row-id to associate with (物理关联)</param>
        /// <param name="single">whether to keep only one event of that type</param>
        public static int AddEventItem(GtEvent newItem, long toDevRowId, bool single)
        {
            // Wraps the overload in a short-lived context; the result is 1 when the event was
            // stored and 0 on failure.
            using (var dbContext = GtDbManager.Instance.NewDbContext) {
                return AddEventItem(dbContext, newItem, toDevRowId, single);
            }
        }
        
        /// <summary> 添加设备事件 </summary>
        /// <param name="newItem">Event</param>
        /// <param name="toDevRowId">Device row-id to associate with (物理关联)</param>
        /// <param name="single">whether to keep only one event of that type</param>
        public static int AddEventItem(GtDbContext dbContext,
            GtEvent newItem, long toDevRowId, bool single)
        {
            GtDbContext.EnsureCompatibility(true);
            
            try {
                // The owner row ID is set on the event before ToValues, so the DevRowID column in
                // the INSERT carries it.
                newItem.DevRowID = toDevRowId;
                var colParams = newItem.ToValues(null);
                // Each column name is paired with its parameter name in one array, so both joins
                // below walk the same order and the column list lines up with the VALUES list.
                var tempGroup = colParams.Select(pair => (pair.Key, pair.Value.ParameterName)).ToArray();
                var colNames = tempGroup.Select(t => t.Key);
                var paramNames = tempGroup.Select(t => t.ParameterName);
                // The lock orders this write against other writers on the same context object,
                // while the SQL itself runs on a separate connection built from the context's
                // connection string.
                lock (dbContext) {
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString)) {
                        dbConnection.Open();
                        using (var transaction = dbConnection.BeginTransaction()) {
                            // With single set, earlier events of the same What for this device are
                            // deleted inside the same transaction as the insert, so other
                            // connections see either the old event or the new one.
                            // SetDeviceSettings relies on this to keep one SETTINGS event per
                            // device.
                            if (single) {
                                // remove existing
                                using var cmdDelExist = dbConnection.CreateCommand();
                                cmdDelExist.CommandText = "DELETE FROM Events WHERE DevRowID=@devRowId AND What=@what";
                                cmdDelExist.Parameters.Add(new SQLiteParameter("@devRowId", toDevRowId));
                                cmdDelExist.Parameters.Add(new SQLiteParameter("@what", newItem.What));
                                cmdDelExist.ExecuteNonQuery();
                            }
                            
                            using var cmdInsert = dbConnection.CreateCommand();
                            cmdInsert.CommandText = $"INSERT INTO Events ({string.Join(",", colNames)}) " +
                                                    $"VALUES ({string.Join(",", paramNames)})";
                            // The dictionary's SQLiteParameter objects are attached directly, so
                            // the values they hold now are what get inserted.
                            cmdInsert.Parameters.AddRange(colParams.Values.ToArray());
                            cmdInsert.ExecuteNonQuery();
                            
                            using var cmdGetID = dbConnection.CreateCommand();
                            // last_insert_rowid() is scoped to the connection, and this connection
                            // belongs to this call alone, so it reports the row just inserted;
                            // ExecuteScalar keeps only the first value.
                            cmdGetID.CommandText = $"SELECT last_insert_rowid() FROM Events";
                            // The new row ID is written back onto the caller's event object.
                            newItem.ID = (long)cmdGetID.ExecuteScalar();

                            // If anything above throws, the transaction is disposed without Commit
                            // and SQLite rolls it back, so neither the delete nor the insert
                            // persists.
                            transaction.Commit();
                            return 1;
                        }
                    }
                }
            } catch (Exception ex) {
                // Failures are logged and returned as 0 rather than thrown.
                Log.E(TAG, $"AddEventItem fail! item={newItem}, exception={ex}");
                return 0;
            }
        }
        
        // queryToken is lastQueried
        /// <summary> 查询设备事件记录 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceId">Device ID (Unique ID)</param>
        /// <param name="timeRange">Time range. null for all, lastQueried for from</param>
        /// <param name="type">Type. null for all</param>
        /// <param name="queryToken">查询令牌：下次查询时作为 timeFrom 使用，降序查询时无效</param>
        /// <param name="maxCount">每次查询最多记录数</param>
        /// <param name="cancelToken">Cancel Token</param>
        public static async ValueTask<(long queryToken, List<GtEvent> events)> GetEventItemsAsync(
            GtDbContext dbContext, string deviceId, Range<DateTime> timeRange, GtEventType? type = null,
            long queryToken = 0, int maxCount = DEFAULT_QUERY_ITEMS, CancellationToken cancelToken = default)
        {
            // Resolves the device ID to its row ID through the database rather than sDeviceIdMap,
            // then delegates. An unknown ID gives token 0 and an empty list.
            var devInfo = GetDeviceItem(dbContext, deviceId);
            if (devInfo == null) {
                Log.E(TAG, "GetEventItemsAsync fail! Invalid deviceID");
                return (0, new List<GtEvent>());
            }

            return await GetEventItemsAsync(dbContext, devInfo.RowID, timeRange, type, queryToken, maxCount, cancelToken);
        }
        
        // queryToken is lastQueried
        public static async Task<(long queryToken, List<GtEvent> events)> GetEventItemsAsync(
            GtDbContext dbContext, long deviceRowId, Range<DateTime> timeRange, GtEventType? type = null,
            long queryToken = 0, int maxCount = DEFAULT_QUERY_ITEMS, CancellationToken cancelToken = default)
        {
            GtDbContext.EnsureCompatibility(true);

            // Range ends become UTC Unix milliseconds. An unset Min means timestamp 0 and an unset
            // Max means the current time, so both default ends together cover every stored event
            // up to now.
            var tsFrom = timeRange.Min != default ? new DateTimeOffset(timeRange.Min.ToUniversalTime()).ToUnixTimeMilliseconds() : 0L;
            var tsTo = timeRange.Max != default ? new DateTimeOffset(timeRange.Max.ToUniversalTime()).ToUnixTimeMilliseconds() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A nonzero token replaces the lower bound outright, so paging resumes just after the
            // previous page's newest event even when timeRange.Min lies later.
            if (queryToken != 0) tsFrom = queryToken;  // can not overflow, since add(1)
            try {
                // The query runs on a thread-pool thread. The cancel token only stops the task
                // from starting; it is not checked while rows are read.
                return await Task.Run(() => {
                    var events = new List<GtEvent>();
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                    using (var cmd = dbConnection.CreateCommand()) {
                        dbConnection.Open();
                        // BETWEEN is inclusive at both ends, and maxCount is interpolated as the
                        // LIMIT. Order is always ascending by Timestamp, so each page holds the
                        // oldest matching events.
                        cmd.CommandText = type == null ?
                            "SELECT * FROM Events WHERE DevRowID=@devRowId AND (Timestamp BETWEEN @fromTs AND @endTs) ORDER BY Timestamp " +
                            $"LIMIT {maxCount}"
                            :
                            "SELECT * FROM Events WHERE DevRowID=@devRowId AND (Timestamp BETWEEN @fromTs AND @endTs) AND What=@what ORDER BY Timestamp " +
                            $"LIMIT {maxCount}";
                        cmd.Parameters.Add(new SQLiteParameter("@devRowId", deviceRowId));
                        cmd.Parameters.Add(new SQLiteParameter("@fromTs", tsFrom));
                        cmd.Parameters.Add(new SQLiteParameter("@endTs", tsTo));
                        if (type != null)
                            cmd.Parameters.Add(new SQLiteParameter("@what", (int)type.Value));
                        using var reader = cmd.ExecuteReader();
                        while (reader.Read()) {
                            var item = GtEvent.CreateFrom(reader);
                            // The owner comes from the row-ID cache. A DevRowID missing from it
                            // throws, and the catch below turns that into token 0 and an empty
                            // list.
                            item.Owner = sDevRowIdMap[item.DevRowID];   // 直接补上，非逻辑关联
                            events.Add(item);
                        }
                        // max token + 1, 避免本次读取最后项在下次读取到
                        var queryToken2 = events.Count > 0 ? events.Max(w => w.Timestamp) + 1 : queryToken;
                        return (queryToken2, events);
                    } //using
                }, cancelToken);    // Task.Run
            } catch (Exception ex) {
                // Errors, including a cancellation before the task starts, are logged and end as
                // token 0 with an empty list.
                Log.E(TAG, "GetEventItemsAsync fail", ex);
                return (0, new List<GtEvent>());
            }
        }

        /// <summary>
        /// Resolves the device ID and delegates. An unknown ID yields a default ValueTask whose
        /// result is null.
        /// </summary>
        public static ValueTask<GtSettings> GetDeviceSettingsAsync(GtDbContext dbContext, string deviceID, CancellationToken cancelToken = default)
        {
            var devInfo = GetDeviceItem(dbContext, deviceID);
            if (devInfo == null) {
                Log.E(TAG, "GetDeviceSettingsAsync fail! Invalid deviceID");
                return default;
            }

            return GetDeviceSettingsAsync(dbContext, devInfo.RowID, cancelToken);
        }
        
        /// <summary>
        /// Asks GetEventItemsAsync for at most one SETTINGS event, passing the default range and
        /// token 0, then parses that event's Description as JSON. No stored event gives null, and
        /// since SetDeviceSettings writes with single set, taking the first match is enough.
        /// </summary>
        public static async ValueTask<GtSettings> GetDeviceSettingsAsync(GtDbContext dbContext, long deviceRowID, CancellationToken cancelToken = default)
        {
            var (_, items) = await GetEventItemsAsync(
                dbContext, deviceRowID, default, GtEventType.SETTINGS, 0, 1, cancelToken);
            var item = items?.FirstOrDefault();
            var json = item?.Description;
            return json != null ? GtSettings.CreateFromJson(json) : null;
        }
        
        /// <summary>
        /// An unknown device ID returns an already completed default ValueTask, so awaiting it
        /// succeeds although nothing was written; only the log records the miss.
        /// </summary>
        public static ValueTask SetDeviceSettingsAsync(GtDbContext dbContext, string deviceID, GtSettings settings, CancellationToken cancelToken = default)
        {
            var devInfo = GetDeviceItem(dbContext, deviceID);
            if (devInfo == null) {
                Log.E(TAG, "SetDeviceSettings fail! Invalid deviceID");
                return default;
            }

            return SetDeviceSettingsAsync(dbContext, devInfo.RowID, settings, cancelToken);
        }
        
        /// <summary>
        /// Runs the synchronous write on the thread pool. A cancellation, whether before start or
        /// at the ThrowIfCancellationRequested check, is caught and logged like any other failure,
        /// so awaiting this does not throw for it.
        /// </summary>
        public static async ValueTask SetDeviceSettingsAsync(GtDbContext dbContext, long deviceRowID, GtSettings settings, CancellationToken cancelToken = default)
        {
            try {
                await Task.Run(() => {
                    cancelToken.ThrowIfCancellationRequested();
                    SetDeviceSettings(dbContext, deviceRowID, settings);
                }, cancelToken);
            } catch (Exception ex) {
                Log.E(TAG, "SetDeviceSettings fail!", ex);
            }
        }
        
        /// <summary>
        /// Serialises the settings to JSON and stores them in a new SETTINGS event with single set,
        /// which replaces the device's earlier settings event. AddEventItem's 0-on-failure result
        /// is discarded, and exceptions thrown while building the event, such as from a null
        /// settings object, are logged here.
        /// </summary>
        internal static void SetDeviceSettings(this GtDbContext dbContext, long deviceRowID, GtSettings settings)
        {
            try {
                var item = new GtEvent(GtEventType.SETTINGS, deviceRowID, 0, settings.ToJson(false));
                AddEventItem(dbContext, item, deviceRowID, single: true);
            } catch (Exception ex) {
                Log.E(TAG, "SetDeviceSettings fail!", ex);
            }
        }
        //</editor-fold>
        #endregion
        
        #region WaypointItem
        //<editor-fold desc="WaypointItem">

        public static int AddWaypointItem(this GtDbContext dbContext, GtWaypoint point)
        {
            // Wraps the point in a one-element array; the result is 1 on success and 0 on failure.
            return AddWaypointItems(dbContext, new[] { point }, batch: false);
        }
        
        /// <summary> 保存停留点记录到数据库 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="points">记录集</param>
        /// <param name="batch">是否整批操作（OneTrack）</param>
        /// <returns></returns>
        public static int AddWaypointItems(this GtDbContext dbContext, IEnumerable<GtWaypoint> points, bool batch = false)
        {
            GtDbContext.EnsureCompatibility(true);

            // The first point fixes the column set for the whole batch, so every point must
            // produce the same ToValues keys. An empty sequence returns 0 before any connection is
            // opened.
            var point = points.FirstOrDefault();
            if (point == null) return 0;

            var colParams = point.ToValues(null);
            var tempGroup = colParams.Select(pair => (pair.Key, pair.Value.ParameterName)).ToArray();
            var colNames = tempGroup.Select(t => t.Key);
            var paramNames = tempGroup.Select(t => t.ParameterName);
            try {
                lock (dbContext) {
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString)) {
                        dbConnection.Open();
                        using (var transaction = dbConnection.BeginTransaction()) {
                            using (var cmd = dbConnection.CreateCommand()) {
                                // INSERT OR REPLACE lets a point that collides with an existing
                                // row on a unique constraint overwrite that row instead of failing
                                // the batch.
                                cmd.CommandText = "INSERT OR REPLACE INTO Waypoints " +
                                                  $"({string.Join(",", colNames)}) " +
                                                  $"VALUES ({string.Join(",", paramNames)})";
                                // The command keeps the parameter objects added here for every
                                // row, so each point's values reach the INSERT only through
                                // ToValues refilling this same dictionary.
                                cmd.Parameters.AddRange(colParams.Values.ToArray());
                                foreach (var wp in points) {
                                    // 2023/8/2 调整时区
                                    dbContext.TimezoneLookup.TryFillTimezoneRelated(wp);
                                    colParams = wp.ToValues(colParams);
                                    cmd.ExecuteNonQuery();
                                    // The owner is looked up after the row is written. A DevRowID
                                    // absent from sDevRowIdMap throws here and skips Commit, so
                                    // the whole batch rolls back and 0 is returned.
                                    wp.Owner = sDevRowIdMap[wp.DevRowID];   // 直接补上，非逻辑关联
                                }
                                transaction.Commit();
                            }
                        }
                    }
                }
                // The count is of the points passed in, not of rows the statements changed.
                return points.Count();
            } catch (Exception ex) {
                Log.E(TAG, "AddWaypointItems fail!", ex);
                return 0;
            }
        }
        
        /// <summary>
        /// Uses the device-ID cache instead of the database. An uncached ID, or a cached null
        /// entry, falls back to row ID 0.
        /// </summary>
        public static long GetMaxSessionID(GtDbContext dbContext, string deviceId)
        {
            return GetMaxSessionID(dbContext, sDeviceIdMap.TryGetValue(deviceId, out var devInfo) ? devInfo?.RowID ?? 0 : 0);
        }
        
        /// <summary>
        /// Sessions at or above SESSION_DIVIDED are excluded, so IDs made by JoinWaypointsAsync for
        /// new routes never raise the maximum; e.g. sessions 5, 42 and 100,000,042 give 42. With no
        /// matching row, MAX yields NULL, which arrives as DBNull rather than a long and maps to 0.
        /// </summary>
        public static long GetMaxSessionID(this GtDbContext dbContext, long deviceRowId)
        {
            var sqlText = "SELECT MAX(Session) FROM Waypoints " +
                          $"WHERE DevRowID={deviceRowId} AND Session<{SESSION_DIVIDED}";
            try {
                using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                using (var command = new SQLiteCommand(sqlText, dbConnection)) {
                    dbConnection.Open();
                    return command.ExecuteScalar() is long value ? value : 0;
                }
            } catch (Exception ex) {
                Log.E(TAG, "GetMaxSessionID fail", ex);
                return 0;
            }
        }
        
        /// <summary> 判断是否某设备的记录中有还没下载的记录 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceRowId">目标设备 DB-RowID (物理关联)</param>
        public static GtWaypointFlag GetDownloadPendingFlag(this GtDbContext dbContext, long deviceRowId)
        {
            // The row with Timestamp 0 carries a device's pending-download marker, and its Flags
            // value is what gets returned.
            var sqlText = $"SELECT Flags FROM Waypoints " +
                          $"WHERE DevRowID={deviceRowId} " +
                          $"AND Timestamp=0";
            try {
                using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                using (var command = new SQLiteCommand(sqlText, dbConnection)) {
                    dbConnection.Open();
                    // ReSharper disable once RedundantCast
                    return (GtWaypointFlag)(command.ExecuteScalar() ?? GtWaypointFlag.NORMAL);
                }
            } catch (Exception ex) {
                // Query errors are also reported as NORMAL, the same as no pending download.
                Log.E(TAG, "GetDownloadPendingFlag fail", ex);
                return GtWaypointFlag.NORMAL;
            }
        }
        
        /// <summary> 清除某设备的停留点记录中的 下载待执行 标记 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceRowId">目标设备 DB-RowID (物理关联)</param>
        public static void ClearDownloadPendingFlag(this GtDbContext dbContext, long deviceRowId)
        {
            // Deletes through RemoveWaypointItems with a default range. When that range reports
            // IsEmpty, the DELETE spans Timestamp long.MinValue through 0, so it takes the
            // Timestamp 0 marker row and leaves every row with a positive timestamp.
            RemoveWaypointItems(dbContext, deviceRowId, default);
        }

        /// <summary> 获取历史记录路段明细（全体路段） </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="dateType">日期分组类型</param>
        /// <param name="deviceRowId">目标设备 DB-RowID (物理关联)</param>
        /// <param name="timeRange">查询范围</param>
        /// <param name="trimRange">trim 范围</param>
        /// <param name="timeAsc"></param>
        /// <param name="incHidden"></param>
        /// <param name="cancelToken">Cancel Token</param>
        public static async Task<List<GtRoute>> GetRoutesAsync(GtDbContext dbContext,
            DateGroup dateType, long deviceRowId, Range<DateTime> timeRange, Range<int> trimRange,
            bool timeAsc = true, bool incHidden = false, CancellationToken cancelToken = default)
        {
            // NOTE: strftime will treat timestamp, either `INT` or `TEXT`, in UTC timezone
            var tsFrom = timeRange.Min != default ? new DateTimeOffset(timeRange.Min.ToUniversalTime()).ToUnixTimeMilliseconds() : 1L;  // not the pending-flag row (Timestamp 0)
            // An unset Max ends the query at the current time, so an all-default range lists
            // routes from timestamp 1 up to now.
            var tsTo   = timeRange.Max != default ? new DateTimeOffset(timeRange.Max.ToUniversalTime()).ToUnixTimeMilliseconds() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            string whatDateFormat;
            // Each case builds a strftime expression over local seconds, Timestamp/1000 plus
            // UtcOffset read as 'unixepoch', so grouping follows each point's local calendar
            // rather than UTC. Example: with UtcOffset 3600, a point at 23:30 UTC lands in the
            // next day's group.
            switch (dateType) {
            case DateGroup.DAY:
                whatDateFormat = $"strftime('%Y,%m,%d', Timestamp/1000+UtcOffset, 'unixepoch')";
                break;
            case DateGroup.WEEK:
                whatDateFormat = $"strftime('%Y,-1,%W', Timestamp/1000+UtcOffset, 'unixepoch')";
                break;
            case DateGroup.MONTH:
                whatDateFormat = $"strftime('%Y,%m,-1', Timestamp/1000+UtcOffset, 'unixepoch')";
                break;
            case DateGroup.YEAR:
                whatDateFormat = $"strftime('%Y,-1,-1', Timestamp/1000+UtcOffset, 'unixepoch')";
                break;
            case DateGroup.NONE:
                // A constant empty string gives every row the same DateGroup, so GROUP BY
                // DateGroup, Session groups by session alone.
                whatDateFormat = "''";
                break;
            default:
                whatDateFormat = $"strftime('%Y,%m,%d', Timestamp/1000+UtcOffset, 'unixepoch')";
                break;
            }

            var colDateGroup = $"{whatDateFormat} AS DateGroup";
            // Hidden rows are dropped by a numeric test: only Flags values below MASK_HIDDEN pass,
            // so a row with that bit or any higher bit set is left out.
            var filterFlags = incHidden ? "" : $"AND Flags<{(int)GtWaypointFlag.MASK_HIDDEN} ";
            var orderDir = timeAsc ? "" : "DESC";
            
            // Yields one row per pair of DateGroup and Session, with its first and last
            // timestamps, point count and summed distance. A session that crosses local midnight
            // under DAY grouping therefore becomes two routes, one per local day.
            var sql = $"SELECT {colDateGroup}, " +
                      $"Session, MIN(Timestamp), MAX(Timestamp), COUNT(DevRowID), SUM(Distance) " +
                      $"FROM Waypoints WHERE DevRowID=@devRowId AND (Timestamp BETWEEN @fromTs AND @endTs) " +
                      $"AND (Trim BETWEEN @minTrim AND " +
                      $"@maxTrim) {filterFlags}" +
                      $"GROUP BY DateGroup, Session ORDER BY Timestamp {orderDir}";
            
            try {
                return await Task.Run(() => {
                    var rslt = new List<GtRoute>();
                    // The device entity is fetched through EF on the pool thread and shared by
                    // every route. It is null when no device has that row ID, and if any route was
                    // found, reading its RowID in GetRouteEndpointTimezones then throws and the
                    // method returns an empty list.
                    var deviceInfo = dbContext.Devices.FirstOrDefault(d => d.RowID == deviceRowId);
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                    using (var cmd = new SQLiteCommand(dbConnection)) {
                        dbConnection.Open();
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(new SQLiteParameter("@devRowId", deviceRowId));
                        cmd.Parameters.Add(new SQLiteParameter("@fromTs", tsFrom));
                        cmd.Parameters.Add(new SQLiteParameter("@endTs", tsTo));
                        cmd.Parameters.Add(new SQLiteParameter("@minTrim", trimRange.Min));
                        cmd.Parameters.Add(new SQLiteParameter("@maxTrim", trimRange.Max));
                        using (var reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                var dateGroup = reader.GetString(0);
                                var session = reader.GetInt64(1);
                                // The value in the comment is a millisecond Unix timestamp. MIN
                                // and MAX are the endpoints of the session's points inside the
                                // queried range, not necessarily of the whole session.
                                var tsMin = reader.GetInt64(2);     // ts: 1654651881570
                                var tsMax = reader.GetInt64(3);
                                var count = reader.GetInt32(4);
                                // SUM is NULL when every Distance in the group is NULL, and that
                                // case becomes NaN rather than 0.
                                var distance = reader.IsDBNull(5) ? double.NaN : reader.GetDouble(5);
                                var item = new GtRoute(deviceInfo, dateGroup, session, tsMin, tsMax, count, distance, true);
                                rslt.Add(item);
                            }
                            // Runs on the same open connection before it is disposed, filling each
                            // route's local start and end times.
                            GetRouteEndpointTimezones(dbContext, dbConnection, rslt);
                            return rslt;
                        } //using
                    } //using
                }, cancelToken);    // Task.Run
            } catch (Exception ex) {
                // Failures, including a cancellation before the task starts, are logged and give
                // an empty list.
                Log.E(TAG, "GetRouteItemsAsync fail", ex);
                return new List<GtRoute>();
            }
        }

        /// <summary>
        /// For each route, reads the full waypoint rows at its start and end timestamps to get
        /// timezone-corrected local times. It reuses the caller's open connection and a single
        /// command for all routes.
        /// </summary>
        private static void GetRouteEndpointTimezones(
            GtDbContext dbContext, SQLiteConnection dbConnection, IEnumerable<GtRoute> routes)
        {
            // sqlTs1 is used when a route's start and end timestamps coincide. sqlTs2 returns both
            // endpoint rows, ordered so the start row is read first.
            var sqlTs1 = "SELECT * FROM Waypoints WHERE DevRowID=@devRowId AND Timestamp=@fromTs " +
                         "ORDER BY Timestamp";
            var sqlTs2 = "SELECT * FROM Waypoints WHERE DevRowID=@devRowId AND (Timestamp=@fromTs OR Timestamp=@endTs) " +
                         "ORDER BY Timestamp";
            
            using var cmd = new SQLiteCommand(dbConnection);
            foreach (var route in routes) {
                cmd.CommandText = route.StartTimestamp == route.EndTimestamp ? sqlTs1 : sqlTs2;
                cmd.Parameters.Add(new SQLiteParameter("@devRowId", route.DeviceInfo.RowID));
                cmd.Parameters.Add(new SQLiteParameter("@fromTs", route.StartTimestamp));
                cmd.Parameters.Add(new SQLiteParameter("@endTs", route.EndTimestamp));
                using var reader = cmd.ExecuteReader();
                var readCount = 0;
                while (reader.Read()) {
                    var wp = GtWaypoint.CreateFrom(reader);
                    dbContext.TimezoneLookup.TryFillTimezoneRelated(wp);
                    // The first row read sets the start time and each later row sets the end time,
                    // so if several rows share the end timestamp, the last one read wins.
                    if (++readCount == 1) {
                        route.StartFixedLocalTime = wp.FixedLocalTime;
                    } else {
                        route.EndFixedLocalTime = wp.FixedLocalTime;
                    }
                }
                
                // set end time as start time if no end time found
                if (readCount == 1) {
                    // When only one row came back, the end time copies the start time; with no
                    // rows, neither time is touched.
                    route.EndFixedLocalTime = route.StartFixedLocalTime;
                }
                
                // 清空参数，为下一个查询使用同一个 cmd
                cmd.Parameters.Clear();
                // Parameters.Add appends, so without Clear the next route would carry a second set
                // of same-named parameters. Reset readies the command for its next execution.
                cmd.Reset();
            } //foreach
        }

        // 优化方案上选择2022/9/14：主动订立时牺牲一定的流畅性（消耗 100ms 级时间）
        public static async Task GetRouteEndpointFlagsAsync(
            GtDbContext dbContext, IEnumerable<GtRoute> routes, CancellationToken cancelToken = default)
        {
            // Same endpoint lookup as GetRouteEndpointTimezones, but reading only Flags and on a
            // connection of its own on the pool thread, so it can run after GetRoutesAsync has
            // returned.
            var sqlTs1 = "SELECT Flags FROM Waypoints WHERE DevRowID=@devRowId AND Timestamp=@fromTs " +
                         "ORDER BY Timestamp";
            var sqlTs2 = "SELECT Flags FROM Waypoints WHERE DevRowID=@devRowId AND (Timestamp=@fromTs OR Timestamp=@endTs) " +
                         "ORDER BY Timestamp";

            try {
                await Task.Run(() => {
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                    using (var cmd = new SQLiteCommand(dbConnection)) {
                        dbConnection.Open();
                        foreach (var route in routes) {
                            cmd.CommandText = route.StartTimestamp == route.EndTimestamp ? sqlTs1 : sqlTs2;
                            cmd.Parameters.Add(new SQLiteParameter("@devRowId", route.DeviceInfo.RowID));
                            cmd.Parameters.Add(new SQLiteParameter("@fromTs", route.StartTimestamp));
                            cmd.Parameters.Add(new SQLiteParameter("@endTs", route.EndTimestamp));
                            using var reader = cmd.ExecuteReader();
                            var readCount = 0;
                            while (reader.Read()) {
                                var flags = reader.GetInt32(0);
                                if (++readCount == 1) {
                                    route.FirstWaypointFlags = (GtWaypointFlag)flags;
                                } else {
                                    route.LastWaypointFlags = (GtWaypointFlag)flags;
                                }
                            }
                            
                            // set last flags as first flags if no end waypoint found
                            if (readCount == 1) {
                                // With one row, the last flags copy the first; with none, both
                                // keep their earlier values.
                                route.LastWaypointFlags = route.FirstWaypointFlags;
                            }

                            // 清空参数，为下一个查询使用同一个 cmd
                            cmd.Parameters.Clear();
                            cmd.Reset();
                        } //foreach
                    } //using
                }, cancelToken);    // Task.Run
            } catch (Exception ex) {
                // Errors and cancellation are logged and swallowed. Routes processed before a
                // failure keep the flags already written to them.
                Log.E(TAG, "GetRouteEndpointFlagsAsync fail", ex);
            }
        }
        
        /// <summary> 获取历史记录路段的停留点明细 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="route">目标路段</param>
        /// <param name="trimRange">trim 范围</param>
        /// <param name="timeAsc"></param>
        /// <param name="incHidden"></param>
        /// <param name="queryToken"></param>
        /// <param name="maxCount"></param>
        /// <param name="cancelToken">Cancel Token</param>
        public static async Task<(long queryToken, List<GtWaypoint> waypoints)> GetRouteWaypointsAsync(
            GtDbContext dbContext, GtRoute route, Range<int> trimRange = default, bool timeAsc = true, bool incHidden = false,
            long queryToken = 0, int maxCount = DEFAULT_QUERY_ITEMS, CancellationToken cancelToken = default)
        {
            // The route's start and end times become the time range. The query below filters by
            // device and time, not by Session, so points of other sessions that fall inside that
            // span are returned too.
            var timeRange = new Range<DateTime>(route.StartTime, route.EndTime);
            var args = await GetWaypointItemsAsync(dbContext, route.DeviceInfo.RowID, timeRange,
                trimRange, timeAsc, incHidden, queryToken, maxCount, cancelToken);

            // Token 0 marks a first page, which replaces route.Waypoints; any other token appends
            // the page to what the route already holds.
            if (queryToken == 0) {
                route.Waypoints = args.waypoints;
            } else {
                route.AddWaypoints(args.waypoints);
            }
            return args;
        }
        
        // queryToken is lastQueried
        /// <summary> 获取历史记录停留点明细 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceId">Device ID (Unique ID)</param>
        /// <param name="timeRange">Time range. null for all, lastQueried for from</param>
        /// <param name="trimRange">trim 范围</param>
        /// <param name="timeAsc"></param>
        /// <param name="incHidden"></param>
        /// <param name="queryToken">查询令牌：下次查询时作为 timeFrom 使用，降序查询时无效</param>
        /// <param name="maxCount">每次查询最多记录数</param>
        /// <param name="cancelToken">Cancel Token</param>
        public static async ValueTask<(long queryToken, List<GtWaypoint> waypoints)> GetWaypointItemsAsync(
            GtDbContext dbContext, string deviceId, Range<DateTime> timeRange,
            Range<int> trimRange = default, bool timeAsc = true, bool incHidden = false,
            long queryToken = 0, int maxCount = DEFAULT_QUERY_ITEMS, CancellationToken cancelToken = default)
        {
            // Resolves the ID through the database and delegates. An unknown device returns token
            // 0 and an empty list.
            var devInfo = GetDeviceItem(dbContext, deviceId);
            if (devInfo == null) {
                Log.E(TAG, "GetWaypointItemsAsync fail! Invalid deviceID");
                return (0, new List<GtWaypoint>());
            }

            return await GetWaypointItemsAsync(dbContext, devInfo.RowID, timeRange, trimRange, timeAsc, incHidden, queryToken, maxCount, cancelToken);
        }

        // queryToken is lastQueried
        /// <summary> 获取历史记录停留点明细 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceRowId">Device row-id to associate with (物理关联)</param>
        /// <param name="timeRange">Time range. null for all, lastQueried for from</param>
        /// <param name="trimRange">trim 范围</param>
        /// <param name="timeAsc"></param>
        /// <param name="incHidden"></param>
        /// <param name="queryToken">查询令牌：下次查询时作为 timeFrom 使用，降序查询时无效</param>
        /// <param name="maxCount">每次查询最多记录数</param>
        /// <param name="cancelToken">Cancel Token</param>
        public static async Task<(long queryToken, List<GtWaypoint> waypoints)> GetWaypointItemsAsync(
            GtDbContext dbContext, long deviceRowId, Range<DateTime> timeRange,
            Range<int> trimRange = default, bool timeAsc = true, bool incHidden = false,
            long queryToken = 0, int maxCount = DEFAULT_QUERY_ITEMS, CancellationToken cancelToken = default)
        {
            // Range ends become UTC Unix milliseconds; an unset Max ends at the current time, as
            // in GetRoutesAsync.
            var tsFrom = timeRange.Min != default ? new DateTimeOffset(timeRange.Min.ToUniversalTime()).ToUnixTimeMilliseconds() : 1L;  // not the pending-flag row (Timestamp 0)
            var tsTo   = timeRange.Max != default ? new DateTimeOffset(timeRange.Max.ToUniversalTime()).ToUnixTimeMilliseconds() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Uses the same hidden-flag test as GetRoutesAsync: unless incHidden is set, only rows
            // whose Flags value is below MASK_HIDDEN pass.
            var filterFlags = incHidden ? "" : $"AND Flags<{(int)GtWaypointFlag.MASK_HIDDEN} ";
            var orderDir = timeAsc ? "" : "DESC ";
            // Only maxCount and the sort direction are interpolated into the text; the bounds are
            // bound as parameters, which is why the token can still replace tsFrom after the text
            // is built.
            var sql = $"SELECT * FROM Waypoints " +
                      $"WHERE DevRowID=@devRowId AND (Timestamp BETWEEN @fromTs AND @endTs) " +
                      $"AND (Trim BETWEEN @minTrim AND @maxTrim) " +
                      $"{filterFlags}ORDER BY Timestamp {orderDir}LIMIT {maxCount}";
            // queryToken is lastQueried, add 1 to eliminate dup record
            if (queryToken != 0) tsFrom = queryToken;   // can not overflow, since add(1)
            try {
                return await Task.Run(() => {
                    var rslt = new List<GtWaypoint>();
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                    using (var cmd = new SQLiteCommand(dbConnection)) {
                        dbConnection.Open();
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(new SQLiteParameter("@devRowId", deviceRowId));
                        cmd.Parameters.Add(new SQLiteParameter("@fromTs", tsFrom));
                        cmd.Parameters.Add(new SQLiteParameter("@endTs", tsTo));
                        cmd.Parameters.Add(new SQLiteParameter("@minTrim", trimRange.Min));
                        cmd.Parameters.Add(new SQLiteParameter("@maxTrim", trimRange.Max));
                        using (var reader = cmd.ExecuteReader()){
                            while (reader.Read()) {
                                var item = GtWaypoint.CreateFrom(reader);
                                // A DevRowID missing from sDevRowIdMap throws here, and the catch
                                // below turns that into token 0 and an empty list.
                                item.Owner = sDevRowIdMap[item.DevRowID];   // 直接补上，非逻辑关联
                                // Timezone fields are filled as each row is read, so returned
                                // points carry local-time data just as freshly added ones do.
                                dbContext.TimezoneLookup.TryFillTimezoneRelated(item);
                                rslt.Add(item);
                            }
                            // max token + 1, 避免本次读取最后项在下次读取到
                            var queryToken2 = rslt.Count() > 0 ? rslt.Max(w => w.Timestamp) + 1 : queryToken;
                            return (queryToken2, rslt);
                        } //using
                    } //using
                }, cancelToken);    // Task.Run
            } catch (Exception ex) {
                Log.E(TAG, "GetWaypointItemsAsync fail", ex);
                return (0, new List<GtWaypoint>());
            }
        }
        
        /// <summary> Get device's last waypoint </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceRowId">Device RowID</param>
        /// <returns>GtWaypoint</returns>
        internal static GtWaypoint GetLastWaypoint(this GtDbContext dbContext, long deviceRowId)
        {
            // Sorts the device's rows newest first and reads only the first, so the result is the
            // latest point, hidden ones included. The Timestamp 0 marker row sorts last and is
            // returned only when it is the device's only row; no rows give null.
            var sqlText = $"SELECT * FROM Waypoints WHERE DevRowID={deviceRowId} " +
                          $"ORDER BY Timestamp DESC";
            try {
                GtWaypoint rslt = null;
                using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                using (var command = new SQLiteCommand(sqlText, dbConnection)) {
                    dbConnection.Open();
                    using (var reader = command.ExecuteReader()) {
                        if (reader.Read()) {
                            rslt = GtWaypoint.CreateFrom(reader);
                            rslt.Owner = sDevRowIdMap[rslt.DevRowID];   // 直接补上，非逻辑关联
                        }
                        return rslt;
                    } //using
                } //using
            } catch (Exception ex) {
                // Any failure, including a device row ID missing from sDevRowIdMap, is logged and
                // returns null.
                Log.E(TAG, "GetLastWaypoint fail", ex);
                return null;
            }
        }

        /// <summary> 删除停留点记录集 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="points">记录集</param>
        /// <returns></returns>
        public static async Task<int> RemoveWaypointItemsAsync(GtDbContext dbContext, IEnumerable<GtWaypoint> points)
        {
            // Each point is matched by device row ID and exact timestamp, the same pair the other
            // per-point statements here use to identify a row.
            var sqlText = "DELETE FROM Waypoints WHERE DevRowID=@devRowId AND Timestamp=@fromTs";
            try {
                // Runs under the context lock on the pool thread. The result is the number of
                // points given, not the number of rows the DELETEs removed, and a failure rolls
                // back every delete and returns 0.
                return await Task.Run(() => {
                    lock (dbContext) {
                        using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString))
                        using (var cmd = new SQLiteCommand(dbConnection)) {
                            dbConnection.Open();
                            using (var transaction = dbConnection.BeginTransaction()) {
                                foreach (var wp in points) {
                                    cmd.CommandText = sqlText;
                                    cmd.Parameters.Add(new SQLiteParameter("@devRowId", wp.DevRowID));
                                    cmd.Parameters.Add(new SQLiteParameter("@fromTs", wp.Timestamp));
                                    cmd.ExecuteNonQuery();
                                }
                                transaction.Commit();
                                return points.Count();
                            } //using
                        } //using
                    }
                });
            } catch (Exception ex) {
                Log.E(TAG, "RemoveWaypointItems fail!", ex);
                return 0;
            }
        }

        /// <summary> 移除停留点记录（DANGER） </summary>
        /// <param name="dbContext">DB-Context</param>
        /// <param name="deviceId">Device ID (Unique ID)</param>
        /// <param name="timeRange">Time range. null for all</param>
        /// <returns></returns>
        public static async ValueTask<bool> RemoveWaypointItemsAsync(GtDbContext dbContext, string deviceId, Range<DateTime> timeRange)
        {
            GtDeviceInfo devInfo;
            try {
                // An unknown device ID is raised as a GtException so it goes through the shared
                // catch, and every failure ends as false.
                devInfo = GetDeviceItem(dbContext, deviceId);
                if (devInfo == null) {
                    throw new GtException(GtStatus.ERR_BAD_PARAM, "Invalid deviceID");
                }
                return await Task.Run(() => RemoveWaypointItems(dbContext, devInfo.RowID, timeRange));
            } catch (Exception ex) {
                Log.E(TAG, "RemoveWaypointItems fail!", ex);
                return false;
            }
        }

        /// <summary> 移除停留点记录（DANGER） </summary>
        /// <param name="dbContext">DB-Context</param>
        /// <param name="deviceRowId">Device row-id to associate with (物理关联)</param>
        /// <param name="timeRange">Time range. null for all</param>
        /// <returns></returns>
        /// DELETE does not physically de-allocate its file pages, NOTE: see "Incremental Vacuum"
        public static bool RemoveWaypointItems(this GtDbContext dbContext, long deviceRowId, Range<DateTime> timeRange)
        {
            var sqlText = "DELETE FROM Waypoints " +
                          "WHERE DevRowID=@devRowId AND Timestamp BETWEEN @fromTs AND @endTs";
            // An empty range selects Timestamp long.MinValue through 0, so it removes only rows at
            // or below timestamp 0, such as the marker row that ClearDownloadPendingFlag targets.
            // A non-empty range uses both ends as UTC milliseconds, inclusive.
            var fromTs = timeRange.IsEmpty ? long.MinValue : new DateTimeOffset(timeRange.Min.ToUniversalTime()).ToUnixTimeMilliseconds();
            var endTs  = timeRange.IsEmpty ? 0            : new DateTimeOffset(timeRange.Max.ToUniversalTime()).ToUnixTimeMilliseconds();
            try {
                lock (dbContext) {
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString)) {
                        dbConnection.Open();
                        using (var cmd = new SQLiteCommand(dbConnection))
                        using (var transaction = dbConnection.BeginTransaction()) {
                            cmd.CommandText = sqlText;
                            cmd.Parameters.Add(new SQLiteParameter("@devRowId", deviceRowId));
                            cmd.Parameters.Add(new SQLiteParameter("@fromTs", fromTs));
                            cmd.Parameters.Add(new SQLiteParameter("@endTs", endTs));
                            // The transaction wraps a single DELETE, and true is returned whether
                            // or not any row matched.
                            cmd.ExecuteNonQuery();
                            transaction.Commit();
                            return true;
                        } //using
                    } //using
                }
            } catch (Exception ex) {
                Log.E(TAG, "RemoveWaypointItems fail!", ex);
                return false;
            }
        }

        /// <summary> 拼接路段 </summary>
        /// <param name="dbContext"></param>
        /// <param name="toRoute">toRoute 为 null 表示 route to join 是新创建的</param>
        /// <param name="points"></param>
        public static async Task JoinWaypointsAsync(GtDbContext dbContext, GtRoute toRoute, IEnumerable<GtWaypoint> points)
        {
            #region routeFrom
            long     devRowId;            // Device RowID
            long     joinSess;            // 目标Session
            #endregion
            // Moves points into a session by rewriting Session on the rows matched by device row
            // ID and timestamp.
            var sqlText = $"UPDATE Waypoints SET Session=@sess WHERE DevRowID=@devRowId AND Timestamp=@timestamp";
            try {
                // A target route must carry its device and a SessionID other than -1. This check
                // runs before the pool thread starts, and its exception is logged by the catch
                // below like any other.
                if (toRoute != null) {
                    if (toRoute.DeviceInfo == null || toRoute.SessionID == -1) {
                        throw new GtException(GtStatus.ERR_BAD_PARAM, "No DeviceInfo or SessionID");
                    }
                }
                await Task.Run(() => {
                    // 取第一个的值作为 dev
                    if (toRoute != null) {
                        devRowId = toRoute.DeviceInfo.RowID;
                        joinSess = toRoute.SessionID;
                    } else {
                        // With no target route, the first point's device is used, and the session
                        // ID is the largest ordinary session plus SESSION_DIVIDED; e.g. a maximum
                        // of 42 gives 100,000,042, which GetMaxSessionID then excludes. An empty
                        // points list makes First throw, which is logged.
                        devRowId = points.First().DevRowID;
                        joinSess = GetMaxSessionID(dbContext, devRowId) + SESSION_DIVIDED;
                    }
                    var wpAcceptList = new List<GtWaypoint>();
                    lock (dbContext) {
                        using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString)) {
                            dbConnection.Open();
                            using (var cmd = new SQLiteCommand(dbConnection))
                            using (var transaction = dbConnection.BeginTransaction()) {
                                foreach (var wp in points) {
                                    // 逐个设备
                                    if (devRowId == wp.DevRowID) {
                                        // The in-memory SessionID changes before the UPDATE runs,
                                        // so if the transaction later fails, these objects already
                                        // show the new session while the database does not.
                                        wp.SessionID = joinSess;
                                        // 写预存
                                        cmd.CommandText = sqlText;
                                        cmd.Parameters.Add(new SQLiteParameter("@sess", joinSess));
                                        cmd.Parameters.Add(new SQLiteParameter("@devRowId", wp.DevRowID));
                                        cmd.Parameters.Add(new SQLiteParameter("@timestamp", wp.Timestamp));
                                        cmd.ExecuteNonQuery();
                                        wpAcceptList.Add(wp);
                                    }
                                }
                                transaction.Commit();
                            }
                        } //using
                    }
                    // 修改属性
                    toRoute?.AddWaypoints(wpAcceptList);
                }); //Task.Run
            } catch (Exception ex) {
                Log.E(TAG, "JoinWaypointsAsync fail!", ex);
                return;
            }
        }

        /// <summary> 隐藏/取消隐藏停留点记录 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceId">Device ID (Unique ID)</param>
        /// <param name="timeRange">Time range (Empty for all)</param>
        /// <param name="hidden">true to hidden</param>
        /// <returns></returns>
        public static async ValueTask<bool> SetHiddenWaypointItemsAsync(
            GtDbContext dbContext, string deviceId, Range<DateTime> timeRange, bool hidden = true)
        {
            GtDeviceInfo devInfo;
            try {
                // An unknown device ID is raised as a GtException so it goes through the shared
                // catch, and every failure ends as false.
                devInfo = GetDeviceItem(dbContext, deviceId);
                if (devInfo == null) {
                    throw new GtException(GtStatus.ERR_BAD_PARAM, "Invalid deviceId");
                }
                return await Task.Run(() => SetHiddenWaypointItems(dbContext, devInfo.RowID, timeRange, hidden));
            } catch (Exception ex) {
                Log.E(TAG, $"SetHiddenWaypointItems fail!", ex);
                return false;
            }
        }
        
        /// <summary> 隐藏/取消隐藏停留点记录 </summary>
        /// <param name="dbContext">DbContext</param>
        /// <param name="deviceRowId">Device row-id to associate with (物理关联)</param>
        /// <param name="timeRange">Time range (Empty for all)</param>
        /// <param name="hidden">true to hidden</param>
        /// <returns></returns>
        public static bool SetHiddenWaypointItems(
            GtDbContext dbContext, long deviceRowId, Range<DateTime> timeRange, bool hidden = true)
        {
            // Hiding ORs MASK_HIDDEN into Flags and unhiding clears it with AND NOT, leaving every
            // other flag bit as it was.
            var hiddenOP = hidden ? $"Flags=Flags | {(int)GtWaypointFlag.MASK_HIDDEN}" :
                                    $"Flags=Flags & ~{(int)GtWaypointFlag.MASK_HIDDEN}";
            var sqlText = $"UPDATE Waypoints SET {hiddenOP} " +
                          $"WHERE DevRowID=@devRowId AND Timestamp BETWEEN @fromTs AND @endTs";
            // Follows the same range rule as RemoveWaypointItems: an empty range spans
            // long.MinValue through 0, so it changes only rows at or below timestamp 0; otherwise
            // both UTC millisecond ends are inclusive.
            var fromTs = timeRange.IsEmpty ? long.MinValue : new DateTimeOffset(timeRange.Min.ToUniversalTime()).ToUnixTimeMilliseconds();
            var endTs  = timeRange.IsEmpty ? 0 : new DateTimeOffset(timeRange.Max.ToUniversalTime()).ToUnixTimeMilliseconds();
            try {
                lock (dbContext) {
                    using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString)) {
                        dbConnection.Open();
                        using (var cmd = new SQLiteCommand(dbConnection))
                        using (var transaction = dbConnection.BeginTransaction()) {
                            cmd.CommandText = sqlText;
                            cmd.Parameters.Add(new SQLiteParameter("@devRowId", deviceRowId));
                            cmd.Parameters.Add(new SQLiteParameter("@fromTs", fromTs));
                            cmd.Parameters.Add(new SQLiteParameter("@endTs", endTs));
                            cmd.ExecuteNonQuery();
                            transaction.Commit();
                            // Returns true once committed, even if no row matched.
                            return true;
                        } //using
                    } //using
                }
            } catch (Exception ex) {
                Log.E(TAG, $"SetHiddenWaypointItems fail!", ex);
                return false;
            }
        }

        /// <summary> update waypoint user settable field </summary>
        public static async Task<int> UpdateWaypointItemsAsync(this GtDbContext dbContext, IEnumerable<GtWaypoint> points)
        {
            // Changes only user-editable columns: Flags, Description, Tags, Trim and Marker. Rows
            // are matched by device row ID and timestamp, so a point with no stored row changes
            // nothing, and the nameof-built column names must match GtWaypoint's property names.
            var sqlText = $"UPDATE Waypoints " +
                          $"SET {nameof(GtWaypoint.Flags)}=@flags, " +
                          $"{nameof(GtWaypoint.Description)}=@desc, {nameof(GtWaypoint.Tags)}=@tags, " +
                          $"{nameof(GtWaypoint.Trim)}=@trim, Marker=@marker " +
                          $"WHERE DevRowID=@devRowId AND Timestamp=@timestamp";
            // Wall-clock start used only for the elapsed time logged in finally, which runs on
            // both success and failure.
            var tsStart = DateTime.Now;
            try {
                return await Task.Run(() => {
                    lock (dbContext) {
                        using (var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString)) {
                            dbConnection.Open();
                            using (var cmd = new SQLiteCommand(dbConnection))
                            using (var transaction = dbConnection.BeginTransaction()) {
                                foreach (var wp in points) {
                                    cmd.CommandText = sqlText;
                                    cmd.Parameters.Add(new SQLiteParameter("@flags", wp.Flags));
                                    cmd.Parameters.Add(new SQLiteParameter("@desc", wp.Description));
                                    cmd.Parameters.Add(new SQLiteParameter("@tags", wp.Tags));
                                    cmd.Parameters.Add(new SQLiteParameter("@trim", wp.Trim));
                                    cmd.Parameters.Add(new SQLiteParameter("@marker", wp.UsersMarkType));
                                    cmd.Parameters.Add(new SQLiteParameter("@devRowId", wp.DevRowID));
                                    cmd.Parameters.Add(new SQLiteParameter("@timestamp", wp.Timestamp));
                                    cmd.ExecuteNonQuery();
                                }
                                transaction.Commit();
                            } //using
                        } //using
                    }
                    // Returns the number of points given, counted after the transaction; a failure
                    // is logged and returns 0.
                    return points.Count();
                });
            } catch (Exception ex) {
                Log.E(TAG, "RemoveWaypointItems fail!", ex);
                return 0;
            } finally {
                Log.D(TAG, $"UpdateWaypointItemsAsync, spent={(DateTime.Now - tsStart)}");
            }
        }
        
        /// <summary> Perform V1 database structure migration </summary>
        /// <remarks> For the migration of V1 database structure </remarks>
        internal static GtStatus MigrateFromV1(IProgress<float> progress)    // float -> percent(0-100)
        {
            long progTotal;

                // The context is opened only to borrow its connection string. The migration runs
                // on its own connection with two commands: cmd1 for reads and schema statements,
                // cmd2 for the inserts.
                using var dbContext = GtDbManager.Instance.NewDbContext;
                using var dbConnection = new SQLiteConnection(dbContext.Database.Connection.ConnectionString);
                using var cmd1 = dbConnection.CreateCommand();
                using var cmd2 = dbConnection.CreateCommand();
                Dictionary<string, SQLiteParameter> colParams = null;
                {
                    // Opening the connection and counting rows happen outside the try, so failures
                    // there propagate to the caller instead of returning ERR_DATABASE.
                    dbConnection.Open();
                    cmd1.CommandText = "SELECT COUNT(DevRowID) FROM Waypoints";
                    var numItems = (long)(cmd1.ExecuteScalar() ?? 0);
                    cmd1.Reset(true, true);
                    long progCurr = 0;
                    // Progress units are one per row plus three fixed chunks of about 1% of the
                    // row count each, at least 1. Example: 10,000 rows give chunks of 100 and a
                    // total of 10,300, and reportStep is 10,000 / 100 = 100, clamped into 1 to
                    // 500, so progress is reported every 100 rows.
                    var FIXED_OPERATIONS = Math.Max((long)(numItems * 0.01), 1);
                    progTotal = numItems + 3 * FIXED_OPERATIONS;    // read one + import one + finalize 3 op
                    const long REPORT_STEP = 100;
                    var reportStep = Utils.CoerceIn(numItems / REPORT_STEP, 1L, 500L);
                    // Progress<long> runs its callback through the synchronization context
                    // captured here, so reports may arrive after the work has moved on. Each value
                    // is scaled to a percent; e.g. 5,150 of 10,300 reports 50.
                    IProgress<long> progress1 = new Progress<long>(value => {
                        progress?.Report(value * 100f / progTotal);
                    });
                    progress1.Report(0);
                    try {
                        using (var gtTimezoneLookup = new GtTimezoneLookup())
                        using (var transaction = dbConnection.BeginTransaction()) {
                            // Runs the first statement from GetSqlCreations(true) inside the
                            // transaction. The INSERT below targets Waypoints_temp, so that table
                            // must exist once this statement has run.
                            cmd1.CommandText = GtWaypoint.GetSqlCreations(true)[0];
                            cmd1.ExecuteNonQuery();
                            cmd1.CommandText = "SELECT * FROM Waypoints";
                            using (var reader = cmd1.ExecuteReader()) {
                                var bSchemaCmd2 = true;
                                while (reader.Read()) {
                                    // Each V1 row is converted, given its timezone fields and
                                    // copied into the new table.
                                    var wp = GtWaypoint.CreateFromV1(reader);
                                    gtTimezoneLookup.TryFillTimezoneRelated(wp);
                                    // ReSharper disable once AccessToModifiedClosure
                                    colParams = wp.ToValues(colParams);
                                    // The INSERT text and its parameter objects are set up from
                                    // the first row only. Later rows reuse them, so their values
                                    // reach cmd2 only through ToValues refilling the same
                                    // dictionary.
                                    if (bSchemaCmd2) {
                                        var tempGroup = colParams.Select(pair => (pair.Key, pair.Value.ParameterName)).ToArray();
                                        var colNames = tempGroup.Select(t => t.Key);
                                        var paramNames = tempGroup.Select(t => t.ParameterName);
                                        cmd2.CommandText = $"INSERT INTO {"Waypoints_temp"} ({string.Join(",", colNames)}) " +
                                                          $"VALUES ({string.Join(",", paramNames)})";
                                        cmd2.Parameters.AddRange(colParams.Values.ToArray());
                                        bSchemaCmd2 = false;
                                    }
                                    cmd2.ExecuteNonQuery();
                                    // With reportStep 100, rows 100, 200 and so on trigger a
                                    // report, and the rows in between do not.
                                    if (++progCurr % reportStep == 0) {
                                        progress1.Report(progCurr);
                                    }
                                } //while
                                cmd1.Parameters.Clear();
                                cmd1.Reset(true, true);

                                progress1.Report(numItems);
                                // Once every row is copied, the old index and table are dropped
                                // and the new table takes the name Waypoints, all inside one
                                // transaction, so the switch happens completely or not at all.
                                cmd1.CommandText = "DROP INDEX IDX_Waypoints";
                                cmd1.ExecuteNonQuery();
                                cmd1.CommandText = "DROP TABLE Waypoints";
                                cmd1.ExecuteNonQuery();
                                cmd1.CommandText = "ALTER TABLE Waypoints_temp RENAME TO Waypoints";
                                cmd1.ExecuteNonQuery();
                                // After the swap, progress stands at the row count plus one chunk,
                                // e.g. 10,100 of 10,300, about 98%.
                                progress1.Report(progCurr += FIXED_OPERATIONS);

                                // The second statement from GetSqlCreations(false) then runs on
                                // the renamed table, still before the commit.
                                cmd1.CommandText = GtWaypoint.GetSqlCreations(false)[1];
                                cmd1.ExecuteNonQuery();

                                transaction.Commit();
                                progress1.Report(progCurr += FIXED_OPERATIONS);
                            } //using
                        }
                        // VACUUM runs after the commit because SQLite will not vacuum inside an
                        // open transaction. It rewrites the file without the pages freed by the
                        // old table, and the final report jumps to the total, which covers the
                        // third chunk.
                        cmd1.Reset(true, true);
                        cmd1.CommandText = "VACUUM";
                        cmd1.ExecuteNonQuery();
                        progress1.Report(progTotal);
                        return GtStatus.ERR_NONE;
                    } catch (Exception ex) {
                        // Any failure inside the try is logged and returns ERR_DATABASE. A failure
                        // before Commit leaves the transaction disposed uncommitted, so SQLite
                        // keeps the V1 table as it was.
                        Log.E(TAG, "MigrateFromV1 fail!", ex);
                        return GtStatus.ERR_DATABASE;
                    }
                } //using
        }

        //</editor-fold>
        #endregion
    } //class
}
