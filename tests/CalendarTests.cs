/*
 * Checks the time rules behind schedules and shifts against fixed dates in December 2026. It
 * covers single periods, and a calendar of them with its merged strips and a save and load through
 * a folder. It also covers shifts built from include and exclude repeats, the days each repeat
 * kind picks, the next run a repeat gives after a last run, and a folder-existence check that
 * caches its answer.
 */
using System.ComponentModel;
using DateTimePeriod;
using SymeVia;
using Xunit;

namespace Tests
{
    public class CalendarTests
    {
        static readonly DateTime MON = new DateTime(2026, 12, 14, 9, 0, 0); // a Monday at 09:00
        /// <summary>
        /// Only December 2026 is used: the 14th is a Monday, the 18th and 25th are Fridays, and the
        /// 19th is a Saturday.
        /// </summary>
        static DateTime At(int day, int hour) => new DateTime(2026, 12, day, hour, 0, 0);

        /// <summary>
        /// The range is stored under its start hour as ticks of December 1 dates. Only their time
        /// of day shows in the results, 8:00 to 18:00 unless other hours are given. Start on 1
        /// January 2026 anchors the patterns that count days.
        /// </summary>
        static T Ranged<T>(T repeat, int from = 8, int to = 18) where T : SHIFT.REPEAT
        {
            repeat.Start = new DateTime(2026, 1, 1);
            repeat.TimeRanges.Add(from, new SHIFT.REPEAT.TIME_RANGE(At(1, from).Ticks, At(1, to).Ticks));
            return repeat;
        }

        [Fact]
        public void PeriodsAndCalendarAnswerWhetherAMomentIsInside()
        {
            var monday = new DateTimePeriodWeekDay(DayOfWeek.Monday, At(1, 8), At(1, 12), "");
            // Period ends are inclusive: the Monday 8 to 12 period holds 12:00 but not 13:00, and
            // no time on Tuesday.
            Assert.True(monday.Inside(MON) && monday.Inside(At(14, 12)));
            Assert.False(monday.Inside(At(14, 13)) || monday.Inside(At(15, 9)));
            var daily = new DateTimePeriodTimeSpan(At(1, 11), At(1, 13));
            Assert.True(daily.Inside(At(20, 12)));
            Assert.False(daily.Inside(MON));
            var span = new DateTimePeriodDateTimeSpan(At(14, 8), At(15, 8));
            Assert.True(span.Inside(MON));
            Assert.False(span.Inside(At(15, 9)));

            PeriodCalendar calendar = new PeriodCalendar();
            Assert.True(calendar.Add(monday) && calendar.Add(daily));
            // A second Monday period is refused.
            Assert.False(calendar.Add(new DateTimePeriodWeekDay(DayOfWeek.Monday)));
            var strips = calendar.GetStrips(At(14, 0), At(21, 0), null);
            // From the 14th to the 21st, Monday's 8 to 12 and the daily 11 to 13 merge into one
            // strip from 8 to 13. The six days after each add an 11 to 13 strip, giving 7 in all.
            Assert.Equal(7, strips.Count);
            Assert.Equal((At(14, 8), At(14, 13)), (strips[0].From, strips[0].To));
            Assert.True(PeriodCalendar.IsInsideStrips(At(14, 12), strips));
            Assert.True(PeriodCalendar.IsInsideStrips(At(15, 12), strips));
            Assert.False(PeriodCalendar.IsInsideStrips(At(15, 9), strips));

            // Saved to a folder and loaded into a new calendar, the periods give the same strips.
            string dir = Directory.CreateTempSubdirectory().FullName;
            Assert.True(calendar.Save(dir));
            PeriodCalendar loaded = new PeriodCalendar();
            Assert.True(loaded.Load(dir));
            Assert.Equal(strips.Select(x => (x.From, x.To)), loaded.GetStrips(At(14, 0), At(21, 0), null).Select(x => (x.From, x.To)));
            // Loading from a folder that does not exist fails.
            Assert.False(loaded.Load(Path.Combine(dir, "none")));
            Directory.Delete(dir, true);

            DateTime now = DateTime.Now;
            // Inside() tests the current time, so a period that ended an hour ago gives false.
            Assert.False(new PeriodCalendar { Periods = { new DateTimePeriodDateTimeSpan(now.AddHours(-2), now.AddHours(-1)) } }.Inside());
            calendar.Add(new DateTimePeriodDateTimeSpan(now.AddHours(-1), now.AddHours(1)));
            Assert.True(calendar.Inside());
        }

