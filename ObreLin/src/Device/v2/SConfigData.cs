/*
 * Converts between the v2 logger configuration block, read and written byte for byte through a
 * sequential Pack=1 layout, and the app's GtSettings model. DecodeDeviceSettings starts from
 * DefaultSettings and overlays fields and flag bits; EncodeDeviceSettings builds a new block from
 * settings. Two week schedules, GPS and BLE, are stored as one bit per 15 minutes in UTC.
 * DecodeRawScheduleUtc, DecodeSchedule, EncodeSchedule and AdjustTimePeriod shift periods between
 * local time and UTC and split them where they cross midnight. Both schedules share one packed
 * time zone field that also carries a daylight-saving bit for each schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ObreLin.Utilities;
using ObreLin.Utilities.Crypto;

namespace ObreLin.Device.v2
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SConfigData
    {
        internal const int MAX_ALIAS_NAME_BYTES = 32;

        [Flags]
        public enum Flag : ushort
        {
            F_HI_ACCURACY = 0x2000,
            F_BT_ALWAYS_ON = 0x1000,
            F_BT_LONG_RANGE = 0x800,
            F_BT_SCHEDULE_ON = 0x400,
            F_BROADCAST_POS = 0x200,            // broadcast last position instead of last recorded position
            F_MOTION_SENSOR = 0x100,
            F_DISABLE_LED = 0x80,
            F_DISABLE_BUTTON = 0x40,
            F_BT_NOT_DISCOVERABLE = 0x20,
            F_PLUG_AUTO_ON = 0x10,              // whether to keep GPS logging while charging by USB
            F_DUAL_MODE = 0x08,
            F_SCHEDULE_ON = 0x04,
            F_CYCLE_RECORD = 0x02,
            F_IS_DEBUG = 0x0001,
        }

        /// <summary>
        /// Written on every encode. Decode only treats the all-ones value specially.
        /// </summary>
        private const uint CONF_VALID_TAG = 0x20210906;
        private const float MIN_BATTERY_TEMP_DEFAULT = -10;
        private const float MAX_BATTERY_TEMP_DEFAULT = 65;

        // timezone offset in seconds
        internal int i32TimeZoneOffset;
        // logging interval in second
        internal ushort u16Interval;
        // 超速時啟動高精度模式的速度閥值, 0=停用此功能
        internal ushort u16HiSpeed;
        // 高精度模式的記錄間隔
        internal ushort u16SpeedyInterval;
        // bit0: 0=debug mode disabled, 1=debug mode enabled
        // bit1: 0=circular logging disabled, 1=circular logging enabled
        // bit2: 0=logging schedule disabled, 1=logging schedule enabled
        // bit3: 0=dual-mode log disabled, 1=dual-mode log enabled
        // bit4: 0=auto-on disabled, 1=auto-on enabled
        // bit5: 0=BT discoverable, 1=BT not discoverable
        // bit6: 0=button function normal, 1=button function disabled
        // bit7: 0=LED功能正常, 1=LED欄位停用
        // bit8: 0=motion sensor off, 1=motion sensor on
        // bit9: 0: broadcast last recorded position, 1: broadcast last position
        // bit10: 0=BT schedule off, 1=BT schedule on
        // bit11: 0=BT long range off, 1=BT long range on
        // bit12: 0=BT power saving mode, 1=BT always on
        // bit13: 0=hi-accuracy off, 1=hi-accuracy on.
        internal Flag u16Flags;
        internal uint u32PasswordCrc;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ALIAS_NAME_BYTES, ArraySubType = UnmanagedType.U1)]
        internal byte[] u8AliasName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (BYTES_PER_DAY * 7), ArraySubType = UnmanagedType.U1)]
        internal byte[] u8ScheduleBit;
        // begin of schedule time in unix timestamp (seconds)
        internal uint u32ScheduleBegin;

        // begin of BLE schedule time in unix timestamp (seconds)
        internal uint u32BtScheduleBegin;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (BYTES_PER_DAY * 7), ArraySubType = UnmanagedType.U1)]
        internal byte[] u8BtScheduleBit;

        // BT tx power in dB
        internal sbyte i8BtTxPowerDb;

        // BLE advertising interval (N * 20ms)
        internal byte u8BtAdvInveral;

        // Battery temperature protection limits
        internal short i16MinBatteryTemp, i16MaxBatteryTemp;

        // a unique tag to indicate this struct is valid
        internal uint u32ValidTag;

        /// <summary>
        /// Builds a new GtSettings object on every read, so callers can modify the result freely.
        /// Decode uses it as the base for fields the block does not carry.
        /// </summary>
        internal static GtSettings DefaultSettings
        {
            get
            {
                var obj = new GtSettings();
                obj.Feature0.LogInterval = 3;
                obj.Feature0.IsLedEnabled = true;
                obj.Feature0.IsButtonEnabled = true;

                obj.Feature1.IsSupported = true;
                obj.Feature1.IsPowerSavingEnabled = true;
                obj.Feature1.SmartTracking.IsEnabled = false;
                obj.Feature1.SmartTracking.Velocity = 0;
                obj.Feature1.SmartTracking.Interval = 2;

                obj.Feature2.IsSupported = true;
                obj.Feature2.IsDualModeLogEnabled = false;
                obj.Feature2.IsCircularLoggingEnabled = false;

                obj.Feature3.IsSupported = true;
                obj.Feature3.IsMotionSensorEnabled = true;
                obj.Feature3.IsGpsOnChargingEnabled = false;

                obj.Feature4.IsSupported = true;
                obj.Feature4.MaxAliasNameBytes = MAX_ALIAS_NAME_BYTES;
                obj.Feature4.IsPositionAdvertisable = true;
                obj.Feature4.IsHiAccuracyEnabled = false;
                obj.Feature4.IsBluetoothAlwaysEnabled = false;
                obj.Feature4.BluetoothAdvInterval = 1;
                obj.Feature4.BluetoothTxPowerControl = 0;
                obj.Feature4.BluetoothSchedule.IsEnabled = false;
                obj.Feature4.ChargingTemperatureLimit = new global::ObreLin.Utilities.Range<float>(MIN_BATTERY_TEMP_DEFAULT, MAX_BATTERY_TEMP_DEFAULT);

                return obj;
            }
        }

        // max value of i32TimeZoneOffset is 17.5 hours, which requires 16 bits plus a sign bit. 
        // So we store the DST information in bit17/18
        const int TIMEZONE_OFFSET_MASK = 0x1FFFF;   // 17 bits
        /// <summary>
        /// Sign bit of the 17-bit offset. Decode sign-extends from here.
        /// </summary>
        const int TIMEZONE_OFFSET_MSB = 0x10000;    // 17th bit (signed)
        const int TIMEZONE_DST_GPS = 0x20000;       // 18th bit
        const int TIMEZONE_DST_BLE = 0x40000;       // 19th bit

        /// <summary>
        /// Splits the packed time zone word into its two DST bits and a signed offset in seconds.
        /// It then turns each schedule's UTC begin into a time at that offset.
        /// </summary>
        internal static void DecodeScheduleStartTime(int i32TimeZoneOffset,
            uint u32ScheduleBegin, uint u32BtScheduleBegin,
            out DateTimeOffset gpsSchStartTime, out bool isGpsSchStartTimeDST, out int gpsTimeZoneOffsetDst,
            out DateTimeOffset bleSchStartTime, out bool isBleSchStartTimeDST, out int bleTimeZoneOffsetDst)
        {
            isGpsSchStartTimeDST = (i32TimeZoneOffset & TIMEZONE_DST_GPS) != 0;
            isBleSchStartTimeDST = (i32TimeZoneOffset & TIMEZONE_DST_BLE) != 0;

            // Sign extension: ORing with -0x20000 sets every bit above the 17 stored ones. For
            // example, -3600 stored as 0x1F1F0 has bit 16 set and becomes 0xFFFFF1F0, which is
            // -3600 again.
            int tz_offset = ((i32TimeZoneOffset & TIMEZONE_OFFSET_MSB) == 0) ? (i32TimeZoneOffset & TIMEZONE_OFFSET_MASK)
                : (i32TimeZoneOffset & TIMEZONE_OFFSET_MASK) | -TIMEZONE_DST_GPS; // 17-th bit (TIMEZONE_OFFSET_MSB) 是有號數的 sign bit
            // The DST variants are one hour ahead. They are what the schedule bits are shifted by,
            // while the start times themselves use the plain offset.
            gpsTimeZoneOffsetDst = isGpsSchStartTimeDST ? tz_offset + 3600 : tz_offset;
            bleTimeZoneOffsetDst = isBleSchStartTimeDST ? tz_offset + 3600 : tz_offset;

            // 使用時區偏移
            TimeSpan tzOffset = TimeSpan.FromSeconds(tz_offset);

            DateTimeOffset gpsLogStart;
            if (u32ScheduleBegin != 0)
            {
                // The encoder stored DST begins an hour early, so the hour is added back here.
                gpsLogStart = DateTimeOffset.FromUnixTimeSeconds(isGpsSchStartTimeDST ? u32ScheduleBegin + 60 * 60 : u32ScheduleBegin);
            }
            else
            {
                // A begin of 0 means no start was stored. The current local time is used instead,
                // while the BLE path below uses the current UTC time.
                gpsLogStart = new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified); // 當前時間
            }

            DateTimeOffset bleLogStart;
            if (u32BtScheduleBegin != 0)
            {
                bleLogStart = DateTimeOffset.FromUnixTimeSeconds(isBleSchStartTimeDST ? u32BtScheduleBegin + 60 * 60 : u32BtScheduleBegin);
            }
            else
            {
                bleLogStart = DateTimeOffset.UtcNow;
            }

            gpsSchStartTime = gpsLogStart.ToOffset(tzOffset);
            bleSchStartTime = bleLogStart.ToOffset(tzOffset);
        }

        /// <summary>
        /// Never throws. Any decoding failure is logged, and the caller gets the defaults instead
        /// of a partial result.
        /// </summary>
        internal GtSettings DecodeDeviceSettings(GtModel model, string fwVersion)
        {
            try
            {
                return DecodeDeviceSettings_impl(model, fwVersion);
            }
            catch (Exception ex)
            {
                Log.E("CFG2", "DecodeDeviceSettings failed!", ex);
                return DefaultSettings;
            }
        }

        private GtSettings DecodeDeviceSettings_impl(GtModel model, string fwVersion)
        {
            GtSettings settings = DefaultSettings;

            DateTimeOffset gpsSchStartTime;
            bool isGpsSchStartTimeDST;
            int gpsTimeZoneOffsetDst;

            DateTimeOffset bleSchStartTime;
            bool isBleSchStartTimeDST;
            int bleTimeZoneOffsetDst;

            DecodeScheduleStartTime(i32TimeZoneOffset, u32ScheduleBegin, u32BtScheduleBegin,
                out gpsSchStartTime, out isGpsSchStartTimeDST, out gpsTimeZoneOffsetDst,
                out bleSchStartTime, out isBleSchStartTimeDST, out bleTimeZoneOffsetDst);

            settings.Feature0.LogInterval = u16Interval;
            settings.Feature0.IsLedEnabled = (u16Flags & Flag.F_DISABLE_LED) == 0;
            settings.Feature0.IsButtonEnabled = (u16Flags & Flag.F_DISABLE_BUTTON) == 0;

            // Only the CRC of the password is stored, so decode can report whether security is on
            // but cannot recover the password.
            settings.Feature0.Security.IsEnabled = (u32PasswordCrc != 0);

            settings.Feature0.Schedule.IsEnabled = ((u16Flags & Flag.F_SCHEDULE_ON) != 0);
            settings.Feature0.Schedule.StartTime = gpsSchStartTime;
            settings.Feature0.Schedule.StartTimeDaylightSaving = isGpsSchStartTimeDST;

            if ((u16Flags & Flag.F_SCHEDULE_ON) != 0)
            {
                // Bits are decoded only when the flag is on. Otherwise the schedule from
                // DefaultSettings is left as it is.
                DecodeSchedule(ref settings.Feature0.Schedule, u8ScheduleBit, gpsTimeZoneOffsetDst);
            }

            settings.Feature1.IsPowerSavingEnabled = true;
            settings.Feature1.SmartTracking.IsEnabled = (u16HiSpeed != 0);
            settings.Feature1.SmartTracking.Interval = u16SpeedyInterval;
            settings.Feature1.SmartTracking.Velocity = u16HiSpeed;
            settings.Feature1.IsDebugModeEnabled = ((u16Flags & Flag.F_IS_DEBUG) != 0);

            settings.Feature2.IsCircularLoggingEnabled = ((u16Flags & Flag.F_CYCLE_RECORD) != 0);
            settings.Feature2.IsDualModeLogEnabled = ((u16Flags & Flag.F_DUAL_MODE) != 0);

            // for gt-600b only
            settings.Feature3.IsMotionSensorEnabled = (((u16Flags & Flag.F_MOTION_SENSOR) != 0) && model == GtModel.GT600B);
            settings.Feature3.IsGpsOnChargingEnabled = (u16Flags & Flag.F_PLUG_AUTO_ON) != 0;

            // Alias name
            var alianUtf8 = u8AliasName;
            // The name ends at the first NUL, or fills all 32 bytes when there is none.
            var alianUtf8Len = Array.FindIndex(u8AliasName, (byte c) => c == '\0');
            if (alianUtf8Len == -1) alianUtf8Len = MAX_ALIAS_NAME_BYTES;
            settings.Feature4.AliasName = "";
            // If the bytes are not decodable, the name stays empty instead of failing the whole
            // decode.
            Utils.RunNoThrows(
                () => settings.Feature4.AliasName = Encoding.UTF8.GetString(alianUtf8, 0, alianUtf8Len)
                );

            settings.Feature4.IsPositionAdvertisable = ((u16Flags & Flag.F_BROADCAST_POS) != 0);
            settings.Feature4.IsHiAccuracyEnabled = (u16Flags & Flag.F_HI_ACCURACY) != 0;
            settings.Feature4.IsBluetoothAlwaysEnabled = (u16Flags & Flag.F_BT_ALWAYS_ON) != 0;
            settings.Feature4.IsBluetoothLongRangeEnabled = (u16Flags & Flag.F_BT_LONG_RANGE) != 0;
            settings.Feature4.BluetoothSchedule.IsEnabled = (u16Flags & Flag.F_BT_SCHEDULE_ON) != 0;
            settings.Feature4.BluetoothSchedule.StartTime = bleSchStartTime;
            settings.Feature4.BluetoothSchedule.StartTimeDaylightSaving = isBleSchStartTimeDST;
            if ((u16Flags & Flag.F_BT_SCHEDULE_ON) != 0)
            {
                DecodeSchedule(ref settings.Feature4.BluetoothSchedule, u8BtScheduleBit, bleTimeZoneOffsetDst);
            }
            settings.Feature4.BluetoothTxPowerControl = i8BtTxPowerDb;
            // An interval of 0 would mean no advertising period, so it is raised to 1.
            settings.Feature4.BluetoothAdvInterval = System.Math.Max(u8BtAdvInveral, (byte)1);

            // An all-ones tag is what an erased block reads as. Schedule, alias and BLE values are
            // reset, and the temperature limits keep their defaults.
            if (u32ValidTag == 0xffffffff) // Factory Reset
            {
                settings.Feature0.Schedule.Clear();
                settings.Feature4.AliasName = "";
                settings.Feature4.BluetoothTxPowerControl = 0;
                settings.Feature4.BluetoothAdvInterval = 1;
                settings.Feature4.BluetoothSchedule.Clear();
            }
            else
            {
                // Temperatures are stored in quarter degrees. For example, -40 and 260 decode to
                // -10 and 65.
                settings.Feature4.ChargingTemperatureLimit = new Utilities.Range<float>(i16MinBatteryTemp * 0.25f, i16MaxBatteryTemp * 0.25f);
            }

            return settings;
        }

        /// <summary>
        /// Builds a fresh block. It also sets settings.Feature4.BluetoothSchedule.IsEnabled to
        /// false when BLE always-on is accepted by the firmware version check.
        /// </summary>
        internal static SConfigData EncodeDeviceSettings(GtSettings settings, GtModel model, string fwVersion)
        {
            var config = Utils.NewStruct<SConfigData>();

            var schStartTime = settings.Feature0.Schedule.StartTime;
            bool schStartTimeDST = settings.Feature0.Schedule.StartTimeDaylightSaving;

            // Keeps the low 17 bits of the offset in seconds. For example, +08:00 (28800) is
            // stored as 0x7080, and -01:00 as 0x1F1F0.
            config.i32TimeZoneOffset = ((int)schStartTime.Offset.TotalSeconds) & TIMEZONE_OFFSET_MASK;
            config.u32ScheduleBegin = (uint)schStartTime.ToUnixTimeSeconds();
            if (schStartTimeDST)
            {
                // With DST, the stored begin is midnight of the start date at the offset plus one
                // hour. The time of day is dropped here, unlike the non-DST path.
                DateTimeOffset ddd = new DateTimeOffset(schStartTime.Date, schStartTime.Offset + new TimeSpan(1, 0, 0));
                config.i32TimeZoneOffset |= TIMEZONE_DST_GPS;
                config.u32ScheduleBegin = (uint)ddd.ToUnixTimeSeconds();
            }

            config.u16Interval = (ushort)Math.Max(1, settings.Feature0.LogInterval);
            if (!settings.Feature0.IsLedEnabled)
                config.u16Flags |= Flag.F_DISABLE_LED;
            if (!settings.Feature0.IsButtonEnabled)
                config.u16Flags |= Flag.F_DISABLE_BUTTON;
            if (settings.Feature0.Security.IsEnabled && !string.IsNullOrEmpty(settings.Feature0.Security.Password))
            {
                // The CRC of the UTF-8 password. An empty password leaves 0, which decode reads as
                // security off.
                config.u32PasswordCrc = CryptoUtils.CRC32(Encoding.UTF8.GetBytes(settings.Feature0.Security.Password));
            }

            if (settings.Feature0.Schedule.IsEnabled)
            {
                config.u16Flags |= Flag.F_SCHEDULE_ON;
                EncodeSchedule(config.u8ScheduleBit, ref settings.Feature0.Schedule);
            }

            config.u16HiSpeed = (ushort)(settings.Feature1.SmartTracking.IsEnabled ? settings.Feature1.SmartTracking.Velocity : 0);
            config.u16SpeedyInterval = (ushort)Math.Max(1, settings.Feature1.SmartTracking.Interval);
            if (settings.Feature1.IsDebugModeEnabled)
                config.u16Flags |= Flag.F_IS_DEBUG;

            // Config2
            if (settings.Feature2.IsCircularLoggingEnabled)
                config.u16Flags |= Flag.F_CYCLE_RECORD;
            if (settings.Feature2.IsDualModeLogEnabled)
                config.u16Flags |= Flag.F_DUAL_MODE;

            // Config3
            if (settings.Feature3.IsMotionSensorEnabled && model == GtModel.GT600B)
                config.u16Flags |= Flag.F_MOTION_SENSOR;
            if (settings.Feature3.IsGpsOnChargingEnabled)
                config.u16Flags |= Flag.F_PLUG_AUTO_ON;

            // Alias name
            if (!string.IsNullOrEmpty(settings.Feature4.AliasName))
            {
                var bytes = Encoding.UTF8.GetBytes(settings.Feature4.AliasName);
                Array.Copy(bytes, 0, config.u8AliasName, 0, Math.Min(bytes.Length, MAX_ALIAS_NAME_BYTES));
            }
            if (settings.Feature4.IsPositionAdvertisable)
                config.u16Flags |= Flag.F_BROADCAST_POS;
            if (settings.Feature4.IsHiAccuracyEnabled)
                config.u16Flags |= Flag.F_HI_ACCURACY;
            if (settings.Feature4.IsBluetoothAlwaysEnabled)
            {
                // BLE always-on is written only for firmware at or above this version. Otherwise
                // the request is silently dropped.
                if (StringUtils.CompareVersions(fwVersion, "1.2.220920") >= 0)
                {
                    config.u16Flags |= Flag.F_BT_ALWAYS_ON;
                    // An always-on BLE setting disables the BLE schedule, so its bits and flag are
                    // not encoded below.
                    settings.Feature4.BluetoothSchedule.IsEnabled = false;
                }
            }
            if (settings.Feature4.IsBluetoothLongRangeEnabled)
                config.u16Flags |= Flag.F_BT_LONG_RANGE;

            var btSchStartTime = settings.Feature4.BluetoothSchedule.StartTime;
            bool btSchStartTimeDST = settings.Feature4.BluetoothSchedule.StartTimeDaylightSaving;

            config.u32BtScheduleBegin = (uint)btSchStartTime.ToUnixTimeSeconds();
            if (btSchStartTimeDST)
            {
                DateTimeOffset dt11 = new DateTimeOffset(btSchStartTime.Date, btSchStartTime.Offset + new TimeSpan(1, 0, 0));
                // Both DST bits share the time zone word written above for the GPS schedule.
                config.i32TimeZoneOffset |= TIMEZONE_DST_BLE;
                config.u32BtScheduleBegin = (uint)dt11.ToUnixTimeSeconds();
            }

            if (settings.Feature4.BluetoothSchedule.IsEnabled)
            {
                config.u16Flags |= Flag.F_BT_SCHEDULE_ON;
                if (!settings.Feature0.Schedule.IsEnabled)
                {
                    // With only the BLE schedule on, the shared offset is taken from the BLE start
                    // time instead. This also clears any GPS DST bit set earlier.
                    config.i32TimeZoneOffset = ((int)btSchStartTime.Offset.TotalSeconds) & TIMEZONE_OFFSET_MASK;
                    config.i32TimeZoneOffset |= btSchStartTimeDST ? TIMEZONE_DST_BLE : 0;
                }
                EncodeSchedule(config.u8BtScheduleBit, ref settings.Feature4.BluetoothSchedule);

                // An empty or round-the-clock BLE schedule stores begin 0. On decode, the start
                // then falls back to the current time.
                if (settings.Feature4.BluetoothSchedule.IsEmpty || settings.Feature4.BluetoothSchedule.Is24Hr7Days())
                {
                    config.u32BtScheduleBegin = 0;
                }
            }

            // BLE tx power, in steps of 4 dB
            config.i8BtTxPowerDb = (sbyte)((Utils.CoerceIn(settings.Feature4.BluetoothTxPowerControl, -20, 8) / 4) * 4);
            config.u8BtAdvInveral = (byte)Utils.CoerceIn(settings.Feature4.BluetoothAdvInterval, 1, 255);

            // Quarter-degree units. The defaults -10 and 65 give -40 and 260.
            config.i16MinBatteryTemp = (short)(settings.Feature4.ChargingTemperatureLimit.Min / 0.25f);
            config.i16MaxBatteryTemp = (short)(settings.Feature4.ChargingTemperatureLimit.Max / 0.25f);
            // A reversed or empty range from settings is replaced by the defaults, so the stored
            // minimum is always below the maximum.
            if (config.i16MinBatteryTemp >= config.i16MaxBatteryTemp)
            {
                config.i16MinBatteryTemp = (short)(MIN_BATTERY_TEMP_DEFAULT / 0.25f);
                config.i16MaxBatteryTemp = (short)(MAX_BATTERY_TEMP_DEFAULT / 0.25f);
            }

            config.u32ValidTag = CONF_VALID_TAG;

            return config;
        }

        /// <summary>
        /// Each day holds 12 bytes, made of 3 parts of 4 bytes. Each part covers 8 hours as 32 bits
        /// of 15 minutes.
        /// </summary>
        const int BYTES_PER_DAY = 12;
        const int BYTES_PER_PART = 4;
        const int PARTS_PER_DAY = 3;
        const int HOURS_PER_PART = 8;

        /// <returns> [startMinOfDay, lengthInMin] </returns>
        internal static List<(int, int)>[] DecodeRawScheduleUtc(byte[] fromData, int i32TimeZoneOffset)
        {
            const int MIN_PER_BIT = 15;

            var result = new List<(int, int)>[7];
            for (int i = 0; i < 7; ++i)
            {
                int onesCount = 0;
                int wday = i * BYTES_PER_DAY;
                int startMinOfDay = -1;
                int lengthMinOfDay = 0;

                var arr = new List<(int, int)>();
                result[i] = arr;
                for (int j = 0; j < PARTS_PER_DAY; ++j)
                {
                    int offset = wday + j * BYTES_PER_PART;
                    // MAX_ALIAS_NAME_BYTES is 32 here, so the loop walks the 32 bits of one part.
                    // Bit k of part j is minute j*480 + k*15; bit 4 of part 1, for example, is
                    // minute 540 (09:00).
                    uint v = ByteUtils.ToUInt32(fromData[offset], fromData[offset + 1], fromData[offset + 2], fromData[offset + 3]);
                    for (int k = 0; k < MAX_ALIAS_NAME_BYTES; ++k)
                    {
                        if (((v >> k) & 1) != 0) // found one
                        {
                            onesCount += 1;
                            if (startMinOfDay == -1)
                            {
                                startMinOfDay = j * (HOURS_PER_PART * 60) + k * MIN_PER_BIT;
                            }
                            lengthMinOfDay += MIN_PER_BIT;
                        }
                        else
                        {
                            // A zero bit closes the current run, if one is open.
                            if (onesCount != 0 && lengthMinOfDay != 0)
                            {
                                arr.Add((startMinOfDay, lengthMinOfDay));
                            }
                            onesCount = 0;
                            startMinOfDay = -1;
                            lengthMinOfDay = 0;
                        }
                    }
                }
                // Closes a run that reaches the end of the day. Runs never continue into the next
                // day's bytes.
                if (onesCount != 0 && lengthMinOfDay != 0)
                {
                    arr.Add((startMinOfDay, lengthMinOfDay));
                }
            }

            return result;
        }

        /// <summary>
        /// Shifts each UTC run by the offset in minutes into local time and adds the result to the
        /// schedule. A run that crosses local midnight is split across two days.
        /// </summary>
        private static void DecodeSchedule(ref GtSettings.Schedule toSchedule, byte[] fromData, int i32TimeZoneOffset)
        {
            int myTimeZone = i32TimeZoneOffset / 60;

            var allSch = DecodeRawScheduleUtc(fromData, i32TimeZoneOffset);
            for (int i = 0; i < allSch.Length; ++i)
            {
                var arr = allSch[i];
                foreach (var p in arr)
                {
                    // The start minute is split into hour and minute, so 570 becomes 9 and 30.
                    GtSettings.TimePeriod period = new GtSettings.TimePeriod(p.Item1 / 60, p.Item1 % 60, p.Item2, default);
                    var periods = AdjustTimePeriod(i, period, myTimeZone);
                    foreach (var period2 in periods)
                    {
                        toSchedule.SetPeriod((DayOfWeek)period2.Item1, period2.Item2);
                    }
                }
            }
        }

        /// <summary>
        /// ORs bits into toData, so it relies on the array being zeroed beforehand. The local
        /// offset, plus an hour for DST, is negated to shift each period to UTC.
        /// </summary>
        private static void EncodeSchedule(byte[] toData, ref GtSettings.Schedule fromSchedule)
        {
            const int MIN_PER_BIT = 15;

            if (fromSchedule.WeekDays == null) return;

            var offset = fromSchedule.StartTime.Offset;
            if (fromSchedule.StartTimeDaylightSaving)
            {
                offset = offset + new TimeSpan(1, 0, 0);
            }
            int toUtcMinute = -(int)offset.TotalMinutes;
            for (int i = 0; i < 7; ++i)
            {
                // Each day has 4 period slots. Empty ones are skipped.
                for (int j = 0; j < 4; j++) // 4 periods a day
                {
                    var period = fromSchedule.WeekDays[i, j];
                    if (period.IsEmpty)
                        continue;

                    period.Normalize();
                    var periods = AdjustTimePeriod(i, period, toUtcMinute);
                    foreach (var range in periods)
                    {
                        var (wday, p) = range;
                        int startBit = p.Start / MIN_PER_BIT;
                        // A period shorter than 15 minutes still sets one bit.
                        int lengthBit = Math.Max(p.Duration / MIN_PER_BIT, 1);
                        int wdayOffset = wday * BYTES_PER_DAY;
                        for (int bitIdx = startBit, k = startBit + lengthBit; bitIdx < k; ++bitIdx)
                        {
                            // Bits are numbered across the whole 12-byte day. For example, Sunday
                            // 18:00 is bit 72, which is byte 9, bit 0.
                            int offset3 = wdayOffset + bitIdx / 8;
                            toData[offset3] |= (byte)(1 << (bitIdx % 8));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds minuteOffset to the start and maps the result onto days 0..6, wrapping from 0 to 6
        /// and from 6 to 0. For example, Monday (1) 02:00 for 60 minutes with offset -480 becomes
        /// day 0 at 1080 for 60 minutes.
        /// </summary>
        internal static (int, GtSettings.TimePeriod)[] AdjustTimePeriod(int wday, GtSettings.TimePeriod period, int minuteOffset)
        {
            var output_list = new List<(int, GtSettings.TimePeriod)>();

            int offsetedStart = period.Start + minuteOffset;
            if (offsetedStart < 0) // 超出前一天
            {
                int prevWday = wday > 0 ? wday - 1 : 6;
                int newStart = (24 * 60) + offsetedStart;
                // The part before midnight goes to the previous day. Whatever remains starts at
                // minute 0 of the original day.
                int prevDayDuration = Math.Min(-offsetedStart, period.Duration);
                int todayDuration = period.Duration - prevDayDuration;
                output_list.Add((prevWday, new GtSettings.TimePeriod(period.Based, newStart, prevDayDuration, period.Variation)));
                if (todayDuration > 0)
                {
                    output_list.Add((wday, new GtSettings.TimePeriod(period.Based, 0, todayDuration, period.Variation)));
                }
            }
            else if (offsetedStart >= (24 * 60)) // 超出次一天
            {
                int nextWday = (wday + 1) % 7;
                int newStart = offsetedStart - (24 * 60);
                int duration = period.Duration;
                // The whole period moves to the next day with its full duration.
                output_list.Add((nextWday, new GtSettings.TimePeriod(period.Based, newStart, duration, period.Variation)));
            }
            else
            {
                int endTime = offsetedStart + period.Duration;
                if (endTime <= (24 * 60))
                {
                    output_list.Add((wday, new GtSettings.TimePeriod(period.Based, offsetedStart, period.Duration, period.Variation)));
                }
                else
                {
                    // A period that ends past midnight is split, and the overflow continues at
                    // minute 0 of the next day.
                    int nextDayDuration = endTime - (24 * 60);
                    int todayDuration = period.Duration - nextDayDuration;
                    int nextWday = (wday + 1) % 7;
                    output_list.Add((wday, new GtSettings.TimePeriod(period.Based, offsetedStart, todayDuration, period.Variation)));
                    output_list.Add((nextWday, new GtSettings.TimePeriod(period.Based, 0, nextDayDuration, period.Variation)));
                }
            }

            return output_list.ToArray();
        }

        public override bool Equals(object other)
        {
            if (other is SConfigData)
            {
                SConfigData another = (SConfigData)other;
                return this == another;
            }
            return false;
        }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Two blocks are equal when their marshalled bytes match. This includes the arrays and
        /// every reserved or unused byte.
        /// </summary>
        public static bool operator ==(SConfigData s1, SConfigData s2)
        {
            var b1 = Utils.StructToBytes(s1);
            var b2 = Utils.StructToBytes(s2);
            return b1.SequenceEqual(b2);
        }

        public static bool operator !=(SConfigData s1, SConfigData s2)
        {
            return !(s1 == s2);
        }
    }
}
