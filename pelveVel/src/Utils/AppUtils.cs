/*
 * Extension helpers that turn raw values into display strings: coordinates, course, durations,
 * distances, speeds, times and country names. Unit labels come from App.L10String. Distance and
 * speed read App.Current.AppSettingProfile.IsMetricOrDefault on every call, so they switch between
 * metric and imperial as soon as the profile changes. Cultures differ by helper: course and
 * 24-hour times use the invariant culture, while distance, speed and 12-hour times use
 * CurrentUICulture by default.
 */
using System;
using System.Globalization;
using System.Linq;
using ObreLin;
using ObreLin.Data;
using ObreLin.Utilities;

// ReSharper disable InconsistentNaming

namespace pelveVel.Utils {
	internal static class AppUtils {
		#region Enums
		/// <summary>
		/// NONE adds no unit and ABBR adds the abbreviation. NAME gives the full unit name only in
		/// distance and speed; coordinates and course treat it like ABBR.
		/// </summary>
		public enum UnitSuffix {
			NONE,
			ABBR,
			NAME,
		}

		/// <summary>
		/// Only the DateTimeOffset overload of ToTimeString reads this; TIME_DASH_FULL and
		/// TIME_DASH_SHORT reach its default branch.
		/// </summary>
		public enum TimeFormat {
			DEFAULT,
			DEFAULT_SHORT,
			ISO8601,
			ISO8601_OFFSET,
			TIME_DASH_FULL,
			TIME_DASH_SHORT,
		}
		#endregion

		public static string ToCoordinateString(this double coordinate, UnitSuffix suffix = UnitSuffix.ABBR,
			GtCoordFormat format = GtCoordFormat.DMS) {
			string coordText = GtLocationUtils.ToCoordString(coordinate, format);

			if (suffix != UnitSuffix.NONE) {
				// Each ':'-separated piece is paired in order with the degree, minute and second
				// abbreviations. Zip stops at the shorter sequence, so pieces after the third are
				// dropped and text with no ':' gets only the degree mark.
				string[] split = coordText.Split(':');
				string[] unitAbbr = {
					App.L10String("UnitAbbr_Degree"),
					App.L10String("UnitAbbr_Minute"),
					App.L10String("UnitAbbr_Second"),
				};
				coordText = string.Join("", split.Zip(unitAbbr, (a, b) => (a + b)));
			}
			return coordText;
		}
		
		public static string ToCourseString(this double curse, UnitSuffix suffix = UnitSuffix.ABBR,
			string format = "#0.#") {
			// With "#0.#", 123.456 gives "123.5" and 0.04 gives "0"; the invariant culture keeps
			// '.' as the decimal separator.
			string text = curse.ToString(format, CultureInfo.InvariantCulture);
			if (suffix != UnitSuffix.NONE) {
				text += App.L10String("UnitAbbr_Degree");
			}
			return text;
		}

		public static string ToDurationString(TimeSpan timespan) {
			// From one day on, the day count is shown with at least two digits, e.g. 1 day 2:03:04
			// gives "01", the day label, then " 02:03:04". Shorter spans show only hh:mm:ss.
			if (timespan.TotalDays >= 1) {
				return string.Format("{0:dd}{1} {2:hh\\:mm\\:ss}", timespan, App.L10String("uiRouteDay"),
					timespan);
			}
			return timespan.ToString(@"hh\:mm\:ss");
		}

