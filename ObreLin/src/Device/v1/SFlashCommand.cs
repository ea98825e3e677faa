/*
 * Converts between a packed flash configuration block and a device settings object.
 * EncodeDeviceSettings builds a fresh block in three steps. It picks trickle-power,
 * sleep-algorithm and motion-detection options from the firmware version and interval, and runs
 * Initialize for defaults. It then writes security, the cBtnCtrl bit flags, the start-day counter,
 * the per-weekday time segments and, with scheduling on, the weekday plan list.
 * DecodeDeviceSettings reads the same fields back: intervals are stored minus one in big-endian
 * order and restored by adding one, so the two methods must change together.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using ObreLin.Utilities;

namespace ObreLin.Device.v1
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct SFlashCommand
	{
		/// <summary>
		/// Set to 1 without a schedule and to 245 with one, matching the days covered by cPlanList.
		/// </summary>
		internal byte cTotalScheDays;

		/// <summary>
		/// cHShift and cLShift hold the high and low byte of a day count since 2000-01-01 UTC.
		/// </summary>
		internal byte cHShift;

		internal byte cLShift;

		/// <summary>
		/// Bit flags: 0x80 LED off, 0x40 button off, 0x20 set on every encode, 0x10 GPS on
		/// charging, 8 dual-mode log, 4 schedule, 2 circular logging, 1 debug mode.
		/// </summary>
		internal byte cBtnCtrl;

		internal byte cMaxBtnAllowTime;

		internal byte cInitBtnTimeout;

		internal byte cMaxRTCAllowTime;

		internal byte cInitRTCTimeout;

		internal byte cUTCDayOffset;

		/// <summary>
		/// Each byte packs two consecutive days as weekday numbers 1 to 7, Sunday being 1, with the
		/// earlier day in the low nibble; unwritten bytes hold 0xFF.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 247)]
		internal byte[] cPlanList;

		/// <summary>
		/// One entry per DayOfWeek, Sunday at index 0, each holding four time segments.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.Struct)]
		internal SAlgorithmDescript[] AlgorithmDescript;

		[MarshalAs(UnmanagedType.Struct)]
		internal SSecurity Security;

		[MarshalAs(UnmanagedType.Struct)]
		internal SSiRFCmd SiRFCmd;

		[MarshalAs(UnmanagedType.Struct)]
		internal SSiRFCmd ConfCmd;

		[MarshalAs(UnmanagedType.Struct)]
		internal SSiRFCmd PageB;

		[MarshalAs(UnmanagedType.Struct)]
		internal SSiRFCmd PageC;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 752)]
		internal byte[] cReserved;

		/// <summary>
		/// Initialize fills this with the bytes 0 through 15.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		internal byte[] cChkCode;

		/// <summary>
		/// True when any of the 28 segments has a start time different from its stop time; the
		/// encoder marks unused segments with equal 255 start and stop values, so they do not
		/// count.
		/// </summary>
		internal bool IsSchedulingEnabled
		{
			get
			{
				bool flag = false;
				for (int i = 0; i < 7; i++)
				{
					if (flag)
					{
						break;
					}
					for (int j = 0; j < 4; j++)
					{
						STimeSegment sTimeSegment = AlgorithmDescript[i].TimeSegment[j];
						if (sTimeSegment.cStartHour != sTimeSegment.cStopHour || sTimeSegment.cStartMinute != sTimeSegment.cStopMinute)
						{
							flag = true;
							break;
						}
					}
				}
				return flag;
			}
		}

		/// <summary>
		/// Sets defaults on a struct whose arrays are already allocated; EncodeDeviceSettings
		/// overwrites the day count and many other fields afterwards.
		/// </summary>
		private void Initialize(GtModel model, int fwVersion, bool bResetGPS, bool bTricklePower, bool bSleepAlgorithm, bool bMotionDetect)
		{
			DateTime utcNow = DateTime.UtcNow;
			DateTime d = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// Days are truncated; 9000 days is 0x2328, giving cHShift 0x23 and cLShift 0x28, and
			// counts above 65535 lose their upper bits.
			int return_day= (int)(utcNow - d).TotalDays;
			cTotalScheDays = 1;
			cHShift = (byte)(return_day >> 8);
			cLShift = (byte)return_day;
			cBtnCtrl = 0;
			cMaxBtnAllowTime = byte.MaxValue;
			cInitBtnTimeout = 15;
			cMaxRTCAllowTime = byte.MaxValue;
			cInitRTCTimeout = 60;
			cUTCDayOffset = 0;
			Utils.Fill(cPlanList, byte.MaxValue);
			SAlgorithmDescript[] algorithmDescript = AlgorithmDescript;
			for (int i = 0; i < algorithmDescript.Length; i++)
			{
                algorithmDescript[i].Initialize(model, fwVersion, bSleepAlgorithm, bMotionDetect);
			}
			// Fill runs first so that only byte 0 becomes 0xF1 while the rest stay 0xFF.
			cPlanList[0] = 241;
			if (bResetGPS)
			{
				SiRFCmd.InitFactoryReset();
			}
			// GT120 forces trickle power on whenever the GPS is reset.
			if (model == GtModel.GT120 && bResetGPS)
			{
				bTricklePower = true;
			}
			ConfCmd.InitTricklePower(bTricklePower);
			PageB.InitMotionDetection();
			for (int j = 0; j < 16; j++)
			{
				cChkCode[j] = (byte)j;
			}
		}

		/// <summary>
		/// Rebuilds settings from a block read off the device; several values are assigned twice
		/// and the later assignment wins.
		/// </summary>
		internal GtSettings DecodeDeviceSettings(GtModel model, int fwVersion)
		{
			string buffer;
            GtSettings gtSettings = new GtSettings
            {
                Feature0 = { Security = { IsEnabled = Security.cSwitch == 128 } }
            };
			// cPasswordLen counts UTF-16 bytes, so 2 is one character; anything shorter leaves the
			// password unset.
			if (Security.cPasswordLen >= 2)
			{
				buffer = Encoding.Unicode.GetString(Security.cPassword, 0, Security.cPasswordLen);
                gtSettings.Feature0.Security.Password = buffer;
			}
			gtSettings.Feature0.IsLedEnabled = (cBtnCtrl & 0x80) == 0;
			gtSettings.Feature0.Schedule.IsEnabled = (cBtnCtrl & 4) != 0;
			gtSettings.Feature0.IsButtonEnabled = (cBtnCtrl & 0x40) == 0;
			// Support starts at firmware 536, 773 and 781; the circular, dual-mode and
			// GPS-on-charging bits are read only from those versions.
			gtSettings.Feature1.IsSupported = fwVersion >= 536;
			gtSettings.Feature1.IsDebugModeEnabled = (cBtnCtrl & 1) != 0;
			// Provisional value, replaced in both branches below.
			gtSettings.Feature1.IsPowerSavingEnabled = ConfCmd.cData[0] != 0;
			if (fwVersion >= 773)
			{
				gtSettings.Feature2.IsSupported = true;
				gtSettings.Feature2.IsCircularLoggingEnabled = (cBtnCtrl & 2) != 0;
				if (model == GtModel.GT200 || model == GtModel.GT200e_GT300)
				{
					gtSettings.Feature2.IsDualModeLogEnabled = (cBtnCtrl & 8) != 0;
				}
			}
			if (fwVersion >= 781)
			{
				gtSettings.Feature3.IsSupported = true;
				gtSettings.Feature3.IsGpsOnChargingEnabled = (cBtnCtrl & 0x10) != 0;
			}
			gtSettings.Feature3.IsMotionSensorEnabled = AlgorithmDescript[0].TimeSegment[0].GSensorOnCmd == 8;
			// Builds a zeroed reference command with trickle power on; an exact byte match with
			// ConfCmd means trickle power was written.
			SSiRFCmd item = Utils.BytesToStruct<SSiRFCmd>(new byte[Marshal.SizeOf(typeof(SSiRFCmd))], 0, -1);
			item.InitTricklePower(true);
			bool flag = ConfCmd.cData.SequenceEqual(item.cData);
			// Marks the sleep-algorithm signature: firmware 773 or later, interval 7 or more, and
			// cKeepPowerTime equal to 5.
			bool flag2 = false;
			// Replaces the bit-4 reading from above with the segment scan.
			gtSettings.Feature0.Schedule.IsEnabled = IsSchedulingEnabled;
			if (gtSettings.Feature0.Schedule.IsEnabled)
			{
				for (int i = 0; i < 7; i++)
				{
					for (int j = 0; j < 4; j++)
					{
						int cStartHour = AlgorithmDescript[i].TimeSegment[j].cStartHour;
						int cStartMinute = AlgorithmDescript[i].TimeSegment[j].cStartMinute;
						int cStopHour = AlgorithmDescript[i].TimeSegment[j].cStopHour;
						int cStopMinute = AlgorithmDescript[i].TimeSegment[j].cStopMinute;
						// Unused segments carry 255 hours and are skipped; each valid segment
						// overwrites the interval and tracking values, so the last one wins.
						if (cStartHour <= 24 && cStopHour <= 24)
						{
							ushort wSleepTime = AlgorithmDescript[i].TimeSegment[j].wSleepTime;
							// Stored value is the interval minus one in big-endian order, so a
							// stored 9 reads back as 10.
							gtSettings.Feature0.LogInterval = IPAddress.NetworkToHostOrder((short)wSleepTime) + 1;
							if (fwVersion >= 773 && gtSettings.Feature0.LogInterval >= 7 && AlgorithmDescript[i].TimeSegment[j].cKeepPowerTime == 5)
							{
								flag2 = true;
							}
							ushort wVelocityScale = AlgorithmDescript[i].TimeSegment[j].wVelocityScale;
							gtSettings.Feature1.SmartTracking.Velocity = IPAddress.NetworkToHostOrder((short)wVelocityScale);
							gtSettings.Feature1.SmartTracking.Interval = AlgorithmDescript[i].TimeSegment[j].cVSleepTime + 1;
							// Duration in minutes: 08:30 to 17:00 gives 1020 - 510 = 510.
							int duration = cStopHour * 60 + cStopMinute - (cStartHour * 60 + cStartMinute);
							gtSettings.Feature0.Schedule.SetPeriod((DayOfWeek)i, cStartHour, cStartMinute, duration, default(GtSettings.SchVariation));
						}
					}
				}
                // Below 7 the trickle-power match decides; from 7 up the sleep-algorithm signature
                // does, mirroring the encoder's choice.
                gtSettings.Feature1.IsPowerSavingEnabled = ((gtSettings.Feature0.LogInterval < 7) ? flag : flag2);
			}
			else
			{
				// Without a schedule only day 0, segment 0 carries the values.
				ushort wSleepTime2 = AlgorithmDescript[0].TimeSegment[0].wSleepTime;
				gtSettings.Feature0.LogInterval = IPAddress.NetworkToHostOrder((short)wSleepTime2) + 1;
				if (fwVersion >= 773 && gtSettings.Feature0.LogInterval >= 7 && AlgorithmDescript[0].TimeSegment[0].cKeepPowerTime == 5)
				{
					flag2 = true;
				}
                gtSettings.Feature1.IsPowerSavingEnabled = ((gtSettings.Feature0.LogInterval < 7) ? flag : flag2);
				ushort wVelocityScale2 = AlgorithmDescript[0].TimeSegment[0].wVelocityScale;
				gtSettings.Feature1.SmartTracking.Velocity = IPAddress.NetworkToHostOrder((short)wVelocityScale2);
				gtSettings.Feature1.SmartTracking.Interval = AlgorithmDescript[0].TimeSegment[0].cVSleepTime + 1;
			}
			return gtSettings;
		}

		/// <summary>
		/// rdFlashCmd is the block last read from the device; only its debug bit and security
		/// version carry over, and any object that is not an SFlashCommand counts as an empty
		/// block.
		/// </summary>
		internal static SFlashCommand EncodeDeviceSettings(GtSettings settings, GtModel model, int fwVersion, object rdFlashCmd)
		{
			SFlashCommand sFlashCommand = ((!(rdFlashCmd is SFlashCommand sFlashCommand2)) ? default(SFlashCommand) : sFlashCommand2);
			bool bResetGPS = false;
			// Intervals below 1 become 1.
			int num = Math.Max(settings.Feature0.LogInterval, 1);
			if (fwVersion < 512)
			{
                // Before firmware 512 the button is enabled exactly when scheduling is off.
                settings.Feature0.IsButtonEnabled = !settings.Feature0.Schedule.IsEnabled;
			}
			bool flag;
			bool flag2;
			bool motionDetect;
			if (fwVersion >= 773)
			{
				// From firmware 773, under 7 trickle power follows the power-saving setting with
				// the sleep algorithm on; from 7 up, power saving selects the sleep algorithm
				// alone and its absence selects trickle power alone.
				if (num < 7)
				{
                    flag = settings.Feature1.IsPowerSavingEnabled;
					flag2 = true;
				}
				else if (settings.Feature1.IsPowerSavingEnabled)
				{
					flag = false;
					flag2 = true;
				}
				else
				{
					flag = true;
					flag2 = false;
				}
				// Motion detection only for GT600 and GT500 with the sensor enabled.
				motionDetect = (model == GtModel.GT600 || model == GtModel.GT500) && settings.Feature3.IsMotionSensorEnabled;
			}
			else
			{
                flag = settings.Feature1.IsPowerSavingEnabled;
				flag2 = true;
				motionDetect = false;
			}
			SFlashCommand sFlashCommand3 = Utils.NewStruct<SFlashCommand>();
			// Argument order follows Initialize: flag is trickle power and flag2 the sleep
			// algorithm.
			sFlashCommand3.Initialize(model, fwVersion, bResetGPS, flag, flag2, motionDetect);
			// A debug bit already set on the device stays set even if the settings turn debug off.
			bool flag3 = (sFlashCommand.cBtnCtrl & 1) != 0;
			bool isEnabled = settings.Feature0.Security.IsEnabled;
			string password = settings.Feature0.Security.Password;
			sFlashCommand3.Security.cVersion = sFlashCommand.Security.cVersion;
			sFlashCommand3.Security.cSwitch = (byte)(isEnabled ? 128u : 0u);
			// Length is in UTF-16 bytes capped at 250; a five-character password gives 10.
			sFlashCommand3.Security.cPasswordLen = (byte)Math.Min(password.Length * 2, 250);
			byte[] bytes = Encoding.Unicode.GetBytes(password);
			Array.Copy(bytes, sFlashCommand3.Security.cPassword, Math.Min(bytes.Length, 250));
			int num2 = Math.Max(settings.Feature1.SmartTracking.Velocity, 0);
			int num3 = Math.Max(settings.Feature1.SmartTracking.Interval, 1);
			// Intervals are stored minus one; LogInterval 10 becomes 9, and the decoder's +1
			// restores it.
			num3--;
			num--;
			if (!settings.Feature0.Schedule.IsEnabled)
			{
                // LED is forced on whenever scheduling is off.
                settings.Feature0.IsLedEnabled = true;
			}
			sFlashCommand3.cBtnCtrl = 32;
			if (!settings.Feature0.IsLedEnabled)
			{
                sFlashCommand3.cBtnCtrl |= 128;
			}
			if (!settings.Feature0.IsButtonEnabled)
			{
                sFlashCommand3.cBtnCtrl |= 64;
			}
			bool flag4 = false;
			// Before firmware 781 bit 0x10 follows the interval instead of the user setting:
			// LogInterval 6 gives num 5, which sets it.
			if (num <= 5)
			{
				flag4 = true;
			}
			if (settings.Feature0.Schedule.IsEnabled)
			{
                sFlashCommand3.cBtnCtrl |= 4;
			}
			if (settings.Feature1.IsDebugModeEnabled || flag3)
			{
                sFlashCommand3.cBtnCtrl |= 1;
			}
			if (fwVersion >= 777 && (model == GtModel.GT200 || model == GtModel.GT200e_GT300) && settings.Feature2.IsDualModeLogEnabled)
			{
                sFlashCommand3.cBtnCtrl |= 8;
			}
			if (fwVersion >= 773 && settings.Feature2.IsCircularLoggingEnabled)
			{
                sFlashCommand3.cBtnCtrl |= 2;
			}
			if (fwVersion >= 781)
			{
				if (settings.Feature3.IsGpsOnChargingEnabled)
				{
                    sFlashCommand3.cBtnCtrl |= 16;
				}
			}
			else if (flag4)
			{
                sFlashCommand3.cBtnCtrl |= 16;
			}
			DateTime utcNow = DateTime.UtcNow;
			DateTime d = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// Adds one day, unlike Initialize, and replaces the count Initialize stored.
			int return_day= (int)(utcNow - d).TotalDays + 1;
			sFlashCommand3.cTotalScheDays = 1;
			sFlashCommand3.cHShift = (byte)(return_day >> 8);
			sFlashCommand3.cLShift = (byte)return_day;

			if (settings.Feature0.Schedule.IsEnabled)
			{
				// An unset StartTime means the schedule starts now.
				DateTime scheduleTime = ((settings.Feature0.Schedule.StartTime != default(DateTimeOffset)) ? settings.Feature0.Schedule.StartTime.UtcDateTime : DateTime.UtcNow);
				DayOfWeek dayOfWeek = scheduleTime.DayOfWeek;
				int num4 = 0;
				settings.Feature0.Schedule.NextUsedPeriod(out var nextDay, dayOfWeek, 0);
				if (nextDay != -1)
				{
					// Offset from the start weekday to the next weekday with a period; Wednesday
					// (3) to Friday (5) gives 2.
					num4 = nextDay - (int)dayOfWeek;
				}
				DateTime startDate = scheduleTime + new TimeSpan(num4, 0, 0, 0);
				int return_day2 = (int)(startDate - d).TotalDays + 1;
				sFlashCommand3.cTotalScheDays = 245;
				sFlashCommand3.cHShift = (byte)(return_day2 >> 8);
				sFlashCommand3.cLShift = (byte)return_day2;
				for (int i = 0; i < 7; i++)
				{
					GtSettings.TimePeriod[] periods = settings.Feature0.Schedule.GetPeriods((DayOfWeek)i);
					for (int j = 0; j < 4; j++)
					{
						// Each segment is first marked unused with 255 times but still receives
						// the shared interval and tracking values.
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].cStartHour = byte.MaxValue;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].cStartMinute = byte.MaxValue;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].cStopHour = byte.MaxValue;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].cStopMinute = byte.MaxValue;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].wSleepTime = (ushort)IPAddress.HostToNetworkOrder((short)num);
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].wVelocityScale = (ushort)IPAddress.HostToNetworkOrder((short)num2);
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].cVSleepTime = (byte)num3;
						// Motion time is three times the interval split over two bytes, and
						// MaxNoGCount is 120 divided by it plus 2; LogInterval 10 gives 30 (bytes
						// 0 and 30) and 14, and num + 1 is at least 1.
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].cIncMotionTimeH = (byte)(((num + 1) * 3) >> 8);
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].cIncMotionTimeL = (byte)((num + 1) * 3);
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].MaxNoGCount = (byte)(120 / (num + 1) + 2);
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[j].FlashHours = (byte)((model == GtModel.GT200 || model == GtModel.GT200e_GT300) ? 24 : ((model == GtModel.GT600) ? 24 : 12));
					}
					// Period k goes into segment k, so a day holds at most four periods.
					for (int k = 0; k < periods.Length; k++)
					{
						int start = periods[k].Start;
						// Stop is start plus duration in minutes; start 510 with duration 510
						// gives 17:00.
						int num5 = start + periods[k].Duration;
						int num6 = start / 60;
						int num7 = start % 60;
						int num8 = num5 / 60;
						int num9 = num5 % 60;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[k].cStartHour = (byte)num6;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[k].cStartMinute = (byte)num7;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[k].cStopHour = (byte)num8;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[k].cStopMinute = (byte)num9;
						sFlashCommand3.AlgorithmDescript[i].TimeSegment[k].wSleepTime = (ushort)IPAddress.HostToNetworkOrder((short)num);
					}
				}
				int num10 = 0;
				if (scheduleTime > utcNow)
				{
					num10 = (scheduleTime - utcNow).Days;
				}
				// Adds the whole days until a future start time to the weekday offset.
				sFlashCommand3.cUTCDayOffset = (byte)(num4 + num10);
				// Weekdays here run 1 to 7 with Sunday as 1.
				int num11 = (int)startDate.DayOfWeek + 1;
				// 123 bytes cover 246 days, two per byte; starting on a Sunday, byte 0 is 0x21,
				// Monday high and Sunday low.
				for (int l = 0; l < 245; l += 2)
				{
					int num12 = (num11 + l) % 7;
					int num13 = (num11 + 1 + l) % 7;
					num12 = ((num12 != 0) ? num12 : 7);
					num13 = ((num13 != 0) ? num13 : 7);
					sFlashCommand3.cPlanList[l / 2] = (byte)((num13 << 4) | (num12 & 0xF));
				}
				// The high nibble of the last byte is day 246, beyond the 245 counted, so it is
				// set to 0xF.
				sFlashCommand3.cPlanList[122] |= 240;
			}
			else
			{
				// Without a schedule only day 0, segment 0 gets the interval values, which is
				// where the decoder reads them.
				sFlashCommand3.AlgorithmDescript[0].TimeSegment[0].wSleepTime = (ushort)IPAddress.HostToNetworkOrder((short)num);
				sFlashCommand3.AlgorithmDescript[0].TimeSegment[0].wVelocityScale = (ushort)IPAddress.HostToNetworkOrder((short)num2);
				sFlashCommand3.AlgorithmDescript[0].TimeSegment[0].cVSleepTime = (byte)num3;
				sFlashCommand3.AlgorithmDescript[0].TimeSegment[0].cIncMotionTimeH = (byte)(((num + 1) * 3) >> 8);
				sFlashCommand3.AlgorithmDescript[0].TimeSegment[0].cIncMotionTimeL = (byte)((num + 1) * 3);
				sFlashCommand3.AlgorithmDescript[0].TimeSegment[0].MaxNoGCount = (byte)(120 / (num + 1) + 2);

				sFlashCommand3.AlgorithmDescript[0].TimeSegment[0].FlashHours = (byte)((model == GtModel.GT200 || model == GtModel.GT200e_GT300) ? 24 : ((model == GtModel.GT600) ? 24 : 12));
			}
			return sFlashCommand3;
		}
	}
}
