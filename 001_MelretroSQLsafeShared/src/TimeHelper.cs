using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Time zone and time span helpers.
    /// </summary>
    public static class TimeHelper
    {
        /// <summary>
        /// The time zone of this computer.
        /// </summary>
        public static TimeZone GetCurrentTimeZone()
        {
            return TimeZone.CurrentTimeZone;
        }

        /// <summary>
        /// The current offset of local time from UTC, in whole hours.
        /// </summary>
        public static int GetUtcOffsetHours()
        {
            return GetCurrentTimeZone().GetUtcOffset(DateTime.Now).Hours;
        }

        /// <summary>
        /// The current offset of local time from UTC, in minutes.
        /// </summary>
        public static int GetUtcOffsetMinutes()
        {
            return (int)GetCurrentTimeZone().GetUtcOffset(DateTime.Now).TotalMinutes;
        }

        /// <summary>
        /// The clock time, in a zone <paramref name="utcOffset"/> hours from UTC, of the moment
        /// that <paramref name="localTime"/> names here.  DateTime.MinValue and MaxValue are kept.
        /// </summary>
        public static DateTime ConvertLocalTimeToNonLocal(DateTime localTime, int utcOffset)
        {
            if (localTime == DateTime.MinValue || localTime == DateTime.MaxValue)
                return localTime;
            TimeSpan shift = TimeSpan.FromHours(utcOffset) - GetCurrentTimeZone().GetUtcOffset(localTime);
            return DateTime.SpecifyKind(localTime + shift, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Splits a retention period into a count and unit: months when it equals whole calendar
        /// months back from <paramref name="pointInTime"/>, else the largest of weeks, days, hours
        /// and minutes that divides it.
        /// </summary>
        public static void GetTimeFrameInfo(DateTime pointInTime, TimeSpan period, out int scalar, out DeleteArchiveTimeframe timeframe)
        {
            for (int months = 1; months <= 1200 && pointInTime - pointInTime.AddMonths(-months) <= period; months++)
            {
                if (pointInTime - pointInTime.AddMonths(-months) == period)
                {
                    scalar = months;
                    timeframe = DeleteArchiveTimeframe.Months;
                    return;
                }
            }

            if (period.Ticks % TimeSpan.FromDays(7).Ticks == 0 && period.Ticks != 0)
            {
                scalar = (int)(period.Ticks / TimeSpan.FromDays(7).Ticks);
                timeframe = DeleteArchiveTimeframe.Weeks;
            }
            else if (period.Ticks % TimeSpan.TicksPerDay == 0)
            {
                scalar = (int)period.TotalDays;
                timeframe = DeleteArchiveTimeframe.Days;
            }
            else if (period.Ticks % TimeSpan.TicksPerHour == 0)
            {
                scalar = (int)period.TotalHours;
                timeframe = DeleteArchiveTimeframe.Hours;
            }
            else
            {
                scalar = (int)period.TotalMinutes;
                timeframe = DeleteArchiveTimeframe.Minutes;
            }
        }
    }
}
