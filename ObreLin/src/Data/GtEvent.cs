/*
 * Maps one row of the Events table: a timestamped record of a kind (What) tied to a device row,
 * with a number and free text. SqlCreationStatements builds the table and its index. CreateFrom
 * reads a row by column position. ToValues turns an event into named SQLite parameters for writing
 * and can refill one dictionary from row to row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.SQLite;
using System.Text;
using ObreLin.Utilities;
using Log = ObreLin.Log;

namespace ObreLin.Data
{
    [Table(TABLE_NAME)]
    public class GtEvent
    {
        /// <summary>
        /// The Table attribute uses this name, but the CREATE statements spell out "Events"
        /// themselves, so a rename has to change both.
        /// </summary>
        internal const string TABLE_NAME = "Events";

        [Key]
        public long ID { get; set; }

        public long DevRowID { get; set; }
        public long Timestamp { get; set; }

        public GtEventType What { get; set; }
        public long Value { get; set; }
        public string Description { get; set; }

        [NotMapped] public DateTime Time => DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).UtcDateTime;

        [ForeignKey(nameof(DevRowID))] public virtual GtDeviceInfo Owner { get; set; }

        public GtEvent()
        {
        }

        /// <summary>
        /// The timestamp is the current UTC time in milliseconds. CreateFrom uses the parameterless
        /// constructor and takes the stored timestamp instead.
        /// </summary>
        public GtEvent(GtEventType what, long devRowID = 0, long value = 0, string desc = "")
        {
            What = what;
            DevRowID = devRowID;
            Value = value;
            Description = desc;
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public override string ToString() 
            => $"{{Time={Time}, What={What}, DevRowID={DevRowID}, Value={Value}, Desc={Description}}}";

        internal static IEnumerable<string> SqlCreationStatements => new[]
        {
            @"CREATE TABLE IF NOT EXISTS Events (ID INTEGER PRIMARY KEY, DevRowID INTEGER, Timestamp INTEGER, What INTEGER, " +
            @"Value INTEGER, Description TEXT, FOREIGN KEY (DevRowID) REFERENCES Devices (RowID) ON DELETE CASCADE ON UPDATE CASCADE)",

            @"CREATE INDEX IDX_Events ON Events(DevRowID, What)"
        };
        
        /// <summary>
        /// Reads the columns by position from baseColIndex, in CREATE TABLE order: ID, DevRowID,
        /// Timestamp, What, Value, Description. A query has to select them in that order. Only
        /// Description is checked for NULL.
        /// </summary>
        internal static GtEvent CreateFrom(IDataRecord record, int baseColIndex = 0) => new GtEvent
        {
            ID          = record.GetInt64(baseColIndex + 0),
            DevRowID    = record.GetInt64(baseColIndex + 1),
            Timestamp   = record.GetInt64(baseColIndex + 2),
            What        = (GtEventType)record.GetInt32(baseColIndex + 3),
            Value       = record.GetInt64(baseColIndex + 4),
            Description = record.IsDBNull(baseColIndex + 5) ? null : record.GetString(baseColIndex + 5)
        };

        /// <summary>
        /// ID is left out, so SQLite assigns it as the INTEGER PRIMARY KEY row id on insert. Keys
        /// are column names, compared without regard to case. When a reused dictionary is given,
        /// its parameter objects are updated in place, so a command built from them once sees each
        /// new row's values.
        /// </summary>
        internal Dictionary<string, SQLiteParameter> ToValues(Dictionary<string, SQLiteParameter> reused = null)
        {
            var ret = reused ?? new Dictionary<string, SQLiteParameter>(StringComparer.OrdinalIgnoreCase);
            foreach ((string name, string paramName, object val) in new (string, string, object)[]
                     {
                         ("DevRowID", "@devRow", DevRowID),
                         ("Timestamp", "@time", Timestamp),
                         ("What", "@what", (int)What),
                         ("Value", "@value", Value),
                         ("Description", "@desc", Description)
                     })
            {
                if (ret.TryGetValue(name, out var param))
                {
                    // The name is set again because a reused dictionary may hold a parameter with
                    // another name under the same column key.
                    param.ParameterName = paramName;
                    param.Value = val;
                }
                else
                    ret.Add(name, new SQLiteParameter(paramName, val));
            }
            return ret;
        }
    }
}
