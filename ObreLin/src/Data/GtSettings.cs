/*
 * A device's settings, grouped by feature set (Feature0 for every model, Feature1..4 only where
 * IsSupported), with the week schedules of logging and Bluetooth advertising. The encoders for each
 * device generation live beside the device code; here are the model, its copy and its JSON form
 * (stored in the database as the SETTINGS event).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ObreLin.Utilities;

namespace ObreLin.Device
{
    public class GtSettings
    {
        public const int MAX_PERIODS_PER_DAY = 4;
        public const int MINUTES_PER_DAY = 24 * 60;

        public Feature0Settings Feature0 { get; set; } = new Feature0Settings();
        public Feature1Settings Feature1 { get; set; } = new Feature1Settings();
        public Feature2Settings Feature2 { get; set; } = new Feature2Settings();
        public Feature3Settings Feature3 { get; set; } = new Feature3Settings();
        public Feature4Settings Feature4 { get; set; } = new Feature4Settings();

        /// <summary> A deep copy </summary>
        public GtSettings Copy() => CreateFromJson(ToJson(false));

        public string ToJson(bool indented) => JsonConvert.SerializeObject(this, indented ? Formatting.Indented : Formatting.None);

        public static GtSettings CreateFromJson(string json) =>
            JsonConvert.DeserializeObject<GtSettings>(json, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

        public override string ToString() => ToJson(false);

        #region Feature sets
        public class Feature0Settings
        {
            /// <summary> seconds </summary>
            public int LogInterval { get; set; }
            public bool IsLedEnabled { get; set; }
            public bool IsButtonEnabled { get; set; }
            public Security Security { get; set; } = new Security();
            public Schedule Schedule = new Schedule();
        }

        public class Feature1Settings
        {
            public bool IsSupported { get; set; }
            public bool IsDebugModeEnabled { get; set; }
            public bool IsPowerSavingEnabled { get; set; }
            public SmartTrackingSettings SmartTracking { get; set; } = new SmartTrackingSettings();
        }

        public class SmartTrackingSettings
        {
            public bool IsEnabled { get; set; }
            public int Velocity { get; set; }
            public int Interval { get; set; }
        }

        public class Feature2Settings
        {
            public bool IsSupported { get; set; }
            public bool IsDualModeLogEnabled { get; set; }
            public bool IsCircularLoggingEnabled { get; set; }
        }

        public class Feature3Settings
        {
            public bool IsSupported { get; set; }
            public bool IsMotionSensorEnabled { get; set; }
            public bool IsGpsOnChargingEnabled { get; set; }
        }

        public class Feature4Settings
        {
            public bool IsSupported { get; set; }
            public string AliasName { get; set; } = "";
            public int MaxAliasNameBytes { get; set; }
            public bool IsPositionAdvertisable { get; set; }
            public bool IsHiAccuracyEnabled { get; set; }
            public bool IsBluetoothAlwaysEnabled { get; set; }
            public bool IsBluetoothLongRangeEnabled { get; set; }
            public int BluetoothAdvInterval { get; set; }
            public int BluetoothTxPowerControl { get; set; }
            public Schedule BluetoothSchedule = new Schedule();
            /// <summary> °C </summary>
            public Range<float> ChargingTemperatureLimit { get; set; }
            public int LogIntervalWhenBatteryMed { get; set; }
            public int LogIntervalWhenBatteryLow { get; set; }
            public int BluetoothAdvIntervalWhenBatteryMed { get; set; }
            public int BluetoothAdvIntervalWhenBatteryLow { get; set; }
            /// <summary> % </summary>
            public int GoodBatteryThreshold { get; set; }
            public int MediumBatteryThreshold { get; set; }
        }
        #endregion

        #region Nested types
        public class Security
        {
            public bool IsEnabled;
            public string Password = "";
        }

        /// <summary> Where TimePeriod.Start counts from </summary>
        public enum TimeOrigin
        {
            /// <summary> minutes from the start of the day </summary>
            DAY = 0,
        }

        /// <summary> What changes inside a period (0 = the default) </summary>
        public struct SchVariation
        {
            /// <summary> seconds </summary>
            public int Interval;
        }

        /// <summary> A period of a day, in minutes; the default value is empty </summary>
        public struct TimePeriod
        {
            public TimeOrigin Based;
            public int Start;
            public int Duration;
            public SchVariation Variation;

            public TimePeriod(TimeOrigin based, int start, int duration, SchVariation variation)
            {
                Based = based;
                Start = start;
                Duration = duration;
                Variation = variation;
            }

            public TimePeriod(int startHour, int startMinute, int duration)
                : this(TimeOrigin.DAY, startHour * 60 + startMinute, duration, default)
            {
            }

            public TimePeriod(int startHour, int startMinute, int duration, SchVariation variation)
                : this(TimeOrigin.DAY, startHour * 60 + startMinute, duration, variation)
            {
            }

            [JsonIgnore]
            public bool IsEmpty => Duration <= 0;

            /// <summary> Start within the day, Duration at most one day </summary>
            public void Normalize()
            {
                Start = ((Start % MINUTES_PER_DAY) + MINUTES_PER_DAY) % MINUTES_PER_DAY;
                Duration = Math.Max(0, Math.Min(Duration, MINUTES_PER_DAY));
            }

            public override string ToString() => $"{{{Start / 60:D2}:{Start % 60:D2}+{Duration}m, {Variation.Interval}s}}";
        }

        /// <summary> A week schedule: up to 4 periods a day, starting at StartTime </summary>
        public class Schedule
        {
            public bool IsEnabled;
            public DateTimeOffset StartTime;
            public bool StartTimeDaylightSaving;
            /// <summary> [day of week, period]; null until a period is set </summary>
            public TimePeriod[,] WeekDays;

            public Schedule()
            {
            }

            public Schedule(bool enabled, DateTimeOffset startTime) : this(enabled, startTime, false)
            {
            }

            public Schedule(bool enabled, DateTimeOffset startTime, bool daylightSaving)
            {
                IsEnabled = enabled;
                StartTime = startTime;
                StartTimeDaylightSaving = daylightSaving;
            }

            [JsonIgnore]
            public bool IsEmpty => WeekDays == null || WeekDays.Cast<TimePeriod>().All(p => p.IsEmpty);

            /// <summary> Starts over with an empty week </summary>
            public void Renew()
            {
                WeekDays = new TimePeriod[7, MAX_PERIODS_PER_DAY];
            }

            public void Clear()
            {
                WeekDays = null;
            }

            /// <summary>
            /// Adds a period to the day, joined with a period it touches or overlaps when both
            /// have the same variation; false when the day has no room left.
            /// </summary>
            public bool SetPeriod(DayOfWeek day, TimePeriod period)
            {
                if (period.IsEmpty) return false;
                if (WeekDays == null) Renew();
                int d = (int)day;
                for (int i = 0; i < MAX_PERIODS_PER_DAY; i++)
                {
                    var p = WeekDays[d, i];
                    if (!p.IsEmpty && p.Based == period.Based && p.Variation.Interval == period.Variation.Interval &&
                        period.Start <= p.Start + p.Duration && p.Start <= period.Start + period.Duration)
                    {
                        var start = Math.Min(p.Start, period.Start);
                        var end = Math.Max(p.Start + p.Duration, period.Start + period.Duration);
                        WeekDays[d, i] = default;
                        return SetPeriod(day, new TimePeriod(p.Based, start, end - start, p.Variation));
                    }
                }
                for (int i = 0; i < MAX_PERIODS_PER_DAY; i++)
                {
                    if (WeekDays[d, i].IsEmpty)
                    {
                        WeekDays[d, i] = period;
                        return true;
                    }
                }
                return false;
            }

            public bool SetPeriod(DayOfWeek day, int startHour, int startMinute, int duration, SchVariation variation)
            {
                return SetPeriod(day, new TimePeriod(startHour, startMinute, duration, variation));
            }

            /// <summary> The day's periods, in order of start </summary>
            public TimePeriod[] GetPeriods(DayOfWeek day)
            {
                if (WeekDays == null) return new TimePeriod[0];
                var list = new List<TimePeriod>();
                for (int i = 0; i < MAX_PERIODS_PER_DAY; i++)
                    if (!WeekDays[(int)day, i].IsEmpty) list.Add(WeekDays[(int)day, i]);
                return list.OrderBy(p => p.Start).ToArray();
            }

            /// <summary>
            /// The first period from the given day on (that day only from fromMinute on); nextDay is
            /// from + the days to wait (so may pass Saturday), or -1 when the week is empty.
            /// </summary>
            public TimePeriod NextUsedPeriod(out int nextDay, DayOfWeek from, int fromMinute)
            {
                for (int k = 0; k <= 7; k++)
                {
                    var day = (DayOfWeek)(((int)from + k) % 7);
                    foreach (var p in GetPeriods(day))
                    {
                        if (k == 0 && p.Start < fromMinute) continue;
                        nextDay = (int)from + k;
                        return p;
                    }
                }
                nextDay = -1;
                return default;
            }
        }
        #endregion
    }
}
