/*
 * A logged position and its table, Waypoints, keyed by (DevRowID, Timestamp). Timestamp is in ms
 * since 1970 UTC; the row with Timestamp 0 holds a device's flags still pending for the next
 * download. UtcOffset (seconds), TimezoneID and CountryID are filled from the position
 * (GtTimezoneLookup). A version-1 database lacks those three columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace ObreLin.Data
{
    /// <summary>
    /// Equality, hashing and the time-first ordering use only DevRowID and Timestamp, the same pair
    /// as the table's unique index. Two points at the same device and time count as equal even if
    /// their coordinates differ.
    /// </summary>
    public class GtWaypoint : IEquatable<GtWaypoint>, IComparable<GtWaypoint>
    {
        /// <summary>
        /// Also used as the base of the temporary table name (Waypoints_temp) and of the index
        /// names.
        /// </summary>
        internal const string TABLE_NAME = "Waypoints";

        public GtWaypoint()
        {
        }

        public GtWaypoint(DateTime utcTime, double latitude, double longitude, double altitude)
        {
            // A DateTime of Unspecified kind is treated as local and converted to UTC before being
            // reduced to milliseconds.
            Timestamp = new DateTimeOffset(utcTime.ToUniversalTime()).ToUnixTimeMilliseconds();
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public long DevRowID { get; set; }
        /// <summary>
        /// Not filled in by CreateFrom or CreateFromV1. GtRoute.DeviceInfo falls back to the first
        /// point's value.
        /// </summary>
        public GtDeviceInfo Owner { get; set; }
        /// <summary> ms since 1970-01-01 UTC </summary>
        public long Timestamp { get; set; }
        /// <summary>
        /// Converts Timestamp back to UTC; precision is milliseconds.
        /// </summary>
        public DateTime Time => DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).UtcDateTime;
        /// <summary> The local time where the point was logged </summary>
        public DateTimeOffset FixedLocalTime { get; set; }
        /// <summary> seconds </summary>
        public int UtcOffset { get; set; }
        public string TimezoneID { get; set; }
        public string CountryID { get; set; }

        /// <summary>
        /// Stored in the Session column. GtRoute takes its SessionID from its first point.
        /// </summary>
        public long SessionID { get; set; }
        public GtWaypointFlag Flags { get; set; }
        /// <summary>
        /// True when Flags shares any bit with MASK_HIDDEN. GtRoute skips such points when
        /// measuring distance.
        /// </summary>
        public bool IsHidden => (Flags & GtWaypointFlag.MASK_HIDDEN) != 0;
        public bool IsLandmark => (Flags & GtWaypointFlag.LANDMARK) != 0;

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary> m </summary>
        public double? Altitude { get; set; }
        public bool HasAltitude => Altitude.HasValue;
        /// <summary> m/s </summary>
        public float? Speed { get; set; }
        public bool HasSpeed => Speed.HasValue;
        /// <summary> degrees </summary>
        public float? Course { get; set; }
        public bool HasCourse => Course.HasValue;
        /// <summary> m from the previous point </summary>
        public double? Distance { get; set; }
        /// <summary> m </summary>
        public float Accuracy { get; set; }
        public short Satellites { get; set; }
        public short QualifiedSatellites { get; set; }
        /// <summary> % </summary>
        public short Battery { get; set; }

        // User settable
        public string Description { get; set; }
        public string Tags { get; set; }
        /// <summary> level of the point when the route is thinned out </summary>
        public int Trim { get; set; }
        /// <summary>
        /// Stored in the Marker column.
        /// </summary>
        public int UsersMarkType { get; set; }

        /// <summary>
        /// Haversine distance in metres using only latitude and longitude; Altitude is ignored.
        /// </summary>
        public double DistanceTo(GtWaypoint other) => GtLocationUtils.Distance(Latitude, Longitude, other.Latitude, other.Longitude);

        /// <summary>
        /// Compares the key pair only, matching GetHashCode below, which Distinct in
        /// GtRoute.AddWaypoints relies on.
        /// </summary>
        public bool Equals(GtWaypoint other) => other != null && DevRowID == other.DevRowID && Timestamp == other.Timestamp;
        public override bool Equals(object obj) => Equals(obj as GtWaypoint);
        public override int GetHashCode() => (DevRowID, Timestamp).GetHashCode();
        /// <summary> By time, as a route's points are ordered (then by device, as Equals) </summary>
        public int CompareTo(GtWaypoint other) =>
            other == null ? 1 : Timestamp != other.Timestamp ? Timestamp.CompareTo(other.Timestamp) : DevRowID.CompareTo(other.DevRowID);

        public override string ToString() =>
            $"{{Time={Time:o}, Flags={Flags}, Lat={Latitude}, Lon={Longitude}, Alt={Altitude}, Sess={SessionID}, DevRowID={DevRowID}}}";

        //------------ SQL related ----------------

        internal static IEnumerable<string> SqlCreationStatements => GetSqlCreations(false);

        /// <returns> [0] the table (Waypoints_temp when temporary), [1] its unique index </returns>
        internal static string[] GetSqlCreations(bool temporary)
        {
            // A temporary table gets its own name, and the index name below follows it, so both
            // tables can exist together.
            var table = temporary ? TABLE_NAME + "_temp" : TABLE_NAME;
            return new[]
            {
                $"CREATE TABLE IF NOT EXISTS {table} (DevRowID INTEGER NOT NULL, Timestamp INTEGER NOT NULL, " +
                @"Session INTEGER NOT NULL, Flags INTEGER NOT NULL, Latitude REAL NOT NULL, Longitude REAL NOT NULL, " +
                @"Altitude REAL, Speed REAL, Course REAL, Distance REAL, Accuracy REAL NOT NULL, " +
                @"Satellites INTEGER NOT NULL, QualifiedSatellites INTEGER NOT NULL, Battery INTEGER NOT NULL, " +
                @"UtcOffset INTEGER NOT NULL, TimezoneID TEXT, CountryID TEXT, " +
                @"Trim INTEGER NOT NULL, Marker INTEGER NOT NULL, Description TEXT, Tags TEXT, " +
                @"FOREIGN KEY (DevRowID) REFERENCES Devices (RowID) ON DELETE CASCADE ON UPDATE CASCADE)",

                $"CREATE UNIQUE INDEX IDX_{table} ON {table}(DevRowID, Timestamp)"
            };
        }

        /// <summary> From a row of SELECT * FROM Waypoints </summary>
        internal static GtWaypoint CreateFrom(IDataRecord r, int baseCol = 0) => new GtWaypoint
        {
            DevRowID            = r.GetInt64(baseCol + 0),
            Timestamp           = r.GetInt64(baseCol + 1),
            SessionID           = r.GetInt64(baseCol + 2),
            Flags               = (GtWaypointFlag)r.GetInt64(baseCol + 3),
            Latitude            = r.GetDouble(baseCol + 4),
            Longitude           = r.GetDouble(baseCol + 5),
            Altitude            = r.IsDBNull(baseCol + 6) ? (double?)null : r.GetDouble(baseCol + 6),
            Speed               = r.IsDBNull(baseCol + 7) ? (float?)null : (float)r.GetDouble(baseCol + 7),
            Course              = r.IsDBNull(baseCol + 8) ? (float?)null : (float)r.GetDouble(baseCol + 8),
            Distance            = r.IsDBNull(baseCol + 9) ? (double?)null : r.GetDouble(baseCol + 9),
            Accuracy            = (float)r.GetDouble(baseCol + 10),
            Satellites          = (short)r.GetInt64(baseCol + 11),
            QualifiedSatellites = (short)r.GetInt64(baseCol + 12),
            Battery             = (short)r.GetInt64(baseCol + 13),
            UtcOffset           = r.GetInt32(baseCol + 14),
            TimezoneID          = r.IsDBNull(baseCol + 15) ? null : r.GetString(baseCol + 15),
            CountryID           = r.IsDBNull(baseCol + 16) ? null : r.GetString(baseCol + 16),
            Trim                = r.GetInt32(baseCol + 17),
            UsersMarkType       = r.GetInt32(baseCol + 18),
            Description         = r.IsDBNull(baseCol + 19) ? null : r.GetString(baseCol + 19),
            Tags                = r.IsDBNull(baseCol + 20) ? null : r.GetString(baseCol + 20),
        };

        /// <summary> From a row of a version-1 Waypoints table: the same columns but the timezone ones </summary>
        internal static GtWaypoint CreateFromV1(IDataRecord r)
        {
            // Looks columns up by name, so the version-1 table's column order does not matter.
            // DBNull becomes null, which the nullable fields keep as null.
            object get(string name)
            {
                var v = r.GetValue(r.GetOrdinal(name));
                return v is DBNull ? null : v;
            }
            // UtcOffset stays 0, and TimezoneID and CountryID stay null, because a version-1 table
            // has none of them. Convert turns a null from get into 0, and the ?? fallbacks do the
            // same for the counts.
            return new GtWaypoint
            {
                DevRowID            = Convert.ToInt64(get("DevRowID")),
                Timestamp           = Convert.ToInt64(get("Timestamp")),
                SessionID           = Convert.ToInt64(get("Session")),
                Flags               = (GtWaypointFlag)Convert.ToInt64(get("Flags")),
                Latitude            = Convert.ToDouble(get("Latitude")),
                Longitude           = Convert.ToDouble(get("Longitude")),
                Altitude            = get("Altitude") is object alt ? Convert.ToDouble(alt) : (double?)null,
                Speed               = get("Speed") is object spd ? Convert.ToSingle(spd) : (float?)null,
                Course              = get("Course") is object crs ? Convert.ToSingle(crs) : (float?)null,
                Distance            = get("Distance") is object dst ? Convert.ToDouble(dst) : (double?)null,
                Accuracy            = Convert.ToSingle(get("Accuracy") ?? 0f),
                Satellites          = Convert.ToInt16(get("Satellites") ?? 0),
                QualifiedSatellites = Convert.ToInt16(get("QualifiedSatellites") ?? 0),
                Battery             = Convert.ToInt16(get("Battery") ?? 0),
                Trim                = Convert.ToInt32(get("Trim") ?? 0),
                UsersMarkType       = Convert.ToInt32(get("Marker") ?? 0),
                Description         = get("Description") as string,
                Tags                = get("Tags") as string,
            };
        }

        /// <summary>
        /// Builds one parameter per column except FixedLocalTime, which is never stored. Reuse
        /// works as in GtEvent.ToValues: existing parameters are renamed and refilled in place.
        /// Flags is written as a long, matching the GetInt64 read in CreateFrom.
        /// </summary>
        internal Dictionary<string, SQLiteParameter> ToValues(Dictionary<string, SQLiteParameter> reused = null)
        {
            var ret = reused ?? new Dictionary<string, SQLiteParameter>(StringComparer.OrdinalIgnoreCase);
            foreach ((string name, string paramName, object val) in new (string, string, object)[]
                     {
                         ("DevRowID", "@devRow", DevRowID),
                         ("Timestamp", "@time", Timestamp),
                         ("Session", "@sess", SessionID),
                         ("Flags", "@flags", (long)Flags),
                         ("Latitude", "@lat", Latitude),
                         ("Longitude", "@lon", Longitude),
                         ("Altitude", "@alt", Altitude),
                         ("Speed", "@speed", Speed),
                         ("Course", "@course", Course),
                         ("Distance", "@dist", Distance),
                         ("Accuracy", "@acc", Accuracy),
                         ("Satellites", "@sats", Satellites),
                         ("QualifiedSatellites", "@qsats", QualifiedSatellites),
                         ("Battery", "@batt", Battery),
                         ("UtcOffset", "@utcOffset", UtcOffset),
                         ("TimezoneID", "@tzId", TimezoneID),
                         ("CountryID", "@cId", CountryID),
                         ("Trim", "@trim", Trim),
                         ("Marker", "@marker", UsersMarkType),
                         ("Description", "@desc", Description),
                         ("Tags", "@tags", Tags)
                     })
            {
                if (ret.TryGetValue(name, out var param))
                {
                    param.ParameterName = paramName;
                    // A null value is written as DBNull.Value, so empty nullable fields and text
                    // become SQL NULL.
                    param.Value = val ?? DBNull.Value;
                }
                else
                    ret.Add(name, new SQLiteParameter(paramName, val ?? DBNull.Value));
            }
            // The same dictionary is returned when one was passed in.
            return ret;
        }
    }
}
