/*
 * Resolves a latitude/longitude to a time zone and country through a native lookup, and converts
 * between IANA and Windows zone ids through TimeZoneConverter. Instance methods keep three caches:
 * GeoTimezone objects by IANA id, RegionInfo objects by two-letter country code, and resolved
 * (zone, region) pairs by quantized coordinates, so repeated lookups near the same point skip the
 * native call. TryFillTimezoneRelated uses all of these for a waypoint. It keeps the waypoint's
 * stored offset or zone id when it can and otherwise falls back to a coordinate lookup.
 * GeoTimezone lazily maps its IANA id to a Windows id and then to a system TimeZoneInfo for offset
 * and local-time math.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using ObreLin.Utilities;
using Object = System.Object;

namespace ObreLin.Data
{
    public class GtTimezoneLookup : IDisposable
    {
        /// <summary>
        /// 根据纬度和经度查找时区ID。
        /// </summary>
        /// <param name="lat">纬度。</param>
        /// <param name="lng">经度。</param>
        /// <param name="countryId2">输出参数，用于存储找到的国家ID。</param>
        /// <param name="fallback">查找失败时返回的默认时区ID，默认为 null。</param>
        /// <returns>找到的时区ID，如果未找到则返回默认时区ID，默认为 null。</returns>
        [return: MaybeNull]
        public static string FindIanaTimezoneId(double lat, double lng, out string countryId2,
            [MaybeNull] string fallback = null)
        {
            // On failure the fallback is returned and countryId2 comes back null.
            return !TryFindIanaTimezoneId(lat, lng, out var timezoneId, out countryId2) ? fallback : timezoneId;
        }

        /// <summary>
        /// 根据纬度和经度查找时区ID。
        /// </summary>
        /// <param name="lat">纬度。</param>
        /// <param name="lng">经度。</param>
        /// <param name="ianaTzId">输出参数，用于存储找到的时区ID。</param>
        /// <param name="countryId2">输出参数，用于存储找到的国家ID。</param>
        /// <returns>如果找到时区ID，则返回 true；否则返回 false。</returns>
        public static bool TryFindIanaTimezoneId(double lat, double lng, out string ianaTzId, out string countryId2)
        {
            // Both outputs start null, so a failed native lookup leaves them null.
            ianaTzId = null;
            countryId2 = null;
            // The doubles are narrowed to float because the native entry point takes single
            // precision.
            if (TzFindDll.Instance.LookUp((float)lat, (float)lng, out var zoneInfo))
            {
                ianaTzId = zoneInfo.timezoneID;
                countryId2 = zoneInfo.countryISO2;
                return true;
            }

            return false;
        }


        /// <summary>
        /// 将IANA时间时区ID转换为Windows时区ID。
        /// </summary>
        /// <param name="ianaTzId">IANA时区ID。</param>
        /// <param name="fallback">转换失败时的默认值，默认为null。</param>
        /// <returns>转换后的Windows时区ID。</returns>
        [return: MaybeNull]
        public static string ConvertIanaToWindowsID(string ianaTzId, [MaybeNull] string fallback = null)
        {
            // GeoTimezone.WindowsTimezoneId passes an empty-string fallback, so an unmapped id
            // yields "" rather than null.
            return !TryConvertIanaToWindowsID(ianaTzId, out var windowsId) ? fallback : windowsId;
        }

        /// <summary>
        /// 尝试将IANA时间时区ID转换为Windows时区ID。
        /// </summary>
        /// <param name="ianaTzId">IANA时区ID。</param>
        /// <param name="windowsTzId">输出参数，用于存储转换后的Windows时区ID。</param>
        /// <returns>转换是否成功。</returns>
        public static bool TryConvertIanaToWindowsID(string ianaTzId, out string windowsTzId)
        {
            // Returns false when TZConvert knows no mapping for the id.
            return TimeZoneConverter.TZConvert.TryIanaToWindows(ianaTzId, out windowsTzId);
        }

        /// <summary>
        /// 将Windows时区ID转换为IANA时区ID。
        /// </summary>
        /// <param name="windowsTzId">Windows时区ID。</param>
        /// <param name="fallback">转换失败时的默认值，默认为null。</param>
        /// <returns>转换后的IANA时区ID。</returns>
        [return: MaybeNull]
        public static string ConvertWindowsToIanaID(string windowsTzId, [MaybeNull] string fallback = null)
        {
            return !TryConvertWindowsToIanaId(windowsTzId, out var ianaZoneId) ? fallback : ianaZoneId;
        }

        /// <summary>
        /// 尝试将Windows时区ID转换为IANA时区ID。
        /// </summary>
        /// <param name="windowsTzId">Windows时区ID。</param>
        /// <param name="ianaTzId">输出参数，用于存储转换后的IANA时区ID。</param>
        /// <returns>转换是否成功。</returns>
        public static bool TryConvertWindowsToIanaId(string windowsTzId, out string ianaTzId)
        {
            return TimeZoneConverter.TZConvert.TryWindowsToIana(windowsTzId, out ianaTzId);
        }

        /// <summary>
        /// 通过给定的纬度和经度查找时区地理信息。
        /// </summary>
        /// <param name="lat">纬度。</param>
        /// <param name="lng">经度。</param>
        /// <param name="region">用于存储地区信息的输出参数。</param>
        /// <param name="fallback">可选参数，如果查找失败，返回此默认值。</param>
        /// <returns>如果找到匹配的时区地理信息，则返回时区地理信息；否则返回fallback。</returns>
        [return: MaybeNull]
        public GeoTimezone FindTimezone(double lat, double lng, out RegionInfo region,
            [MaybeNull] GeoTimezone fallback = null)
        {
            return !TryFindTimezone(lat, lng, out var geoTimezone, out region) ? fallback : geoTimezone;
        }

        /// <summary>
        /// 尝试根据给定的纬度和经度查找匹配的时区地理信息。
        /// </summary>
        /// <param name="lat">纬度。</param>
        /// <param name="lng">经度。</param>
        /// <param name="timezone">输出参数，用于存储找到的时区地理信息。</param>
        /// <param name="region">输出参数，用于存储地区信息。</param>
        /// <returns>如果找到匹配的时区地理信息，则返回true；否则返回false。</returns>
        public bool TryFindTimezone(double lat, double lng, out GeoTimezone timezone, out RegionInfo region)
        {
            // Each coordinate is quantized to 2^20 steps per 90° of latitude or per 180° of
            // longitude. Points closer than about 0.000086° in latitude or 0.00017° in longitude
            // can therefore share a cache key and result.
            var key = new ValueTuple<int, int>(FloatToIntKey(lat, 90), FloatToIntKey(lng, 180));
            // A cache hit returns without a native call. Only successful lookups are stored, so a
            // miss reaches the native library every time.
            if (mGeoTimezoneMap.TryGetValue(key, out var result))
            {
                timezone = result.Item1;
                region = result.Item2;
                return true;
            }

            timezone = null;
            region = null;
            if (TryFindIanaTimezoneId(lat, lng, out var timezoneIanaId, out var regionId))
            {
                // Both getters run with addIfNot true. A non-empty zone id therefore always
                // creates and caches a GeoTimezone, while a country code that RegionInfo rejects
                // leaves region null.
                if (timezoneIanaId.IsNotEmpty()) TryGetTimezone(timezoneIanaId, out timezone, true);
                if (regionId.IsNotEmpty()) TryGetRegion(regionId, out region, true);
                // Only the zone decides success. The pair is cached even with a null region, so
                // later hits also return a null region.
                if (timezone != null)
                {
                    mGeoTimezoneMap.Add(key, new ValueTuple<GeoTimezone, RegionInfo>(timezone, region));
                    return true;
                }
            }

            // On this path region may already be set even though false is returned.
            return false;
        }


        /// <summary>
        /// 尝试根据给定的IANA时间时区ID获取对应的时间时区地理信息。
        /// </summary>
        /// <param name="ianaId">IANA时间时区ID。</param>
        /// <param name="timezone">用于存储处理结果的输出参数。</param>
        /// <param name="addIfNot">如果未找到对应的时间时区地理信息，是否添加一个新的时间时区地理信息。</param>
        /// <returns>如果成功获取到时间时区地理信息，则返回true；否则返回false。</returns>
        public bool TryGetTimezone(string ianaId, out GeoTimezone timezone, bool addIfNot = false)
        {
            // An empty id throws instead of returning false.
            if (string.IsNullOrEmpty(ianaId))
                throw new ArgumentException("ianaId cannot be empty!");
            // The dictionary uses the default case-sensitive comparer, so ids that differ only in
            // case are cached as separate objects.
            if (mTimezones.TryGetValue(ianaId, out timezone)) return true;
            if (!addIfNot) return false;
            // The id is not validated here. An unknown id only shows up later, as null offsets
            // from the GeoTimezone.
            timezone = new GeoTimezone(ianaId);
            mTimezones.Add(ianaId, timezone);
            return true;
        }


        /// <summary>
        /// 尝试根据给定的国家ID获取对应的地区信息。
        /// </summary>
        /// <param name="countryId">国家ID。</param>
        /// <param name="region">输出参数，用于存储地区信息。</param>
        /// <param name="addIfNot">如果未找到对应的地区信息，是否添加一个新的地区信息。</param>
        /// <returns>如果成功获取到地区信息，则返回true；否则返回false。</returns>
        public bool TryGetRegion(string countryId, out RegionInfo region, bool addIfNot = false)
        {
            if (string.IsNullOrEmpty(countryId))
                throw new ArgumentException("countryId cannot be empty!");
            if (mRegions.TryGetValue(countryId, out region)) return true;

            // A null result from the wrapped RegionInfo construction is not cached, leaves region
            // null and returns false.
            if (addIfNot)
                if ((region = Utils.RunNoThrows(() => new RegionInfo(countryId))) != null)
                {
                    mRegions.Add(countryId, region);
                    return true;
                }

            return false;
        }
        
        /// <summary>
        /// 尝试填充航点信息中的位置和时间相关信息。
        /// </summary>
        /// <param name="wp">待填充的航点信息。</param>
        /// <returns>如果成功填充了位置和时间相关信息，则为true；否则为false。</returns>
        public bool TryFillTimezoneRelated(GtWaypoint wp)
        {
            // Stage one trusts the stored offset, stage two recomputes it from the stored zone id,
            // and stage three resolves everything from the coordinates.
            if (wp.TimezoneID.IsNotEmpty())
            {
                // A zero UtcOffset may just mean unset. It is trusted only when the id is one that
                // can sit at UTC+0 and the zone's offset at wp.Time really is zero; an unknown
                // offset counts as zero here. For example, Europe/London in January passes, while
                // in July (UTC+1) it falls through to be recomputed.
                if (wp.UtcOffset != 0 || (ZeroOffsetTimezoneIds.Contains(wp.TimezoneID) &&
                                          (TryGetTimezone(wp.TimezoneID, out var zeroZone, true) &&
                                           (zeroZone.GetUtcOffset(wp.Time) ?? TimeSpan.Zero) == TimeSpan.Zero)))
                {
                    // Timestamp is treated as Unix milliseconds and UtcOffset as seconds: local
                    // ticks = (Timestamp + UtcOffset×1000) × 10,000 + epoch ticks. For example,
                    // Timestamp 0 with UtcOffset 3600 gives 3,600,000 ms, which is 1970-01-01
                    // 01:00 at +01:00.
                    var lt = (wp.Timestamp + wp.UtcOffset * 1000L) * TimeSpan.TicksPerMillisecond +
                             new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
                    // DateTimeOffset throws unless the offset is whole minutes within ±14 hours,
                    // so UtcOffset must meet that.
                    wp.FixedLocalTime = new DateTimeOffset(lt, TimeSpan.FromSeconds(wp.UtcOffset));
                    return true;
                }

                // With addIfNot true this succeeds for any non-empty id, so the branch runs
                // whenever TimezoneID is set.
                if (TryGetTimezone(wp.TimezoneID, out var zone, true))
                {
                    // int.MinValue marks an offset the system could not supply, because no real
                    // offset in seconds comes near it.
                    var utcOffset = (int)(zone.GetUtcOffset(wp.Time)?.TotalSeconds ?? int.MinValue);
                    var bk = utcOffset != int.MinValue;
                    wp.UtcOffset = bk ? utcOffset : wp.UtcOffset;
                    // FixedLocalTime is set even when the offset is unknown, falling back to
                    // wp.Time unchanged. Execution then continues to the coordinate lookup, which
                    // overwrites it on success.
                    wp.FixedLocalTime = zone.ToTime(wp.Time) ?? wp.Time;
                    if (bk) return true;
                }
            }

            // This lookup overwrites offset, local time, country and zone id. An unknown offset
            // becomes 0 and an unresolved country becomes null.
            if (!TryFindTimezone(wp.Latitude, wp.Longitude, out var geoTimezone, out var region))
                return false;
            wp.UtcOffset = (int)(geoTimezone.GetUtcOffset(wp.Time)?.TotalSeconds ?? 0);
            wp.FixedLocalTime = geoTimezone.ToTime(wp.Time) ?? wp.Time;
            wp.CountryID = region?.Name;
            wp.TimezoneID = geoTimezone.IanaTimezoneId;
            return true;
        }

        /// <summary>
        /// Only the caches are emptied, so the instance stays usable and refills them. The native
        /// handle belongs to the TzFindDll singleton and stays open.
        /// </summary>
        public void Dispose()
        {
            mRegions.Clear();
            mTimezones.Clear();
            mGeoTimezoneMap.Clear();
        }

        /// <summary>
        /// Keyed by the two-letter code from the native lookup. It holds only codes that RegionInfo
        /// accepted.
        /// </summary>
        private Dictionary<string, RegionInfo> mRegions = new Dictionary<string, RegionInfo>();
        /// <summary>
        /// Keyed by IANA id. Entries are added for any non-empty id, whether or not the system can
        /// resolve it.
        /// </summary>
        private Dictionary<string, GeoTimezone> mTimezones = new Dictionary<string, GeoTimezone>();

        /// <summary>
        /// Keyed by FloatToIntKey of (lat, lng). The region half of a value may be null.
        /// </summary>
        private Dictionary<ValueTuple<int, int>, ValueTuple<GeoTimezone, RegionInfo>> mGeoTimezoneMap =
            new Dictionary<ValueTuple<int, int>, ValueTuple<GeoTimezone, RegionInfo>>();

        /// <summary>
        /// IANA ids that can have a zero offset at some time of year. The set only decides whether
        /// a stored zero offset is credible.
        /// </summary>
        private static readonly ISet<string> ZeroOffsetTimezoneIds = new HashSet<string>()
        {
            "Africa/Abidjan",
            "Africa/Accra",
            "Africa/Bamako",
            "Africa/Banjul",
            "Africa/Bissau",
            "Africa/Casablanca",
            "Africa/Conakry",
            "Africa/Dakar",
            "Africa/El_Aaiun",
            "Africa/Freetown",
            "Africa/Lome",
            "Africa/Monrovia",
            "Africa/Nouakchott",
            "Africa/Ouagadougou",
            "Africa/Sao_Tome",
            "Africa/Timbuktu",
            "America/Danmarkshavn",
            "America/Scoresbysund",
            "Antarctica/Troll",
            "Atlantic/Azores",
            "Atlantic/Canary",
            "Atlantic/Faeroe",
            "Atlantic/Faroe",
            "Atlantic/Madeira",
            "Atlantic/Reykjavik",
            "Atlantic/St_Helena",
            "Eire",
            "Etc/GMT",
            "Etc/GMT+0",
            "Etc/GMT-0",
            "Etc/GMT0",
            "Etc/Greenwich",
            "Etc/UCT",
            "Etc/Universal",
            "Etc/UTC",
            "Etc/Zulu",
            "Europe/Belfast",
            "Europe/Dublin",
            "Europe/Guernsey",
            "Europe/Isle_of_Man",
            "Europe/Jersey",
            "Europe/Lisbon",
            "Europe/London",
            "Factory",
            "GB",
            "GB-Eire",
            "GMT",
            "GMT+0",
            "GMT-0",
            "GMT0",
            "Greenwich",
            "Iceland",
            "Portugal",
            "UCT",
            "Universal",
            "UTC",
            "WET",
            "Zulu"
        };

        /// <summary>
        /// Holds one IANA id and resolves it on demand, first to a Windows id via TZConvert and
        /// then to a system TimeZoneInfo. Each result is cached in a field after it is first
        /// computed.
        /// </summary>
        public class GeoTimezone : IEquatable<GeoTimezone>
        {
            public readonly string IanaTimezoneId;

            /// <summary>
            /// An unmapped id caches "" rather than null, so the conversion runs once per instance.
            /// </summary>
            public string WindowsTimezoneId => mWindowsTimezoneId ??
                                               (mWindowsTimezoneId =
                                                   GtTimezoneLookup.ConvertIanaToWindowsID(IanaTimezoneId, ""));

            public TimeSpan? BaseUtcOffset => TimeZoneInfo?.BaseUtcOffset;

            /// <summary>
            /// 根据给定的UTC时间，获取该时区相应的UTC偏移量。
            /// </summary>
            /// <param name="utcTime">UTC时间。</param>
            /// <returns>根据给定的UTC时间计算得到的UTC偏移量。</returns>
            public TimeSpan? GetUtcOffset(DateTime utcTime)
            {
                // Returns null when no system zone could be resolved, which callers treat as an
                // unknown offset.
                return TimeZoneInfo?.GetUtcOffset(utcTime);
            }

            public TimeZoneInfo TimeZoneInfo
            {
                get
                {
                    // A lookup is tried only with a non-empty Windows id. A failed lookup leaves
                    // the field null, so it is tried again on the next access.
                    if (mTZoneInfo == null && WindowsTimezoneId.IsNotEmpty())
                        mTZoneInfo = Utils.RunNoThrows(() => TimeZoneInfo.FindSystemTimeZoneById(WindowsTimezoneId));
                    return mTZoneInfo;
                }
            }

            private string mWindowsTimezoneId;
            private TimeZoneInfo mTZoneInfo;

            public GeoTimezone(string tzId)
            {
                IanaTimezoneId = tzId;
            }

            public DateTimeOffset? ToTime(DateTime utcTime)
            {
                var offset = GetUtcOffset(utcTime);
                // ConvertTime turns the UTC instant into the zone's wall-clock time, which is
                // paired with that instant's offset. The result is null when the zone is
                // unresolved.
                return offset == null
                    ? null
                    : new DateTimeOffset(TimeZoneInfo.ConvertTime(utcTime, TimeZoneInfo), offset.Value);
            }

            public bool Equals(GeoTimezone other)
            {
                if (other == null) return false;
                // Ids are compared ignoring case, so "Europe/London" equals "europe/london".
                return ReferenceEquals(this, other) ||
                       string.Equals(IanaTimezoneId, other.IanaTimezoneId, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(Object obj)
            {
                return obj is GeoTimezone ts && Equals(ts);
            }

            /// <summary>
            /// Uses the same case-insensitive comparer as Equals, so equal instances hash alike.
            /// </summary>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(IanaTimezoneId);

            public override string ToString() => IanaTimezoneId ?? "";
        }

        /// <summary>
        /// Maps a coordinate to a fixed-point integer: divide by the axis range, scale by 2^20 =
        /// 1,048,576 and truncate toward zero. For example, latitude 31.5 gives 31.5/90 = 0.35,
        /// then 367,001.6, then 367001; longitude -180 gives -1,048,576.
        /// </summary>
        private static int FloatToIntKey(double input, float scale)
        {
            return (int)(input / scale * (1 << 20));
        }
    }
}
