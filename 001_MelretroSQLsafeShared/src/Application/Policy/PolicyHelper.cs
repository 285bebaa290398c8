/*
 * Computes, from a PolicySchedule and an observation time, when the latest scheduled operation
 * should have started, and turns backup and failure times into a numeric status.
 * GetPolicyDatabaseOperationStartDate branches on the occurrence type: daily and monthly schedules
 * step back from observation by whole multiples of their interval counted from startDate, weekly
 * schedules find the latest cycle week and then the last selected weekday not after observation,
 * and on-demand schedules get a fixed far-future date. For daily and weekly schedules that run
 * several times a day, CalculatePreviousTimeOfDay then picks the slot within that day. The weekday
 * helpers treat DayOfWeek as a set of flags tested with &, while System.DayOfWeek gives a date's
 * weekday as 0 (Sunday) to 6.
 */
using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public static class PolicyHelper
    {
        #region members

        /// <summary>
        /// Returned for on-demand schedules; being one year short of DateTime.MaxValue, it still
        /// accepts adding up to a year without going out of range.
        /// </summary>
        public static readonly DateTime OnDemandStartDate = DateTime.MaxValue.AddYears(-1);

        #endregion

        #region methods

        /// <summary>
        /// Each occurrence-type branch overwrites operationDateTime; an unmatched type returns
        /// today's date (DateTime.Now) at the frequency start time.
        /// </summary>
        public static DateTime GetPolicyDatabaseOperationStartDate( PolicySchedule schedule, DateTime observation )
        {
           DateTime startDate = schedule.ActiveStartDate;
            DateTime minActiveStartDate = schedule.ActiveStartDate;
            if (schedule.HasEndDate)
                minActiveStartDate = schedule.ActiveEndDate;
            else minActiveStartDate = DateTime.Now;

            DateTime frequencyStartTime = schedule.Frequency.StartTime;
            DateTime frequencyEndTime = schedule.Frequency.EndTime;

            DateTime operationDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, frequencyStartTime.Hour, frequencyStartTime.Minute, frequencyStartTime.Second);
            // startDate keeps the schedule's active start day but takes the frequency start time,
            // so every comparison below is against the first possible run.
            startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, frequencyStartTime.Hour, frequencyStartTime.Minute, frequencyStartTime.Second);

            // Daily: the run is found by stepping back from observation by the remainder of its
            // distance from startDate modulo Every days. E.g. Every = 2 (48 h), startDate day 0
            // 08:00, observation day 5 10:00: distance 122 h, 122 mod 48 = 26, giving day 4 08:00.
            // Before startDate the C# remainder is negative or zero, so the result is never after
            // startDate and the clamp returns startDate. Every = 0 makes the remainder divide by
            // zero and throw.
            if (schedule.Occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.Daily)
            {
                //We're starting with a daily occurance we need the TimeSpan between
                TimeSpan interval = new TimeSpan(schedule.Occurrence.Every * 24, 0, 0);
                //Now the Time from Observation to Start
                TimeSpan timeToStart = observation - new DateTime(startDate.Year, startDate.Month, startDate.Day, frequencyStartTime.Hour, frequencyStartTime.Minute, frequencyStartTime.Second);

                //Move Ticks Back by Mod of Time to Start to interval
                //(observation Ticks  -time To Start Ticks % interval Ticks)
                operationDateTime = new DateTime(observation.Ticks - (timeToStart.Ticks % interval.Ticks));

                
                //We have the day the last job should of run on... but it might not be on the same time as the one we need...
                //So adjust it to the two time
                if (operationDateTime < startDate)
                {
                    operationDateTime = startDate;
                }

                // With several runs per day, CalculatePreviousTimeOfDay advances the day's first
                // run to the last slot not after observation.
                if (schedule.Frequency.OncePerDay == false)
                {
                    operationDateTime = CalculatePreviousTimeOfDay(schedule, observation, operationDateTime);
                }
                else
                {
                    //I need to special account for if we're exactly at the boundry of the periods, we've reached the end of one, and the next ones starting
                    if (operationDateTime == startDate && interval.TotalSeconds > 0)
                    {
                        // A run equal to startDate is pushed one interval past it, e.g. startDate
                        // 08:00 with Every = 1 becomes 08:00 the next day; observations before
                        // startDate were clamped to startDate above, so they get this result too.
                        while (operationDateTime <= startDate)
                        {
                            operationDateTime = operationDateTime.Add(interval);
                        }
                    }
                }
            }

            if (schedule.Occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.Weekly)
            {
                // dummy is the first selected weekday in startDate's Sunday-started week, at
                // startDate's time of day; dummyStart is the same weekday in observation's week.
                DateTime dummy = GetFirstRunDayDatetime(schedule.Occurrence.DaysOfWeek, startDate);
                DateTime dummyStart = GetFirstRunDayDatetime(schedule.Occurrence.DaysOfWeek, new DateTime(observation.Year, observation.Month, observation.Day, startDate.Hour, startDate.Minute, startDate.Second));
                //What week are these in
                DateTime sDateOperationStart = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0);
                sDateOperationStart = sDateOperationStart.AddDays(-(int)sDateOperationStart.DayOfWeek);
                DateTime observationOperationStart = new DateTime(observation.Year, observation.Month, observation.Day, 0, 0, 0);
                // Both dates are moved to their week's Sunday at midnight, so their difference is
                // whole weeks. E.g. Every = 2 gives 14 days; with 21 days between the Sundays, 21
                // mod 14 = 7 and the result falls 7 days before observation, in the latest
                // two-week cycle week. Every = 0 throws on the remainder.
                observationOperationStart = observationOperationStart.AddDays(-(int)observationOperationStart.DayOfWeek);
                //Time Span at the frequency
                TimeSpan interval = new TimeSpan(schedule.Occurrence.Every * 7, 0, 0, 0);
                //How much time passed starting from the day from the day the policy started at 00:00:00:000
                TimeSpan timeToStart = observationOperationStart - sDateOperationStart;
                //get the last day we would have ran using mod to the interval we need to observe only
                operationDateTime = new DateTime(observation.Ticks - (timeToStart.Ticks % interval.Ticks));
                //What day was that execution variable on?
                DateTime operationDayOfWeek = new DateTime(operationDateTime.Year, operationDateTime.Month, operationDateTime.Day, 0, 0, 0);
                // operationDayOfWeek is the Sunday of the chosen week; if that is observation's
                // own week but observation precedes its first selected day, the following check
                // moves back one whole interval to the prior cycle week.
                operationDayOfWeek = operationDayOfWeek.AddDays(-(int)operationDayOfWeek.DayOfWeek);


                //I need to do this because we have to determine last schedule chech not target policy execuation time
                if (observation < dummyStart && observationOperationStart == operationDayOfWeek)
                {
                    //get previous
                    operationDateTime = operationDateTime.AddDays(-interval.TotalDays);
                }

                // Never earlier than the first selected day of startDate's week.
                if (operationDateTime < dummy)
                {
                    operationDateTime = dummy;
                }

                //NeedsAdjustment
                if (NeedsAdjustForFirstWeekRunTimes(schedule.Occurrence.DaysOfWeek, startDate, observation) == true)
                {
                    // When observation is in startDate's week and no selected day falls on or
                    // after startDate's weekday, the first run is a week later.
                    operationDateTime = operationDateTime.AddDays(7);
                }
                //END Needs Adjustment

                //Move the Date Back to the start of the your day, so we can then add day while being in our starting week
                operationDateTime = operationDateTime.AddDays(-(int)operationDateTime.DayOfWeek);

                //Move to the correct time
                operationDateTime = new DateTime(operationDateTime.Year, operationDateTime.Month, operationDateTime.Day, frequencyStartTime.Hour, frequencyStartTime.Minute, frequencyStartTime.Second);

                DayOfWeek daysOfWeek = schedule.Occurrence.DaysOfWeek;

                //Now Add our Days back in the order in which they occur!

                //Move The increments 1 per day while checking if each day is set in the bitmask
                int targetExecutionDay = 0;
                // Each matching test overwrites the previous one, so targetExecutionDay ends as
                // the last selected day of the week dated at or before observation, or 0 when none
                // qualifies. E.g. Monday and Thursday selected, observation Wednesday noon: Monday
                // (1) passes, Thursday fails, giving Monday.
                if ((daysOfWeek & DayOfWeek.Sunday) > 0 && operationDateTime.AddDays(0) <= observation)
                {
                    targetExecutionDay = 0;
                }
                if ((daysOfWeek & DayOfWeek.Monday) > 0 && operationDateTime.AddDays(1) <= observation)
                {
                    targetExecutionDay = 1;
                }
                if ((daysOfWeek & DayOfWeek.Tuesday) > 0 && operationDateTime.AddDays(2) <= observation)
                {
                    targetExecutionDay = 2;
                }
                if ((daysOfWeek & DayOfWeek.Wednesday) > 0 && operationDateTime.AddDays(3) <= observation)
                {
                    targetExecutionDay = 3;
                }
                if ((daysOfWeek & DayOfWeek.Thursday) > 0 && operationDateTime.AddDays(4) <= observation)
                {
                    targetExecutionDay = 4;
                }
                if ((daysOfWeek & DayOfWeek.Friday) > 0 && operationDateTime.AddDays(5) <= observation)
                {
                    targetExecutionDay = 5;
                }
                if ((daysOfWeek & DayOfWeek.Saturday) > 0 && operationDateTime.AddDays(6) <= observation)
                {
                    targetExecutionDay = 6;
                }
                operationDateTime = operationDateTime.AddDays(targetExecutionDay);

                //the day if observation is smaller than dummy then move it backwards 
                
                if (observation < dummy)
                {
                    operationDateTime = dummy;
                }

                // newOperationDate is the first selected day on or after startDate's weekday in
                // startDate's week, or DateTime.MinValue when none remains, in which case the next
                // two checks change nothing.
                DateTime newOperationDate = GetNextRunDateTime(schedule.Occurrence.DaysOfWeek, startDate);

                if (observation < newOperationDate && observation < startDate)
                {
                    //move date backwards
                    operationDateTime = newOperationDate;
                }
                
                if (operationDateTime < newOperationDate)
                {
                    operationDateTime = newOperationDate;
                }
                //we now have the placeholder, move the time around to the intervals
                operationDateTime = new DateTime(operationDateTime.Year, operationDateTime.Month, operationDateTime.Day, frequencyStartTime.Hour, frequencyStartTime.Minute, frequencyStartTime.Second);

                // Same in-day slot selection as the daily branch.
                if (schedule.Frequency.OncePerDay == false)
                {
                    operationDateTime = CalculatePreviousTimeOfDay(schedule, observation, operationDateTime);
                }
            }

            if (schedule.Occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.Monthly)
            {
                // monthsDiff counts calendar months from startDate to observation, and removing
                // its remainder by Every lands in the latest cycle month. E.g. start in month 3,
                // Every = 3, observation in month 8: 5 mod 3 = 2, so month 6. Every = 0 throws on
                // the remainder.
                int monthsDiff = observation.Month - startDate.Month;
                monthsDiff += (observation.Year - startDate.Year) * 12;
                operationDateTime = observation.AddMonths(-(monthsDiff % schedule.Occurrence.Every));
                operationDateTime = GetDayOfMonth(schedule.Occurrence, operationDateTime);

                //Update Time
                operationDateTime = new DateTime(operationDateTime.Year, operationDateTime.Month, operationDateTime.Day, frequencyStartTime.Hour, frequencyStartTime.Minute, frequencyStartTime.Second);

                // If that month's run day is still after observation, the previous cycle month is
                // used instead.
                if (operationDateTime > observation)
                {
                    operationDateTime = GetDayOfMonth(schedule.Occurrence, operationDateTime.AddMonths(-schedule.Occurrence.Every));
                }

                // A result before startDate moves forward one cycle; GetDayOfMonth keeps its
                // input's time of day, so the frequency start time set above survives both moves.
                if (operationDateTime < startDate)
                {
                    operationDateTime = GetDayOfMonth(schedule.Occurrence, operationDateTime.AddMonths(schedule.Occurrence.Every));
                }
            }

            if (schedule.Occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.OnDemand)
            {
                operationDateTime = OnDemandStartDate;
            }
           
           return operationDateTime;
        }


        /// <summary>
        /// Resolves the day within previous's month that the monthly occurrence names, keeping
        /// previous's time of day; the UseSameDayPerMonth branch may also step to earlier months.
        /// </summary>
        private static DateTime GetDayOfMonth(SqlJobScheduleOccurrence occurrence, DateTime previous)
        {
            // Steps back Every months at a time until the month has DayOfMonth days; e.g.
            // DayOfMonth 31, Every 1, previous in a 30-day month that follows a 31-day one: one
            // step back, then that month's 31st.
            if (occurrence.UseSameDayPerMonth)
            {
                while (occurrence.DayOfMonth > DateTime.DaysInMonth(previous.Year, previous.Month))
                {
                    previous = previous.AddMonths(-occurrence.Every);
                }

                previous = new DateTime(previous.Year, previous.Month, occurrence.DayOfMonth, previous.Hour, previous.Minute, previous.Second);
            }
            else
            {
                int monthDays = DateTime.DaysInMonth(previous.Year, previous.Month);

                if (occurrence.MonthlyOccurrenceOrdinalType == SqlJobScheduleMonthlyOccurrenceOrdinalType.Day)
                {
                    // Last takes the month's final day; any other ordinal gives its numeric value
                    // plus one as the day, so value 0 means day 1.
                    int dayOfMonth = occurrence.MonthlyOccurrenceOrdinal == SqlJobScheduleMonthlyOccurrenceOrdinal.Last ? monthDays : (int)occurrence.MonthlyOccurrenceOrdinal + 1;
                    previous = new DateTime(previous.Year, previous.Month, dayOfMonth, previous.Hour, previous.Minute, previous.Second);
                }
                else if (occurrence.MonthlyOccurrenceOrdinalType == SqlJobScheduleMonthlyOccurrenceOrdinalType.Weekday)
                {
                    if (occurrence.MonthlyOccurrenceOrdinal == SqlJobScheduleMonthlyOccurrenceOrdinal.Last)
                    {
                        // Last weekday: start on the month's final day and step back over Saturday
                        // and Sunday, e.g. a month ending on Sunday yields the Friday two days
                        // earlier.
                        previous = new DateTime(previous.Year, previous.Month, monthDays, previous.Hour, previous.Minute, previous.Second);

                        while (previous.DayOfWeek == System.DayOfWeek.Saturday || previous.DayOfWeek == System.DayOfWeek.Sunday)
                        {
                            previous = previous.AddDays(-1);
                        }
                    }
                    else
                    {
                        previous = new DateTime(previous.Year, previous.Month, 1, previous.Hour, previous.Minute, previous.Second);
                        // count starts at 1 when day 1 is already a weekday, then each weekday
                        // reached while advancing adds one until count reaches the ordinal value
                        // plus one. E.g. value 1 in a month starting Saturday: Sunday adds
                        // nothing, Monday makes 1, Tuesday makes 2, giving the 4th.
                        int count = ((previous.DayOfWeek > System.DayOfWeek.Sunday) && previous.DayOfWeek < System.DayOfWeek.Saturday ? 1 : 0);
                        while (count < (int)occurrence.MonthlyOccurrenceOrdinal + 1)
                        {
                            previous = previous.AddDays(1);
                            if (previous.DayOfWeek > System.DayOfWeek.Sunday && previous.DayOfWeek < System.DayOfWeek.Saturday)
                            {
                                count++;
                            }
                        }
                    }
                }
                else if (occurrence.MonthlyOccurrenceOrdinalType == SqlJobScheduleMonthlyOccurrenceOrdinalType.WeekendDay)
                {
                    if (occurrence.MonthlyOccurrenceOrdinal == SqlJobScheduleMonthlyOccurrenceOrdinal.Last)
                    {
                        // Last weekend day: step back from the final day over Monday to Friday.
                        previous = new DateTime(previous.Year, previous.Month, monthDays, previous.Hour, previous.Minute, previous.Second);

                        while (previous.DayOfWeek > System.DayOfWeek.Sunday && previous.DayOfWeek < System.DayOfWeek.Saturday)
                        {
                            previous = previous.AddDays(-1);
                        }
                    }
                    else
                    {
                        previous = new DateTime(previous.Year, previous.Month, 1, previous.Hour, previous.Minute, previous.Second);
                        // count starts at 1 when day 1 is a Saturday or Sunday; each loop pass
                        // advances at least one day and then on to the next weekend day. E.g.
                        // value 0 in a month starting Friday: one pass reaches Saturday the 2nd.
                        int count = ((previous.DayOfWeek == System.DayOfWeek.Saturday || previous.DayOfWeek == System.DayOfWeek.Sunday) ? 1 : 0);

                        for (; count < (int)occurrence.MonthlyOccurrenceOrdinal + 1; count++)
                        {
                            previous = previous.AddDays(1);
                            while (previous.DayOfWeek != System.DayOfWeek.Saturday && previous.DayOfWeek != System.DayOfWeek.Sunday)
                            {
                                previous = previous.AddDays(1);
                            }
                        }
                    }
                }
                else
                {
                    // Any other ordinal type is taken as one weekday: 2 to the power of its
                    // numeric value becomes a single flag, and GetFirstRunDayDatetime gives that
                    // weekday in previous's Sunday-started week; a result in another month moves a
                    // week later.
                    DayOfWeek daysOfWeek = (DayOfWeek)(int)Math.Pow(2d, (double)occurrence.MonthlyOccurrenceOrdinalType);

                    DateTime firstRunDayDatetime = GetFirstRunDayDatetime(daysOfWeek, previous);

                    if (firstRunDayDatetime.Month != previous.Month)
                    {
                        firstRunDayDatetime = firstRunDayDatetime.AddDays(7);
                    }

                    previous = firstRunDayDatetime;

                    // Whole weeks are then added or removed until the day lies in 1–7, 8–14, 15–21
                    // or 22–28; Last moves forward until the day is within the final seven, e.g.
                    // day 25 or later in a 31-day month.
                    switch (occurrence.MonthlyOccurrenceOrdinal)
                    {
                        case SqlJobScheduleMonthlyOccurrenceOrdinal.First:
                            while (previous.Day > 7)
                            {
                                previous = previous.AddDays(-7);
                            }
                            break;
                        case SqlJobScheduleMonthlyOccurrenceOrdinal.Second:
                            while (previous.Day < 8 || previous.Day > 14)
                            {
                                previous = previous.AddDays((previous.Day < 8) ? 7 : -7);
                            }
                            break;
                        case SqlJobScheduleMonthlyOccurrenceOrdinal.Third:
                            while (previous.Day < 15 || previous.Day > 21)
                            {
                                previous = previous.AddDays((previous.Day < 15) ? 7 : -7);
                            }
                            break;
                        case SqlJobScheduleMonthlyOccurrenceOrdinal.Fourth:
                            while (previous.Day < 22 || previous.Day > 28)
                            {
                                previous = previous.AddDays((previous.Day < 22) ? 7 : -7);
                            }
                            break;
                        case SqlJobScheduleMonthlyOccurrenceOrdinal.Last:
                            while (previous.Day < monthDays - 6)
                            {
                                previous = previous.AddDays(7);
                            }
                            break;
                    }
                }
            }

            return previous;
        }

        /// <summary>
        /// Returns the earliest selected weekday, Sunday first, in referenceDatetime's
        /// Sunday-started week, keeping its time; no selected flag gives Sunday. E.g. Tuesday and
        /// Friday with a Thursday reference gives the Tuesday two days before.
        /// </summary>
        private static DateTime GetFirstRunDayDatetime(DayOfWeek daysOfWeek, DateTime referenceDatetime)
        {
            int num = 0;
            if ((daysOfWeek & DayOfWeek.Sunday) > 0)
            {
                num = 0;
            }
            else if ((daysOfWeek & DayOfWeek.Monday) > 0)
            {
                num = 1;
            }
            else if ((daysOfWeek & DayOfWeek.Tuesday) > 0)
            {
                num = 2;
            }
            else if ((daysOfWeek & DayOfWeek.Wednesday) > 0)
            {
                num = 3;
            }
            else if ((daysOfWeek & DayOfWeek.Thursday) > 0)
            {
                num = 4;
            }
            else if ((daysOfWeek & DayOfWeek.Friday) > 0)
            {
                num = 5;
            }
            else if ((daysOfWeek & DayOfWeek.Saturday) > 0)
            {
                num = 6;
            }
            referenceDatetime = referenceDatetime.AddDays(-(int)referenceDatetime.DayOfWeek);
            referenceDatetime = referenceDatetime.AddDays(num);
            return referenceDatetime;
        }

        /// <summary>
        /// True only when observation is in startDate's Sunday-started week and no selected day
        /// falls on startDate's weekday or later; the scan starts at startDate's weekday, so
        /// earlier selected days in that week are ignored.
        /// </summary>
        private static bool NeedsAdjustForFirstWeekRunTimes(DayOfWeek daysOfWeek, DateTime startDate, DateTime observation)
        {
            DateTime mondayStart = startDate.AddDays(-(int)startDate.DayOfWeek);
            int mondayStartNumDaysSinceYearBegan = mondayStart.DayOfYear;

            DateTime mondayObservation = observation.AddDays(-(int)observation.DayOfWeek);
            // Weeks are matched by the Sunday's year and day of year.
            if (mondayStartNumDaysSinceYearBegan != mondayObservation.DayOfYear || mondayStart.Year != mondayObservation.Year)
            {
                return false;
            }

            DateTime reference = startDate;
            int[][] daysMap = new int[][]
            {
            new int[] { (int)DayOfWeek.Sunday , 0 },
            new int[] { (int)DayOfWeek.Monday , 1 },
            new int[] { (int)DayOfWeek.Tuesday , 2 },
            new int[] { (int)DayOfWeek.Wednesday , 3 },
            new int[] { (int)DayOfWeek.Thursday , 4 },
            new int[] { (int)DayOfWeek.Friday , 5 },
            new int[] { (int)DayOfWeek.Saturday , 6 },
            };

            int start = (int)reference.DayOfWeek;
            for (int i = start; i < daysMap.Length; i++)
            {
                if ((daysOfWeek & (DayOfWeek)daysMap[i][0]) > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first selected day on or after referenceDatetime's weekday in its
        /// Sunday-started week, keeping its time, or DateTime.MinValue when none remains; e.g.
        /// Monday and Wednesday with a Thursday reference give MinValue.
        /// </summary>
        private static DateTime GetNextRunDateTime(DayOfWeek daysOfWeek, DateTime referenceDatetime)
        {
            // Row i pairs the flag of the day i days after Sunday with offset i, so the loop index
            // follows System.DayOfWeek numbering.
            int[][] daysMap = new int[][]
            {
            new int[] { (int)DayOfWeek.Sunday , 0 },
            new int[] { (int)DayOfWeek.Monday , 1 },
            new int[] { (int)DayOfWeek.Tuesday , 2 },
            new int[] { (int)DayOfWeek.Wednesday , 3 },
            new int[] { (int)DayOfWeek.Thursday , 4 },
            new int[] { (int)DayOfWeek.Friday , 5 },
            new int[] { (int)DayOfWeek.Saturday , 6 },
            };
            int start = (int)referenceDatetime.DayOfWeek;
            int value = -1;
            for (int i = start; i < daysMap.Length; i++)
            {
                if ((daysOfWeek & (DayOfWeek)daysMap[i][0]) > 0)
                {
                    value = daysMap[i][1];
                    break;
                }
            }
            if (value >= 0)
            {
                referenceDatetime = referenceDatetime.AddDays(-(int)referenceDatetime.DayOfWeek);
                referenceDatetime = referenceDatetime.AddDays(value);
                return referenceDatetime;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// When startDate is at or before the current UTC time, the status sums two flags: 1 if the
        /// last backup is at or after startDate, plus 2 if it is newer than the last failure and
        /// not DateTime.MinValue, giving 0 to 3. E.g. start day 1, backup day 2, failure day 3
        /// gives 1. For a later startDate the result is 3 when the last backup beats the last
        /// failure or neither was ever recorded (both MinValue), else 1.
        /// </summary>
        public static int CalculatePolicyDatabaseOperationStatus(DateTime lastBackupTime, DateTime lastBackupFailureTime, DateTime startDate)
        {
            int num = 0;
          


            if (startDate <= DateTime.Now.ToUniversalTime())
            {
                if (lastBackupTime >= startDate)
                {
                    num = 1;
                }
                if (lastBackupTime > lastBackupFailureTime && lastBackupTime > DateTime.MinValue)
                {
                    num += 2;
                }
            }
            else
            {
                if (lastBackupTime > lastBackupFailureTime && lastBackupTime > DateTime.MinValue)
                {
                    num = 3;
                }
                else if (lastBackupTime == DateTime.MinValue && lastBackupFailureTime == DateTime.MinValue)
                {
                    num = 3;
                }
                else
                {
                    num = 1;
                }
            }
            return num;
        }

        /// <summary>
        /// Moves startDateTime, the run day's first slot, forward to the latest slot in the
        /// frequency window not after observation, then past ActiveStartDate.
        /// </summary>
        private static DateTime CalculatePreviousTimeOfDay(PolicySchedule schedule, DateTime observation,
                                                           DateTime startDateTime)
        {
            DateTime startTime = startDateTime;
            DateTime minActiveStartDate = schedule.ActiveStartDate;
            if (schedule.HasEndDate)
                minActiveStartDate = schedule.ActiveEndDate;
            else minActiveStartDate = DateTime.Now;

            DateTime frequencyStartDate = schedule.Frequency.StartTime;
            DateTime frequencyEndDate = schedule.Frequency.EndTime;

            DateTime observationStartOfDay = new DateTime(observation.Year, observation.Month, observation.Day, frequencyStartDate.Hour, frequencyStartDate.Minute, frequencyStartDate.Second);
            DateTime observationTimeOnly = new DateTime(1900, 1, 1, observation.Hour, observation.Minute, observation.Second);
            DateTime frequencyStartTimeOnly = new DateTime(1900, 1, 1, frequencyStartDate.Hour, frequencyStartDate.Minute, frequencyStartDate.Second);
            DateTime frequencyEndTimeOnly = new DateTime(1900, 1, 1, frequencyEndDate.Hour, frequencyEndDate.Minute, frequencyEndDate.Second);
            // One second is taken off the window end, so a slot exactly at EndTime is not counted:
            // 08:00 to 18:00 every hour gives a span of 9:59:59 and a last slot of 17:00.
            frequencyEndTimeOnly = frequencyEndTimeOnly.AddSeconds(-1);

            // The step is TimesPerDay minutes, or TimesPerDay hours when the timeframe is Hours;
            // e.g. Hours with 2 gives 120 minutes.
            TimeSpan interval = new TimeSpan(0, (schedule.Frequency.TimesPerDayTimeframe == SqlJobScheduleDailyFrequencyTimeframe.Hours) ? schedule.Frequency.TimesPerDay * 60 : schedule.Frequency.TimesPerDay, 0);

            TimeSpan timeToStart = observation - observationStartOfDay;
            // An end before the start means the window crosses midnight, so the end moves to the
            // next day.
            if (frequencyEndTimeOnly < frequencyStartTimeOnly)
            {
                frequencyEndTimeOnly = frequencyEndTimeOnly.AddDays(1);
            }
            // Observation on a later day than the run day, or past the window end, uses the whole
            // window and so the last slot; an earlier day or a time before the window start uses
            // the first slot.
            if ((Day(observation) > Day(startTime)) || (observationTimeOnly > frequencyEndTimeOnly))
            {
                timeToStart = frequencyEndTimeOnly - frequencyStartTimeOnly;
            }
            else if ((Day(observation) < Day(startTime)) || (observation < observationStartOfDay))
            {
                timeToStart = new TimeSpan(0);
            }

            // E.g. window start 08:00, step 90 minutes, observation 12:10 the same day: 250 / 90
            // floors to 2, giving 11:00.
            double n = Math.Floor(timeToStart.TotalMinutes / interval.TotalMinutes);
            startTime = startTime.AddMinutes(n * interval.TotalMinutes);

            if (interval.TotalSeconds > 0)
            {
                // Slots at or before ActiveStartDate are skipped one step at a time.
                while (startTime <= schedule.ActiveStartDate)
                {
                    startTime = startTime.Add(interval);
                }
            }

            return startTime;
        }

        private static int Day(DateTime datetime)
        {
            // Year times 1000 plus day of year gives a per-day key that orders correctly because
            // DayOfYear never exceeds 366; e.g. day 32 of year Y becomes Y * 1000 + 32.
            return (datetime.Year * 1000) + datetime.DayOfYear;
        }

        #endregion
    }
}