        [Fact]
        public void ShiftIsInsideItsIncludesAndOutsideItsExcludes()
        {
            var xmas = Ranged(new SHIFT.REPEAT_YEAR_DATE { Day = 25, Month = 12 }, 0, 23);
            SHIFT shift = new SHIFT(new BindingList<ALARM_SHIFT> {
                new ALARM_SHIFT { Mode = ALARM_SHIFT.MODE.INCLUDE, Repeat = Ranged(new SHIFT.REPEAT_WEEK()) },
                new ALARM_SHIFT { Mode = ALARM_SHIFT.MODE.EXCLUDE, Repeat = xmas } });
            // A moment is inside only where an INCLUDE repeat holds and no EXCLUDE repeat does.
            // Monday's 9:00 counts, but after 18:00 and on Saturday it does not, and Christmas is
            // excluded all day.
            Assert.True(shift.Inside(MON));
            Assert.False(shift.Inside(At(14, 19)));  // after hours
            Assert.False(shift.Inside(At(19, 9)));   // Saturday
            Assert.False(shift.Inside(At(25, 9)));   // excluded Friday
            // A shift with no ALARM_SHIFT list covers every moment.
            Assert.True(new SHIFT(null).Inside(At(25, 9)));
        }

        [Fact]
        public void RepeatPatternsPickTheirDays()
        {
            // Every other day is counted from Start on 1 January. The 15th of December is 348 days
            // on, an even number, so it is a day of the pattern; the 14th, 347 days on, is not.
            var everyOther = Ranged(new SHIFT.REPEAT_DAY { Count = 2 });
            Assert.True(everyOther.Inside(At(15, 9)) && !everyOther.Inside(MON));
            var lastOfMonth = Ranged(new SHIFT.REPEAT_MONTH_DAYS { Days = { SHIFT.REPEAT_MONTH_DAYS.LAST_DAY } });
            Assert.True(lastOfMonth.Inside(At(31, 9)) && !lastOfMonth.Inside(At(30, 9)));
            var lastFriday = Ranged(new SHIFT.REPEAT_MONTH_DAY { Day = DayOfWeek.Friday, Mode = SHIFT.REPEAT_MONTH_DAY.DAY_MODE.LAST });
            // 25 December 2026 is the last Friday of the month, and the 18th is the one before it.
            Assert.True(lastFriday.Inside(At(25, 9)) && !lastFriday.Inside(At(18, 9)));
            var secondMonday = Ranged(new SHIFT.REPEAT_YEAR_DAY { Month = 12, Day = DayOfWeek.Monday, Mode = SHIFT.REPEAT_YEAR_DAY.DAY_MODE.SECOND });
            // December's second Monday is the 14th; the 7th is the first.
            Assert.True(secondMonday.Inside(MON) && !secondMonday.Inside(At(7, 9)));
        }

        [Fact]
        public void NextRunOfADailyRepeatLiesAfterTheLastRun()
        {
            // At 9:00 on the 14th that day's 8:00 slot has passed, so the next run is 8:00 on the
            // 15th.
            Assert.Equal(At(15, 8), Ranged(new SHIFT.REPEAT()).Next(At(14, 9)));
        }

        [Fact]
        public void NextRunIsTheFirstSlotAfterTheLastRunOnADayOfThePattern()
        {
            // Before 8:00 the same day's slot is next. A last run exactly at 8:00 moves on to the
            // next day, so a run is not repeated at its own time.
            Assert.Equal(At(14, 8), Ranged(new SHIFT.REPEAT()).Next(At(14, 7)));
            Assert.Equal(At(15, 8), Ranged(new SHIFT.REPEAT_DAY()).Next(At(14, 8)));
            // Count 2 skips the 14th, an off day of the pattern as shown above, and lands on the
            // 15th.
            Assert.Equal(At(15, 8), Ranged(new SHIFT.REPEAT_DAY { Count = 2 }).Next(At(14, 7)));
            // From Friday the 18th the week repeat skips the weekend and lands on Monday the 21st.
            Assert.Equal(At(21, 8), Ranged(new SHIFT.REPEAT_WEEK()).Next(At(18, 9)));
            // An End before that Monday, or a disabled repeat, leaves no next run.
            Assert.Null(Ranged(new SHIFT.REPEAT_WEEK { End = At(19, 0) }).Next(At(18, 9)));
            Assert.Null(Ranged(new SHIFT.REPEAT_WEEK { Enabled = false }).Next(At(18, 9)));
            Assert.Null(Ranged(new SHIFT.REPEAT_DAY { Enabled = false }).Next(At(18, 9)));
            var lastSunday = Ranged(new SHIFT.REPEAT_YEAR_DAY { Month = 10, Day = DayOfWeek.Sunday, Mode = SHIFT.REPEAT_YEAR_DAY.DAY_MODE.LAST });
            // The last Sunday of October 2027 is the 31st, found from the first of that month.
            Assert.Equal(new DateTime(2027, 10, 31, 8, 0, 0), lastSunday.Next(new DateTime(2027, 10, 1)));
        }

        [Fact]
        public void PathExistsAnswersForAFolderAndKeepsItsAnswerForRetrySeconds()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pathexists-" + Guid.NewGuid());
            // The folder is missing, so the check gives false.
            Assert.False(ZalnoTec.PathExists.Check(dir, 2000, 60));
            Directory.CreateDirectory(dir);
            // The folder now exists, but the answer from the call above is kept for 60 seconds, so
            // false comes back again. With 0 seconds the folder is looked up afresh and found.
            Assert.False(ZalnoTec.PathExists.Check(dir, 2000, 60));
            Assert.True(ZalnoTec.PathExists.Check(dir, 2000, 0));
            Directory.Delete(dir);
        }
    }
}
