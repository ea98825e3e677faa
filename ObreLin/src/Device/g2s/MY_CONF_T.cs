/*
 * Mirrors the device's packed native configuration block and converts it to and from GtSettings.
 * DefaultSettings builds the baseline. DecodeDeviceSettings starts from that baseline and
 * overwrites it field by field from the raw struct, falling back to defaults if decoding throws.
 * EncodeDeviceSettings goes the other way and returns both this struct and a MY_SCH_TAB_T, because
 * the per-slot intervals of the GPS and Bluetooth schedules share that one table. The two schedule
 * helpers convert between the 7×4 week periods of GtSettings and per-day bitmaps of 15-minute
 * slots, shifting periods across day boundaries by the time zone offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using ObreLin;
using ObreLin.Device.v2;
using ObreLin.Utilities;
using ObreLin.Utilities.Crypto;

namespace ObreLin.Device.g2s {

    /// <summary>
    /// 同步于 GTSP/gt730.h, 參見 MY_CONF_T
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct MY_CONF_T {
        private const int MAX_ALIAS_NAME_BYTES = 32; // defined in gt730.h
        /// <summary>
        /// Written into u32ValidTag by EncodeDeviceSettings. Decode does not compare against it; it
        /// only treats the all-ones value specially.
        /// </summary>
        private const uint CONF_VALID_TAG = 0x20210906u;
        /// <summary>
        /// Used for the charging range in DefaultSettings. Encode writes the same limits in quarter
        /// degrees (-40 and 260) when the requested range is empty or inverted.
        /// </summary>
        private const float MIN_BATTERY_TEMP_DEFAULT = -10f;
        private const float MAX_BATTERY_TEMP_DEFAULT = 65f;

        // LSB 17-bits keep SIGNED value of the offset in seconds
        private const int TIMEZONE_OFFSET_MASK = ((1 << 17) - 1); // include highest bit of 17 bits
        /// <summary>
        /// Sign bit of the 17-bit offset field, value 65536. It is set for negative offsets, as in
        /// the 102272 example above.
        /// </summary>
        private const int TIMEZONE_OFFSET_MSB = (1 << 16);  // bit value derived from sign bit of TIMEZONE_OFFSET deduce from 17 bits
        // bit#17: for the schedule of GPS
        private const int TIMEZONE_DST_GPS = (1 << 17);
        // bit#18: for the schedule of BLE
        private const int TIMEZONE_DST_BLE = (1 << 18);

        /// <summary>
        /// 12 bytes give 96 bits per day, one per 15-minute slot (24 × 4). Each schedule array
        /// therefore holds 7 × 12 = 84 bytes.
        /// </summary>
        private const int BYTES_PER_DAY = 12;

        /// <summary>
        /// Bits 0-16 hold the signed offset in seconds. Bit 17 marks daylight saving for the GPS
        /// schedule and bit 18 for the Bluetooth schedule.
        /// </summary>
        internal int i32TimeZoneOffset;

        internal uint u32Interval;
        internal uint u32IntervalM; // If battery level is medium (50%)
        internal uint u32IntervalL; // If battery level is low (under 20%)

        internal byte u8BatteryGood; // >80%, interval=u32Interval, default 80%
        internal byte u8BatteryMiddle; // <80% & >20%, interval=u32IntervalM, default 40%
        internal ushort u16HiSpeed; // Speedy mode when velocity is higher then u16HiSpeed
        internal uint u32SpeedyInterval; // Speedy mode log interval, default 1 sec

        [Flags]
        public enum Flag : ushort {
            F_HI_ACCURACY = (1 << 13),
            F_BT_ALWAYS_ON = (1 << 12), /// 「永遠啓用藍芽」
            F_BT_LONG_RANGE = (1 << 11), /// 「長距離藍芽」
            F_BT_SCHEDULE_ON = (1 << 10), /// 「只啟用某時段藍芽」
            F_BROADCAST_POS = (1 << 9), /// 「定位數據接收功能」
            F_MOTION_SENSOR = (1 << 8), /// 「智能休眠」
            F_DISABLE_LED = (1 << 7), /// 「關閉 LED 燈」
            F_DISABLE_BUTTON = (1 << 6), /// 「關閉按鍵」
            F_BT_NOT_DISCOVERABLE = (1 << 5), /// 「不可被發現」
            F_PLUG_AUTO_ON = (1 << 4), /// 「啓動充電 GPS 定位」
            F_DUAL_MODE = (1 << 3), /// 「啓動省電模式 GPS 運作」
            F_SCHEDULE_ON = (1 << 2), /// 「啓動時段型 GPS 定位」
            F_CYCLE_RECORD = (1 << 1), /// 「允許覆寫記錄資料」
            F_IS_DEBUG = (1 << 0) /// 除錯模式
        }

        internal Flag u16Flags;

        /// <summary>
        /// Zero means no password. Encode stores the CRC32 of the UTF-8 password, and Decode only
        /// checks whether the value is non-zero.
        /// </summary>
        internal uint u32PasswordCrc;
        /// <summary>
        /// Fixed 32 bytes of UTF-8. A name that uses all 32 bytes has no zero terminator, which
        /// Decode handles.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=MAX_ALIAS_NAME_BYTES, ArraySubType=UnmanagedType.U1)]
        internal byte[] u8AliasName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst=7*BYTES_PER_DAY, ArraySubType=UnmanagedType.U1)]
        internal byte[] u8ScheduleBit; // Bit flag of schedule,一根 bit 代表 15 mins
        internal uint u32ScheduleBegin; // 定時定點的起始時間, Unix Time (1970-01-01 00:00:00 UTC)

        internal uint u32BtScheduleBegin;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=7*BYTES_PER_DAY, ArraySubType=UnmanagedType.U1)]
        internal byte[] u8BtScheduleBit; // BT 啟動時段型的日期位元配置

        internal sbyte i8BtTxPowerDb;
        internal byte u8BtAdvInterval; // advertising interval = [u8BtAdvInterval seconds]
        internal byte u8BtAdvIntervalM; // advertising interval when battery is medium
        internal byte u8BtAdvIntervalL; // advertising interval when battery is low
        /// <summary>
        /// Q2 means quarter degrees, so 65 °C is stored as 260 and -10 °C as -40.
        /// </summary>
        internal short i16MinBatteryTemp; // in Q2 format
        internal short i16MaxBatteryTemp; // in Q2 format

        internal uint u32ValidTag; // see CONF_VALID_TAG

        /// <summary>
        /// Builds a new GtSettings on every access, so callers can change the result without
        /// affecting later defaults.
        /// </summary>
        internal static GtSettings DefaultSettings {
            get {
                GtSettings dest = new GtSettings {
                    Feature0 = {
                        LogInterval = 1800,
                        IsLedEnabled = true,
                        IsButtonEnabled = true
                    },
                    Feature1 = {
                        IsSupported = true,
                        IsPowerSavingEnabled = true,
                        SmartTracking = {
                            IsEnabled = false,
                            Velocity = 0,
                            Interval = 2
                        }
                    },
                    Feature2 = {
                        IsSupported = true,
                        IsDualModeLogEnabled = false,
                        IsCircularLoggingEnabled = false
                    },
                    Feature3 = {
                        IsSupported = true,
                        IsMotionSensorEnabled = false,
                        IsGpsOnChargingEnabled = false
                    },
                    Feature4 = {
                        IsSupported = true,
                        MaxAliasNameBytes = MAX_ALIAS_NAME_BYTES,
                        IsPositionAdvertisable = true,
                        IsHiAccuracyEnabled = false,
                        IsBluetoothAlwaysEnabled = false,
                        IsBluetoothLongRangeEnabled = false,
                        BluetoothAdvInterval = 5,
                        BluetoothTxPowerControl = 8,
                        BluetoothSchedule = {
                            IsEnabled = false
                        },
                        ChargingTemperatureLimit = new Range<float>(MIN_BATTERY_TEMP_DEFAULT, MAX_BATTERY_TEMP_DEFAULT),
                        LogIntervalWhenBatteryMed = 3600,
                        LogIntervalWhenBatteryLow = 7200,
                        BluetoothAdvIntervalWhenBatteryMed = 5,
                        BluetoothAdvIntervalWhenBatteryLow = 5,
                        GoodBatteryThreshold = 30,
                        MediumBatteryThreshold = 20
                    }
                };
                return dest;
            }
        }

        /// <summary>
        /// Any exception is logged and DefaultSettings is returned instead. Callers never receive a
        /// partly decoded object, because the implementation returns its result only at the end.
        /// </summary>
        internal GtSettings DecodeDeviceSettings(GtModel model, string fwVersion, ref MY_SCH_TAB_T schTable) {
            try {
                return DecodeDeviceSettings_impl(model, fwVersion, ref schTable);
            } catch (Exception ex) {
                Log.E("CFGg", "DecodeDeviceSettings failed!", ex);
                return DefaultSettings;
            }
        }

        private GtSettings DecodeDeviceSettings_impl(GtModel model, string fwVersion, ref MY_SCH_TAB_T schTable) {
            GtSettings dest = DefaultSettings;

            // Splits the packed offset and the two raw start times into DateTimeOffset values,
            // daylight-saving flags, and per-schedule offsets in seconds, all used below.
            SConfigData.DecodeScheduleStartTime(i32TimeZoneOffset, u32ScheduleBegin, u32BtScheduleBegin, 
                out System.DateTimeOffset destScheduleStartTime, out bool scheduleStartTimeDaylightSaving, out int timeZoneOffsetSchedule, 
                out System.DateTimeOffset destBtScheduleStartTime, out bool btScheduleStartTimeDaylightSaving, out int timeZoneOffsetBtSchedule);

            // A zero interval read from the device is raised to 1 second, matching the minimum
            // Encode writes.
            dest.Feature0.LogInterval = Math.Max((int)u32Interval, 1);
            dest.Feature0.IsLedEnabled = (0 == (u16Flags & Flag.F_DISABLE_LED));
            dest.Feature0.IsButtonEnabled = (0 == (u16Flags & Flag.F_DISABLE_BUTTON));
            dest.Feature0.Security.IsEnabled = (0 != u32PasswordCrc);
            dest.Feature0.Schedule.IsEnabled = (0 != (u16Flags & Flag.F_SCHEDULE_ON));
            dest.Feature0.Schedule.StartTime = destScheduleStartTime;
            dest.Feature0.Schedule.StartTimeDaylightSaving = scheduleStartTimeDaylightSaving;
            // Slot bits are decoded only when the GPS schedule flag is set. The base log interval
            // is passed as the fallback variation for each slot.
            if (0 != (u16Flags & Flag.F_SCHEDULE_ON)) {
                GtSettings.SchVariation variation = new GtSettings.SchVariation { Interval = dest.Feature0.LogInterval };
                DecodeSchedule(ref dest.Feature0.Schedule, u8ScheduleBit, timeZoneOffsetSchedule,
                               schTable.u16ScheduleParameter, forGpsSch: true, variation);
            }
            dest.Feature1.IsPowerSavingEnabled = true; // for GT-730, turn on always!!!
            // Smart tracking counts as enabled exactly when a non-zero speed threshold is stored,
            // since Encode writes 0 when it is off.
            dest.Feature1.SmartTracking.IsEnabled = (0 != u16HiSpeed);
            dest.Feature1.SmartTracking.Interval = (int)u32SpeedyInterval;
            dest.Feature1.SmartTracking.Velocity = u16HiSpeed;
            dest.Feature1.IsDebugModeEnabled = (0 != (u16Flags & Flag.F_IS_DEBUG));
            dest.Feature2.IsCircularLoggingEnabled = (0 != (u16Flags & Flag.F_CYCLE_RECORD));
            dest.Feature2.IsDualModeLogEnabled = (0 != (u16Flags & Flag.F_DUAL_MODE));
            dest.Feature3.IsMotionSensorEnabled = (0 != (u16Flags & Flag.F_MOTION_SENSOR));
            dest.Feature3.IsGpsOnChargingEnabled = (0 != (u16Flags & Flag.F_PLUG_AUTO_ON));

            byte[] alianUtf8 = u8AliasName;
            // The length is the index of the first zero byte. If there is none, all 32 bytes
            // belong to the name.
            int alianUtf8Len = Array.FindIndex(u8AliasName, delegate(byte c) {
                return (byte)0 == c;
            });
            if (-1 == alianUtf8Len) {
                alianUtf8Len = MAX_ALIAS_NAME_BYTES;
            }
            // Set empty first, so AliasName stays empty if the guarded conversion fails.
            dest.Feature4.AliasName = "";
            Utils.RunNoThrows(() => { return dest.Feature4.AliasName = UTF8Encoding.UTF8.GetString(alianUtf8, 0, alianUtf8Len); }, null);

            dest.Feature4.IsPositionAdvertisable = (0 != (u16Flags & Flag.F_BROADCAST_POS));
            dest.Feature4.IsHiAccuracyEnabled = (0 != (u16Flags & Flag.F_HI_ACCURACY));
            dest.Feature4.IsBluetoothAlwaysEnabled = (0 != (u16Flags & Flag.F_BT_ALWAYS_ON));
            dest.Feature4.IsBluetoothLongRangeEnabled = (0 != (u16Flags & Flag.F_BT_LONG_RANGE));

            dest.Feature4.BluetoothAdvInterval = Math.Max(u8BtAdvInterval, (byte)1);
            dest.Feature4.BluetoothTxPowerControl = i8BtTxPowerDb;

            dest.Feature4.BluetoothSchedule.IsEnabled = (0 != (u16Flags & Flag.F_BT_SCHEDULE_ON));
            dest.Feature4.BluetoothSchedule.StartTime = destBtScheduleStartTime;
            dest.Feature4.BluetoothSchedule.StartTimeDaylightSaving = btScheduleStartTimeDaylightSaving;

            if (0 != (u16Flags & Flag.F_BT_SCHEDULE_ON)) {
                // Bluetooth slots fall back to the base advertising interval rather than the log
                // interval.
                GtSettings.SchVariation variation = new GtSettings.SchVariation { Interval = dest.Feature4.BluetoothAdvInterval };
                DecodeSchedule(ref dest.Feature4.BluetoothSchedule, u8BtScheduleBit, timeZoneOffsetBtSchedule, 
                               schTable.u16ScheduleParameter, forGpsSch: false, variation);
            }
            dest.Feature4.BluetoothAdvIntervalWhenBatteryMed = Math.Max(u8BtAdvIntervalM, (byte)1);
            dest.Feature4.BluetoothAdvIntervalWhenBatteryLow = Math.Max(u8BtAdvIntervalL, (byte)1);

            dest.Feature4.LogIntervalWhenBatteryMed = Math.Max((int)u32IntervalM, 1);
            dest.Feature4.LogIntervalWhenBatteryLow = Math.Max((int)u32IntervalL, 1);
            // Thresholds are clamped, good to 10..100 and medium to 10..good. For example, good 5
            // and middle 50 decode as 10 and 10.
            dest.Feature4.GoodBatteryThreshold = Utils.CoerceIn((int)u8BatteryGood, 10, 100);
            dest.Feature4.MediumBatteryThreshold = Utils.CoerceIn((int)u8BatteryMiddle, 10, dest.Feature4.GoodBatteryThreshold);

            // An all-ones tag discards the schedule, alias, Bluetooth power, advertising interval
            // and Bluetooth schedule decoded above, and keeps the default charging range.
            // Otherwise the Q2 temperatures are converted, e.g. -40 and 260 become -10 and 65.
            if (u32ValidTag == uint.MaxValue) {
                dest.Feature0.Schedule.Clear();
                dest.Feature4.AliasName = "";
                dest.Feature4.BluetoothTxPowerControl = 0;
                dest.Feature4.BluetoothAdvInterval = 1;
                dest.Feature4.BluetoothSchedule.Clear();
            } else {
                dest.Feature4.ChargingTemperatureLimit = new Range<float>(i16MinBatteryTemp * 0.25f, i16MaxBatteryTemp * 0.25f);
            }
            return dest;
        }

        /// <summary>
        /// Begins from structs made by Utils.NewStruct, whose arrays are written below by
        /// Array.Copy and bitwise OR. One flag is ORed in for each enabled setting.
        /// </summary>
        internal static (MY_CONF_T, MY_SCH_TAB_T) EncodeDeviceSettings(GtSettings settings, GtModel model, string fwVersion) {
            MY_CONF_T dest = Utils.NewStruct<MY_CONF_T>();
            MY_SCH_TAB_T destSchTab = Utils.NewStruct<MY_SCH_TAB_T>();

            int interval = Math.Max(1, settings.Feature0.LogInterval); // minial value is 1 seconds, no 0
            int btAdvInterval = Utils.CoerceIn(settings.Feature4.BluetoothAdvInterval, 1, 255);
            DateTimeOffset scheduleStartTime = settings.Feature0.Schedule.StartTime;
            DateTimeOffset btScheduleStartTime = settings.Feature4.BluetoothSchedule.StartTime;
            bool scheduleStartTimeDaylightSaving = settings.Feature0.Schedule.StartTimeDaylightSaving;
            bool btScheduleStartTimeDaylightSaving = settings.Feature4.BluetoothSchedule.StartTimeDaylightSaving;

            // Every table entry first gets the base log and advertising intervals. EncodeSchedule
            // then overwrites only the slots a schedule covers.
            for (int i = 0; i < destSchTab.u16ScheduleParameter.Length; i++) {
                destSchTab.u16ScheduleParameter[i].u32LogInterval = (uint)interval;
                destSchTab.u16ScheduleParameter[i].u8BtAdvInterval = (byte)btAdvInterval;
            }

            // The offset goes into the low 17 bits, e.g. +08:00 is 28800. With daylight saving,
            // bit 17 is added and the start is rebuilt at midnight of its date with the offset one
            // hour larger. That makes the Unix time an hour before that local midnight; the time
            // of day is dropped.
            dest.i32TimeZoneOffset = ((int)scheduleStartTime.Offset.TotalSeconds & TIMEZONE_OFFSET_MASK);
            dest.u32ScheduleBegin = (uint)scheduleStartTime.ToUnixTimeSeconds(); // 參考 MY_CONF_T.u32ScheduleBegin 取 (-12, 14] 調整
            if (scheduleStartTimeDaylightSaving) {
                DateTimeOffset adjDateTime = new DateTimeOffset(scheduleStartTime.Date, scheduleStartTime.Offset + new TimeSpan(1, 0, 0));
                dest.i32TimeZoneOffset |= TIMEZONE_DST_GPS;
                dest.u32ScheduleBegin = (uint)adjDateTime.ToUnixTimeSeconds(); // 參考 MY_CONF_T.u32ScheduleBegin 取 (-12, 14] 調整
            }

            dest.u32Interval = (uint)interval;
            dest.u32IntervalM = (uint)Math.Max(settings.Feature4.LogIntervalWhenBatteryMed, 1);
            // The low-battery interval is never shorter than the medium one; med 3600 and low 600
            // encode low as 3600.
            dest.u32IntervalL = (uint)Math.Max(settings.Feature4.LogIntervalWhenBatteryLow, dest.u32IntervalM);
            dest.u8BatteryGood = (byte)Utils.CoerceIn(settings.Feature4.GoodBatteryThreshold, 10, 100);
            // The medium threshold is capped at the already clamped good threshold, mirroring
            // Decode.
            dest.u8BatteryMiddle = (byte)Utils.CoerceIn(settings.Feature4.MediumBatteryThreshold, 10, dest.u8BatteryGood);

            if (!settings.Feature0.IsLedEnabled) {
                dest.u16Flags |= Flag.F_DISABLE_LED;
            }
            if (!settings.Feature0.IsButtonEnabled) {
                dest.u16Flags |= Flag.F_DISABLE_BUTTON;
            }
            // The CRC is written only when security is on and a password is present. Otherwise it
            // stays zero, which Decode reads as security off.
            if (settings.Feature0.Security.IsEnabled && !string.IsNullOrEmpty(settings.Feature0.Security.Password)) {
                dest.u32PasswordCrc = CryptoUtils.CRC32(UTF8Encoding.UTF8.GetBytes(settings.Feature0.Security.Password));
            }
            if (settings.Feature0.Schedule.IsEnabled) {
                dest.u16Flags |= Flag.F_SCHEDULE_ON;
                // The rounded-up base interval is the per-slot value for periods that carry no
                // positive interval of their own.
                EncodeSchedule(dest.u8ScheduleBit, destSchTab.u16ScheduleParameter, forGpsSch: true, ref settings.Feature0.Schedule, (int)dest.u32Interval);
            }
            dest.u16HiSpeed = (ushort)(settings.Feature1.SmartTracking.IsEnabled ? settings.Feature1.SmartTracking.Velocity : 0);
            dest.u32SpeedyInterval = (uint)Math.Max(1, settings.Feature1.SmartTracking.Interval);

            if (settings.Feature1.IsDebugModeEnabled) {
                dest.u16Flags |= Flag.F_IS_DEBUG;
            }
            if (settings.Feature2.IsCircularLoggingEnabled) {
                dest.u16Flags |= Flag.F_CYCLE_RECORD;
            }
            if (settings.Feature2.IsDualModeLogEnabled) {
                dest.u16Flags |= Flag.F_DUAL_MODE;
            }
            if (settings.Feature3.IsMotionSensorEnabled) {
                dest.u16Flags |= Flag.F_MOTION_SENSOR;
            }
            if (settings.Feature3.IsGpsOnChargingEnabled)
            {
                dest.u16Flags |= Flag.F_PLUG_AUTO_ON;
            }
            // UTF-8 bytes beyond 32 are dropped. Shorter names leave the remaining bytes of the
            // array untouched.
            if (!string.IsNullOrEmpty(settings.Feature4.AliasName)) {
                byte[] aliasnameUtf8 = UTF8Encoding.UTF8.GetBytes(settings.Feature4.AliasName);
                Array.Copy(aliasnameUtf8, 0, dest.u8AliasName, 0, Math.Min(aliasnameUtf8.Length, MAX_ALIAS_NAME_BYTES));
            }

            if (settings.Feature4.IsPositionAdvertisable) {
                dest.u16Flags |= Flag.F_BROADCAST_POS;
            }
            if (settings.Feature4.IsHiAccuracyEnabled) {
                dest.u16Flags |= Flag.F_HI_ACCURACY;
            }
            if (settings.Feature4.IsBluetoothAlwaysEnabled) {
                dest.u16Flags |= Flag.F_BT_ALWAYS_ON;
                settings.Feature4.BluetoothSchedule.IsEnabled = false; // Always on 的話，不用 Schedule
            }
            if (settings.Feature4.IsBluetoothLongRangeEnabled) {
                dest.u16Flags |= Flag.F_BT_LONG_RANGE;
            }

            // The Bluetooth start gets the same daylight-saving rebuild as the GPS start, marked
            // with bit 18 instead of 17.
            dest.u32BtScheduleBegin = (uint)btScheduleStartTime.ToUnixTimeSeconds();
            if (btScheduleStartTimeDaylightSaving) {
                DateTimeOffset adjDateTime = new DateTimeOffset(btScheduleStartTime.Date, btScheduleStartTime.Offset + new TimeSpan(1, 0, 0));
                dest.i32TimeZoneOffset |= TIMEZONE_DST_BLE;
                dest.u32BtScheduleBegin = (uint)adjDateTime.ToUnixTimeSeconds(); // 參考 MY_CONF_T.u32ScheduleBegin 取 (-12, 14] 調整
            }
            if (settings.Feature4.BluetoothSchedule.IsEnabled) {
                dest.u16Flags |= Flag.F_BT_SCHEDULE_ON;
                // With no GPS schedule, the shared offset field is rewritten from the Bluetooth
                // start. This drops any GPS daylight-saving bit set earlier.
                if (!settings.Feature0.Schedule.IsEnabled) {
                    // 如果GPS schedule 沒動作，這裏用 BLE.Start.Timezone
                    dest.i32TimeZoneOffset = (int)btScheduleStartTime.Offset.TotalSeconds & TIMEZONE_OFFSET_MASK;
                    dest.i32TimeZoneOffset |= btScheduleStartTimeDaylightSaving? TIMEZONE_DST_BLE: 0;
                }
                EncodeSchedule(dest.u8BtScheduleBit, destSchTab.u16ScheduleParameter, forGpsSch: false, ref settings.Feature4.BluetoothSchedule, btAdvInterval);
                // An empty or round-the-clock Bluetooth schedule is stored with start time 0.
                if (settings.Feature4.BluetoothSchedule.IsEmpty
                    || settings.Feature4.BluetoothSchedule.Is24Hr7Days()) {
                    dest.u32BtScheduleBegin = 0;
                }
            }

            // Clamped to -20..8 and then truncated toward zero to a multiple of 4: 7 gives 4, -7
            // gives -4, and -20 stays -20.
            dest.i8BtTxPowerDb = (sbyte)(Utils.CoerceIn(settings.Feature4.BluetoothTxPowerControl, -20, 8) / 4 * 4); // 設定值轉成4的倍數
            dest.u8BtAdvInterval = (byte)btAdvInterval;
            // The medium and low advertising intervals are kept at or above the base and medium
            // values respectively; base 5, med 3, low 10 encode as 5, 5, 10.
            dest.u8BtAdvIntervalM = (byte)Utils.CoerceIn((int)settings.Feature4.BluetoothAdvIntervalWhenBatteryMed, dest.u8BtAdvInterval, 255);
            dest.u8BtAdvIntervalL = (byte)Utils.CoerceIn((int)settings.Feature4.BluetoothAdvIntervalWhenBatteryLow, dest.u8BtAdvIntervalM, 255);
            // Degrees become Q2 by dividing by 0.25 and truncating, so 45.6 gives 182. A minimum
            // not below the maximum falls back to -40..260, which is -10..65 °C.
            dest.i16MinBatteryTemp = (short)(settings.Feature4.ChargingTemperatureLimit.Min / 0.25f);
            dest.i16MaxBatteryTemp = (short)(settings.Feature4.ChargingTemperatureLimit.Max / 0.25f);
            if (dest.i16MinBatteryTemp >= dest.i16MaxBatteryTemp) {
                dest.i16MinBatteryTemp = -10 * 4;
                dest.i16MaxBatteryTemp = 65 * 4;
            }

            dest.u32ValidTag = CONF_VALID_TAG;
            destSchTab.u32ValidTag = 0x20220712u;
            return (dest, destSchTab);
        }

        /// <summary>
        /// Expands each raw (start, duration) minute range of a day into 15-minute TimePeriods,
        /// each with the variation from its own table entry. AdjustTimePeriod then shifts every
        /// period by the offset in minutes, possibly into a neighbouring day, before SetPeriod
        /// stores it.
        /// </summary>
        private static void DecodeSchedule(ref GtSettings.Schedule toSchedule, byte[] fromData, int i32TimeZoneOffset, MY_SCH_TAB_T.MY_SCH_PARAM_T[] schParams, bool forGpsSch, GtSettings.SchVariation defParam) {
            // Seconds to minutes, e.g. 28800 s becomes 480.
            int timezone = i32TimeZoneOffset / 60; // base is minutes which schedule starts
            List<(int start, int duration)>[] rawScheduleData = SConfigData.DecodeRawScheduleUtc(fromData, i32TimeZoneOffset);
            for (int iday = 0; iday < rawScheduleData.Length; iday++) {
                List<GtSettings.TimePeriod> tmpSchedule = new List<GtSettings.TimePeriod>();
                foreach((int start, int duration) range in rawScheduleData[iday]) {
                    // A range starting at 60 with duration 45 yields slots 4, 5 and 6, i.e.
                    // minutes 60, 75 and 90. A partial last quarter is dropped.
                    for (int i = range.start / 15; i < (range.start + range.duration) / 15; i++) {
                        // The table has 96 entries per day, so slot 4 of day 1 is entry 100.
                        int schParamIndex = iday * 24 * 4 + i;
                        GtSettings.SchVariation variation = G2sHelper.ToSchVariation(schParams[schParamIndex], forGpsSch, defParam);
                        tmpSchedule.Add(new GtSettings.TimePeriod(GtSettings.TimeOrigin.DAY, i * 15, 15, variation));
                    }
                }
                foreach(GtSettings.TimePeriod timePeriod in tmpSchedule) {
                    foreach((int Day, GtSettings.TimePeriod Period) day in SConfigData.AdjustTimePeriod(iday, timePeriod, timezone)) {
                        toSchedule.SetPeriod((DayOfWeek)day.Day, day.Period);
                    }
                }
            }
        }

        /// <summary>
        /// Returns without writing if WeekDays is null. Otherwise it shifts each non-empty period
        /// by the negated offset (one hour more with daylight saving), sets one bit per 15-minute
        /// slot, and stores the slot's interval in the matching table entry, as log interval for
        /// GPS or advertising interval for Bluetooth.
        /// </summary>
        private static void EncodeSchedule(byte[] toData, MY_SCH_TAB_T.MY_SCH_PARAM_T[] toSchParams, bool forGpsSch, ref GtSettings.Schedule fromSchedule, int defaultValue) {
            if (null == fromSchedule.WeekDays) {
                return;
            }
            TimeSpan timezone = fromSchedule.StartTime.Offset;
            if (fromSchedule.StartTimeDaylightSaving) {
                timezone += new TimeSpan(1, 0, 0); // DST, if any, adds upto one more hour;
            }
            // For example, +08:00 with daylight saving gives -540 minutes.
            int timezoneSchedule = -(int)(timezone.TotalMinutes); // base is minutes which schedule starts

            for (int day = 0; day < 7; day++) {
                for (int jday = 0; jday < 4; jday++) {
                    GtSettings.TimePeriod timePeriod = fromSchedule.WeekDays[day, jday];
                    if (timePeriod.IsEmpty) {
                        continue;
                    }
                    timePeriod.Normalize();
                    foreach ((int d, GtSettings.TimePeriod p) in SConfigData.AdjustTimePeriod(day, timePeriod, timezoneSchedule)) {
                        int STEP = 15;
                        int start = p.Start / STEP;
                        // At least one slot is written per period, and the start is rounded down.
                        // Start 100 with duration 20 sets slot 6 only.
                        int end = start + Math.Max(p.Duration / STEP, 1);
                        // Periods without their own positive interval use defaultValue.
                        int val = (p.Variation.Interval > 0 ? p.Variation.Interval : defaultValue);
                        for (int i = start; i < end; i++) {
                            // Slot i of day d is bit i % 8 of byte d × 12 + i / 8; slot 37 on day
                            // 2 is bit 5 of byte 28.
                            int schDataIndex = d * BYTES_PER_DAY + (i / 8);
                            toData[schDataIndex] |= (byte)(1 << (i % 8));

                            schDataIndex = d * 24 * 4 + i;
                            if (forGpsSch) {
                                toSchParams[schDataIndex].u32LogInterval = (uint)val;
                            } else {
                                toSchParams[schDataIndex].u8BtAdvInterval = (byte)val;
                            }
                        }
                    }
                }
            }
        }
    }
}