		/// <summary>
		/// 사용언어 및 거리에 따른 거리 문자열 변환.
		/// </summary>
		/// <param name="distanceM">미터 단위 거리</param>
		/// <param name="suffix">축약어 or 단위명</param>
		/// <param name="format">표시 포맷(최소 단위)</param>
		/// <param name="remainBasicUnit">최소 단위 유지</param>
		/// <param name="formatL">표시 포맷(최소 단위 넘을 때)</param>
		/// <param name="usingCurrent">CurrentUICulture 사용</param>
		/// <returns>"100.00 미터"</returns>
		/// <remarks>
		/// 1 [m] = 3.280839895	[Feet]<br/>
		/// 1 [Mile] = 5280 [Feet]
		/// </remarks>
		public static string ToDistanceString(this double distanceM, UnitSuffix suffix = UnitSuffix.ABBR,
			string format = "#0.# ", bool remainBasicUnit = false,
			string formatL = "#0.## ", bool usingCurrent = true) {
			double value;
			string unit, fmt;
			// The default format strings end in a space that separates number from unit, so with
			// suffix NONE the text keeps a trailing space.
			if (App.Current.AppSettingProfile.IsMetricOrDefault) {
				// Metric
				if (!remainBasicUnit && distanceM >= 1_000) {
					value = distanceM / 1_000;
					unit = suffix == UnitSuffix.NAME
							? App.L10String("Unit_Kilometer")
							: suffix == UnitSuffix.ABBR
								? App.L10String("UnitAbbr_KM")
								: "";
					fmt = formatL;
				}
				else {
					value = distanceM;
					unit = suffix == UnitSuffix.NAME
							? App.L10String("Unit_Meter")
							: suffix == UnitSuffix.ABBR
								? App.L10String("UnitAbbr_M")
								: "";
					fmt = format;
				}
			}
			else {
				// Imperial
				double value_Feet = distanceM * 3.280839895;

				// Imperial example: 2000 m is 6561.68 ft, at least 5280, so it becomes 1.24 mi
				// with formatL. Below one mile the value stays in feet.
				if (!remainBasicUnit && value_Feet >= 5_280) {
					value = value_Feet / 5_280;
					unit = suffix == UnitSuffix.NAME
							? App.L10String("Unit_Mile")
							: suffix == UnitSuffix.ABBR
								? App.L10String("UnitAbbr_Mile")
								: "";
					fmt = formatL;
				}
				else {
					value = value_Feet;
					unit = suffix == UnitSuffix.NAME
							? App.L10String("Unit_Feet")
							: suffix == UnitSuffix.ABBR
								? App.L10String("UnitAbbr_Feet")
								: "";
					fmt = format;
				}
			}
			return value.ToString(fmt, usingCurrent ? CultureInfo.CurrentUICulture : CultureInfo.InvariantCulture) + unit;
		}

		/// <summary>
		/// 미터 단위 속도를 사용언어 및 거리에 따라 "KM/H" 또는 "MPH" 단위 문자열로 변환.<br/>
		/// 조건 언어가 Metric이 아니면 "MPH"
		/// </summary>
		/// <param name="speedMps">미터 단위 속도</param>
		/// <param name="suffix">축약어 or 단위명</param>
		/// <param name="format">표시 포맷</param>
		/// <param name="usingCurrent">CurrentUICulture 사용</param>
		/// <returns>"100.00 KM/H"</returns>
		/// <remarks>1 MPH is about 0.44704 mps</remarks>
		public static string ToSpeedString(this double speedMps, UnitSuffix suffix = UnitSuffix.ABBR,
			string format = "#0.## ", bool usingCurrent = true) {
			double value;
			string unit;

			if (App.Current.AppSettingProfile.IsMetricOrDefault) {
				// 10 m/s times 3.6 gives 36 km/h.
				value = speedMps * 3.6;
				
				unit = suffix == UnitSuffix.NAME
						? App.L10String("Unit_KilometerHour")
						: suffix == UnitSuffix.ABBR
							? App.L10String("UnitAbbr_KMH")
							: "";
			}
			else {
				// 10 m/s times 2.236936292 gives about 22.37 mph.
				value = speedMps * 2.236936292;
				unit = suffix == UnitSuffix.NAME
						? App.L10String("Unit_MileHour")
						: suffix == UnitSuffix.ABBR
							? App.L10String("UnitAbbr_MPH")
							: "";
			}

			return value.ToString(format, usingCurrent ? CultureInfo.CurrentUICulture : CultureInfo.InvariantCulture) + unit;
		}

