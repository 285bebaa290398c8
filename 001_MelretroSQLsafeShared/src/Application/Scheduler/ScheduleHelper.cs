/*
 * Computes the next local time at which a policy schedule should run, returning DateTime.MinValue
 * when there is none. It picks a first candidate: the schedule start, or a date from PolicyHelper
 * when that start is past. It then rejects schedules whose end has passed and steps through the
 * minute or hour slots when the candidate lies on today's weekday. Otherwise it advances by the
 * daily, weekly or monthly occurrence.
 */
using System;
using Melretro.SQLsafe.Shared.Application.Policy;

namespace Melretro.SQLsafe.Shared.Application.Scheduler
{
    public static class ScheduleHelper
    {
        /// <summary>
        /// Now and the end date are rebuilt down to whole seconds, so fractions of a second play no
        /// part in the comparisons.
        /// </summary>
        public static DateTime GetNextRunDateTime(PolicyOperationSchedule schedule, DateTime now)
        {
            var nowNoSec = new DateTime(now.Year, now.Month, now.Day, now.TimeOfDay.Hours, now.TimeOfDay.Minutes, now.TimeOfDay.Seconds);
            var endDateLocal = schedule.ActiveEndDate;
            var tempEndDate = new DateTime(endDateLocal.Year, schedule.ActiveEndDate.Month, schedule.ActiveEndDate.Day, schedule.ActiveEndDate.TimeOfDay.Hours, schedule.ActiveEndDate.TimeOfDay.Minutes, schedule.ActiveEndDate.TimeOfDay.Seconds);
            // Without an end date the limit is DateTime.MaxValue, so the final end check never
            // fires; with one it starts at midnight of the end day and is refined below.
            var occurrenceEndTime = (schedule.HasEndDate) ? tempEndDate.Date : DateTime.MaxValue;
            var comparison = DateTime.Compare(schedule.Frequency.StartTime, nowNoSec);
            var occurrenceStartDate = DateTime.MinValue;
            if (comparison < 0)
            {
                // The start date of the schedule is in the past
                occurrenceStartDate = PolicyHelper.GetPolicyDatabaseOperationStartDate(schedule, nowNoSec);
            }
            else
            {
                // The start date of the schedule is in the future
                occurrenceStartDate = schedule.Frequency.StartTime;
            }

            // This comparison, taken before the end-date checks, is the one tested in the today
            // branch; it is negative when the candidate is already past.
            comparison = DateTime.Compare(occurrenceStartDate, nowNoSec);
            var occurrenceStartDateNoSec = new DateTime(occurrenceStartDate.Year, occurrenceStartDate.Month, occurrenceStartDate.Day, occurrenceStartDate.TimeOfDay.Hours, occurrenceStartDate.TimeOfDay.Minutes, occurrenceStartDate.TimeOfDay.Seconds);
            if (schedule.HasEndDate)
            {
                // Compare the options with a end date
                var endDateComparison = DateTime.Compare(occurrenceStartDateNoSec, tempEndDate);
                if (endDateComparison > 0)
                {
                    return DateTime.MinValue;
                }

                // For a once-a-day schedule the last run is the end day at the start's time of
                // day: end day 00:00 plus a 22:00 start gives 22:00 on the end day. Otherwise the
                // full end date and time is the limit.
                if (schedule.Frequency.OncePerDay)
                {
                    var timeOfDay = schedule.Frequency.StartTime;
                    occurrenceEndTime = occurrenceEndTime.Add(timeOfDay.TimeOfDay);
                }
                else
                {
                    occurrenceEndTime = tempEndDate;
                }

                endDateComparison = DateTime.Compare(occurrenceEndTime, nowNoSec);
                if (endDateComparison < 0)
                {
                    return DateTime.MinValue;
                }
            }

            // Looking for today's run...
            if (occurrenceStartDate.DayOfWeek == nowNoSec.DayOfWeek)
            {
                // Entered only when the candidate falls on today's day of the week and is already
                // earlier than now.
                if (comparison < 0)
                {
                    if (!schedule.Frequency.OncePerDay)
                    {
                        var startTime = occurrenceStartDate.TimeOfDay;
                        var endOccurrance = schedule.Frequency.EndTime;
                        var endTime = endOccurrance.TimeOfDay;
                        var currentTime = nowNoSec.TimeOfDay;
                        // When now is outside the day's start–end window, the candidate is left
                        // alone and the occurrence switch below moves it on.
                        var isInRange = CheckIfTimeInRange(currentTime, startTime, endTime);

                        if (schedule.Frequency.TimesPerDayTimeframe == SqlJobScheduleDailyFrequencyTimeframe.Minutes)
                        {
                            // minutes, loop them
                            if (isInRange)
                            {
                                var todayDate = nowNoSec.Date;
                                // Advances the slot by TimesPerDay minutes until it lies after now
                                // and before the end time, or until it rolls into the next day.
                                // Example: candidate 08:00, step 15, now 09:07 and end 18:00 give
                                // 08:15, 08:30 … 09:15, and the run is today at 09:15.
                                while (!CheckIfTimeInRange(startTime, currentTime, endTime))
                                {
                                    occurrenceStartDateNoSec = occurrenceStartDateNoSec.AddMinutes(schedule.Frequency.TimesPerDay);
                                    startTime = occurrenceStartDateNoSec.TimeOfDay;

                                    if (occurrenceStartDateNoSec.Date > todayDate)
                                    {
                                        break;
                                    }
                                }
                                // If the steps crossed midnight, the run moves to that next day at
                                // the slot's time.
                                if (occurrenceStartDateNoSec.Date > todayDate)
                                {
                                    todayDate = occurrenceStartDateNoSec.Date;
                                }

                                occurrenceStartDate = todayDate.Add(startTime);
                            }
                        }
                        if (schedule.Frequency.TimesPerDayTimeframe == SqlJobScheduleDailyFrequencyTimeframe.Hours)
                        {
                            // hours, loop them
                            if (isInRange)
                            {
                                var todayDate = nowNoSec.Date;
                                // Same stepping in whole hours: candidate 08:00, step 2 and now
                                // 09:30 give 10:00.
                                while (!CheckIfTimeInRange(startTime, currentTime, endTime))
                                {
                                    occurrenceStartDateNoSec = occurrenceStartDateNoSec.AddHours(schedule.Frequency.TimesPerDay);
                                    startTime = occurrenceStartDateNoSec.TimeOfDay;

                                    if (occurrenceStartDateNoSec.Date > todayDate)
                                    {
                                        break;
                                    }
                                }
                                if (occurrenceStartDateNoSec.Date > todayDate)
                                {
                                    todayDate = occurrenceStartDateNoSec.Date;
                                }

                                occurrenceStartDate = todayDate.Add(startTime);
                            }
                        }

                    }
                    else
                    {
                        // A once-a-day run whose time today has passed asks PolicyHelper for a
                        // date Occurrence.Every days later.
                        occurrenceStartDate = PolicyHelper.GetPolicyDatabaseOperationStartDate(schedule, occurrenceStartDate.AddDays(schedule.Occurrence.Every));
                    }
                }
            }

            // Not today... so when?
            comparison = DateTime.Compare(occurrenceStartDate, nowNoSec);
            if (comparison < 0)
            {
                switch (schedule.Occurrence.OccurrenceType)
                {
                    case SqlJobScheduleOccurrenceType.Daily:
                        // Daily runs today at the frequency start time, or Every days later if
                        // that time has passed: start 02:00, Every 1 and now 09:00 give tomorrow
                        // at 02:00.
                        occurrenceStartDate = new DateTime(now.Year, now.Month, now.Day, schedule.Frequency.StartTime.TimeOfDay.Hours, schedule.Frequency.StartTime.TimeOfDay.Minutes, schedule.Frequency.StartTime.TimeOfDay.Seconds);
                        if (occurrenceStartDate < nowNoSec)
                        {
                            occurrenceStartDate = occurrenceStartDate.AddDays(schedule.Occurrence.Every);
                        }
                        break;

                    case SqlJobScheduleOccurrenceType.Weekly:
                        // Weekly makes up to six tries, each passing the previous result plus 1,
                        // then 2, up to 6 days to PolicyHelper, and stops at the first date after
                        // now.
                        for (var idDayOfTheWeek = 1; idDayOfTheWeek <= 6; idDayOfTheWeek++)
                        {
                            occurrenceStartDate = PolicyHelper.GetPolicyDatabaseOperationStartDate(schedule,occurrenceStartDate.AddDays(idDayOfTheWeek));
                            var tempComparison = DateTime.Compare(occurrenceStartDate, nowNoSec);
                            if (tempComparison > 0)
                            {
                                break;
                            }
                        }

                        // A window that runs past midnight (start later than end) moves back one
                        // day, at the frequency start time.
                        if (schedule.Frequency.StartTime > schedule.Frequency.EndTime)
                        {
                            var aux = occurrenceStartDate.AddDays(-1);
                            occurrenceStartDate = aux.Date.Add(schedule.Frequency.StartTime.TimeOfDay);
                        }

                        comparison = DateTime.Compare(occurrenceStartDate, nowNoSec);
                        if (comparison < 0)
                        {
                            // If the date is still in the past, it jumps Every × 7 days ahead
                            // through PolicyHelper.
                            occurrenceStartDate = PolicyHelper.GetPolicyDatabaseOperationStartDate(schedule,occurrenceStartDate.AddDays(schedule.Occurrence.Every*7));
                        }
                        break;

                    case SqlJobScheduleOccurrenceType.Monthly:
                        occurrenceStartDate = PolicyHelper.GetPolicyDatabaseOperationStartDate(schedule,occurrenceStartDate.AddMonths(schedule.Occurrence.Every));
                        break;
                    case SqlJobScheduleOccurrenceType.OnDemand:
                        occurrenceStartDate = PolicyHelper.OnDemandStartDate;
                        break;

                    default:
                        // Unknown occurrence types give MinValue, which the check below turns into
                        // no run.
                        occurrenceStartDate = DateTime.MinValue;
                        break;
                }
            }
            
            // A candidate still earlier than now, or later than the end limit, means no further
            // run.
            comparison = DateTime.Compare(occurrenceStartDate, nowNoSec);
            if (comparison < 0)
            {
                return DateTime.MinValue;
            }

            comparison = DateTime.Compare(occurrenceStartDate, occurrenceEndTime);
            if (comparison > 0)
            {
                return DateTime.MinValue;
            }

            return occurrenceStartDate;
        }

        /// <summary>
        /// Bounds are exclusive. When end is not after start, the window wraps past midnight: with
        /// start 22:00 and end 02:00, 23:30 and 01:00 are in range and 12:00 is not. Equal start
        /// and end admit every time except that instant.
        /// </summary>
        private static bool CheckIfTimeInRange(TimeSpan currentTime, TimeSpan startTime, TimeSpan endTime)
        {
            bool isBetween = endTime > startTime;
            if (isBetween)
            {
                return currentTime > startTime && currentTime < endTime;
            }

            return currentTime > startTime || currentTime < endTime;
        }
    }
}
