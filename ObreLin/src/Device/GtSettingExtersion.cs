using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObreLin.Device
{
    /// <summary>
    /// Settings extersion.
    /// </summary>
    public static class GtSettingExtersion
    {
        /// <summary>
        /// Set 24 hours and 7 days for schedule.
        /// </summary>
        /// <param name="schedule">The schedule setting to set.</param>
        public static void Set24Hr7Days(this GtSettings.Schedule schedule)
        {
            schedule.Renew();
            for (var wday = 0; wday < 7; wday++)
            {
                schedule.WeekDays[wday, 0].Start = 0;
                schedule.WeekDays[wday, 0].Duration = ((int)TimeSpan.FromDays(1).TotalMinutes);
            }
        }

        /// <summary>
        /// Check if the schedule is 24hr-7days.
        /// </summary>
        /// <param name="schedule">The schedule setting to check.</param>
        /// <returns>True if the schedule is 24hr-7days. False otherwise.</returns>
        public static bool Is24Hr7Days(this GtSettings.Schedule schedule)
        {
            if (schedule.WeekDays == null) { return false; }
            var copy = new GtSettings.Schedule();
            for (var wday = 0; wday < 7; wday++)
            {
                for (var tpindex = 0; tpindex < 4; tpindex++)
                {
                    var tp = schedule.WeekDays[wday, tpindex];
                    if (tp.IsEmpty) { continue; }
                    copy.SetPeriod((DayOfWeek)wday, tp);
                }
                var dur = 0;
                if (copy.WeekDays != null)
                {
                    for (var tpindex = 0; tpindex < 4; tpindex++)
                    {
                        var tp = copy.WeekDays[wday, tpindex];
                        if (tp.IsEmpty) { continue; }
                        dur += tp.Duration;
                    }
                }
                if (dur < TimeSpan.FromDays(1).TotalMinutes)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Conform a schedule to a specific offset. The outcome has different start time and time periods, but the behavior would be the same.
        /// For example, A schedule in 00:00 +08:00 will have behavior in 16:00 Z.
        /// Conform it to -02:00, will get schedule in 14:00 -02:00, has the same behavior in 16:00 Z.
        /// </summary>
        /// <param name="schedule">The schedule to conform.</param>
        /// <param name="utcOffset">UTC offset to conform to.</param>
        /// <param name="daylightSaving">Whether the schedule start time observes daylight saving.</param>
        /// <returns>A schedule, of which the behavior remains unchange.</returns>
        public static GtSettings.Schedule ConformToOffset(
            this GtSettings.Schedule schedule,
            TimeSpan utcOffset,
            bool daylightSaving)
        {
            if (schedule.StartTime.Offset == utcOffset && schedule.StartTimeDaylightSaving == daylightSaving)
            { return schedule; }

            var newStart = schedule.StartTime.ToOffset(utcOffset);
            var newSchedule = new GtSettings.Schedule(schedule.IsEnabled, newStart, daylightSaving);
            var zoneOffset = schedule.StartTime.Offset;
            if (schedule.StartTimeDaylightSaving) { zoneOffset += TimeSpan.FromHours(1); }
            var newZoneOffset = newSchedule.StartTime.Offset;
            if (newSchedule.StartTimeDaylightSaving)
            {
                newZoneOffset += TimeSpan.FromHours(1);
            }
            var diff = zoneOffset - newZoneOffset;
            var offsetMinutes = -(int)diff.TotalMinutes;
            for (var wday = DayOfWeek.Sunday; (int)wday <= (int)DayOfWeek.Saturday; wday++)
            {
                var periods = schedule.GetPeriods(wday);
                foreach (var period in periods)
                {
                    var adjust = AdjustTimePeriods(wday, period, offsetMinutes);
                    foreach ((DayOfWeek weekday, GtSettings.TimePeriod pd) in adjust)
                    {
                        newSchedule.SetPeriod(weekday, pd);
                    }
                }
            }

            return newSchedule;
        }

        static List<(DayOfWeek, GtSettings.TimePeriod)> AdjustTimePeriods(DayOfWeek wday, GtSettings.TimePeriod period, int minuteOffset)
        {
            var dayMinutes = (int)TimeSpan.FromDays(1).TotalMinutes;
            var result = new List<(DayOfWeek, GtSettings.TimePeriod)>();
            var start = period.Start + minuteOffset;
            if (start < 0)
            {
                var adjwday = (int)wday > 0 ? (int)wday - 1 : 6;
                var adjstart = dayMinutes + start;
                var dayPart = Math.Min(-start, period.Duration);
                var otherPart = period.Duration - dayPart;
                result.Add(((DayOfWeek)adjwday, new GtSettings.TimePeriod(period.Based, adjstart, dayPart, period.Variation)));
                if (otherPart > 0)
                {
                    result.Add((wday, new GtSettings.TimePeriod(period.Based, 0, otherPart, period.Variation)));
                }
            }
            else if (start >= dayMinutes)
            {
                var nextday = ((int)wday + 1) % 7;
                var start_ = start - dayMinutes;
                var dur_ = period.Duration;
                result.Add(((DayOfWeek)nextday, new GtSettings.TimePeriod(period.Based, start_, dur_, period.Variation)));
            }
            else
            {
                var checkover = start + period.Duration;
                if (checkover <= dayMinutes)
                {
                    result.Add((wday, new GtSettings.TimePeriod(period.Based, start, period.Duration, period.Variation)));
                }
                else
                {
                    var overDur = checkover - dayMinutes;
                    var part1Dur = period.Duration - overDur;
                    var nextDay = ((int)wday + 1) % 7;
                    result.Add((wday, new GtSettings.TimePeriod(period.Based, start, part1Dur, period.Variation)));
                    result.Add(((DayOfWeek)nextDay, new GtSettings.TimePeriod(period.Based, 0, overDur, period.Variation)));
                }
            }
            return result;
        }
    }
}