		/// <summary>UTC기준 Unix Epoch 시각을 현재 시간대시각 문자열로 변환. "yyyy/MM/dd HH:mm:ss"</summary>
		/// <param name="milliseconds">UTC기준 Unix Epoch 시각(밀리초)</param>
		/// <param name="local">보여지는 값이 Local Time인지</param>
		/// <param name="hour24">24시간제?</param>
		public static string ToTimeString(this long milliseconds, bool local = true, bool hour24 = true) {
			// The epoch milliseconds become a UTC-kind DateTime, so the overload below converts
			// from UTC; e.g. 0 is midnight at the epoch in UTC, then shifted to local time.
			return ToTimeString(DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime, local, hour24);
		}

		/// <summary>시각 문자열로 변환. "yyyy/MM/dd HH:mm:ss"</summary>
		/// <param name="datetime">변환할 시각</param>
		/// <param name="local">datetime이 Local값인지</param>
		/// <param name="hour24">24시간제?</param>
		/// <returns>Local "yyyy/MM/dd HH:mm:ss" 형식의 문자열</returns>
		public static string ToTimeString(this DateTime datetime, bool local = true, bool hour24 = true) {
			// With local true, the value is converted to local time for display. A DateTime whose
			// Kind is Unspecified is taken as UTC by ToLocalTime and as local by ToUniversalTime.
			datetime = local ? datetime.ToLocalTime() : datetime.ToUniversalTime();
			if (!hour24) {
				// The 12-hour form uses CurrentUICulture so the "tt" AM/PM marker is localised.
				// The 24-hour form uses the invariant culture.
				return datetime.ToString("yyyy/MM/dd hh:mm:ss tt", CultureInfo.CurrentUICulture);
			}
			return datetime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
		}

		public static string ToTimeString(this DateTimeOffset datetime, TimeFormat format = TimeFormat.DEFAULT,
			int fractional = 0) {
			// A positive count becomes one to seven 'F' specifiers, e.g. 3 gives ".FFF". 'F' drops
			// trailing zero digits. With zero or a negative count, no fraction is written.
			string fracFormat = (fractional <= 0) ? "" : ("." + new string('F', fractional.CoerceIn(1, 7)));
			switch (format) {
				case TimeFormat.ISO8601:
					// A non-zero offset jumps to the offset form, e.g. ending "+09:00". Only a
					// zero offset gets the literal "Z".
					if (datetime.Offset != TimeSpan.Zero) {
						goto case TimeFormat.ISO8601_OFFSET;
					}
					return datetime.ToString("yyyy-MM-ddTHH:mm:ss" + fracFormat + "Z", CultureInfo.InvariantCulture);
				case TimeFormat.ISO8601_OFFSET:
					return datetime.ToString("yyyy-MM-ddTHH:mm:ss" + fracFormat + "zzz", CultureInfo.InvariantCulture);
				// The short default leaves out both the fraction and the offset.
				case TimeFormat.DEFAULT_SHORT:
					return datetime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.CurrentUICulture);
				default:
					return datetime.ToString("yyyy/MM/dd HH:mm:ss" + fracFormat + "zzz", CultureInfo.CurrentUICulture);
			}
		}

		public static string ToCountryString(this string countryId2) {
			// null or any length other than two returns an empty string.
			if (countryId2?.Length != 2) {
				return string.Empty;
			}
			// An unknown code makes the RegionInfo constructor throw. RunNoThrows turns that into
			// null, so only "(XX)" is shown; a known code gives its display name followed by the
			// code in parentheses.
			var region = ObreLin.Utilities.Utils.RunNoThrows(() => new System.Globalization.RegionInfo(countryId2), default);
			if (null == region) {
				return $"({countryId2})";
			}
			return $"{region.DisplayName} ({countryId2})";
		}
	}
}
