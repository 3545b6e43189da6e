/*
 * Decides whether a moment falls inside a shift built from recurring calendar rules, and finds the
 * next moment a rule fires. A SHIFT holds include and exclude lists of REPEAT rules: a moment is
 * inside when no exclude rule matches and either there are no include rules or one of them
 * matches. Each REPEAT checks a date window from Start to End and a set of daily time ranges, and
 * each subclass adds a day pattern (every N days, weeks, months or years) through the virtual
 * InsideDay and Inside. Rules serialize to flat byte arrays through Data, and each subclass's byte
 * constructor reads the base fields before its own trailing fields, so the write order and the
 * read order must stay in step. ToString builds an Italian or English description, chosen by the
 * current UI culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
namespace SymeVia
{
    /// <summary>
    /// Combines two rule lists that Inside evaluates together. Every constructor creates both lists
    /// empty, so neither is null unless a caller assigns null through a setter.
    /// </summary>
    public class SHIFT
    {
        #region PROPERTIES
        /// <summary>
        /// Rules that admit a moment. When this list is empty, every moment that no exclude rule
        /// matches is admitted.
        /// </summary>
        private List<REPEAT> include;
        /// <summary>
        /// Rules that veto a moment. They are checked before the include rules and override them.
        /// </summary>
        private List<REPEAT> exclude;

        public List<REPEAT> Include
        {
            get { return include; }
            set { include = value; }
        }
        public List<REPEAT> Exclude
        {
            get { return exclude; }
            set { exclude = value; }
        }
        #endregion
        #region METHODS
        /// <summary>
        /// Both constructors call this, so the lists exist before the alarm-shift constructor
        /// starts adding to them.
        /// </summary>
        private void Init()
        {
            include = new List<REPEAT>();
            exclude = new List<REPEAT>();
        }
        /// <summary>
        /// Example: an include rule for weekdays 08:00 to 17:00 and an exclude rule for one holiday
        /// date. A holiday at 10:00 returns false in the first loop, even though the include rule
        /// would match it. When both lists are empty, every moment is inside.
        /// </summary>
        public bool Inside(DateTime when)
        {
            foreach (REPEAT item in exclude)
            {
                if (item.Inside(when)) return false;
            }
            // An empty include list sets no restriction, so only the exclude loop above can reject
            // the moment.
            if (include.Count == 0) return true;
            foreach (REPEAT item in include)
            {
                if (item.Inside(when)) return true;
            }
            return false;
        }
        public bool Outside(DateTime when)
        {
            return !Inside(when);
        }
        #endregion
        #region BUILDER
        public SHIFT()
        {
            Init();
        }
        /// <summary>
        /// Sorts each ALARM_SHIFT into the include list or the exclude list according to its Mode,
        /// keeping the order of the binding list within each list.
        /// </summary>
        public SHIFT(BindingList<ALARM_SHIFT> alarmShifts)
        {
            Init();
            // A null list leaves both lists empty, so Inside then returns true for every moment.
            if (alarmShifts == null) return;
            foreach (ALARM_SHIFT shift in alarmShifts)
            {
                switch (shift.Mode)
                {
                    case ALARM_SHIFT.MODE.INCLUDE:
                        include.Add(shift.Repeat);
                        break;
                    case ALARM_SHIFT.MODE.EXCLUDE:
                        exclude.Add(shift.Repeat);
                        break;
                    // Any other mode value is skipped, so that entry affects neither list.
                    default:
                        break;
                }
            }
        }
        #endregion
        #region REPEAT
        /// <summary>
        /// Base rule: a moment matches when the rule is enabled, its date lies between the day of
        /// Start and the end of the day of End, and its time of day lies in one of the time ranges.
        /// Each subclass runs its own private day-pattern check before deferring to these methods.
        /// The base Next reaches that pattern through the virtual InsideDay, so subclasses that do
        /// not override Next reuse its day-by-day walk.
        /// </summary>
        public class REPEAT
        {
            #region PROPERTIES
            private bool enabled;
            /// <summary>
            /// Only the date part is used by the window checks. The subclass day patterns count
            /// their days, weeks, months or years from it.
            /// </summary>
            private DateTime start;
            /// <summary>
            /// DateTime.MaxValue means no end. Any other value is widened to the last millisecond
            /// of its day before comparison.
            /// </summary>
            private DateTime end;
            /// <summary>
            /// Period length for the subclass patterns: every Count days, weeks, months or years.
            /// Subclasses take a remainder modulo this value.
            /// </summary>
            private uint count;
            /// <summary>
            /// Keyed by each range's from ticks. Ranges therefore enumerate in ascending order of
            /// their full from value, and two ranges with the same from cannot both be stored.
            /// </summary>
            private SortedDictionary<long, TIME_RANGE> timeRanges;
            public bool Enabled
            {
                get { return enabled; }
                set { enabled = value; }
            }
            public DateTime Start
            {
                get { return start; }
                set { start = value; }
            }
            public DateTime End
            {
                get { return end; }
                set { end = value; }
            }
            public uint Count
            {
                get { return count; }
                set { count = value; }
            }
            public SortedDictionary<long, TIME_RANGE> TimeRanges
            {
                get { return timeRanges; }
                set { timeRanges = value; }
            }
            #endregion
            #region METHODS
            /// <summary>
            /// Layout, in order: enabled (1 byte), Start ticks (8), End ticks (8), Count (4),
            /// number of ranges (4), then from and to ticks (8 each) for each range in key order,
            /// all in BitConverter's machine byte order. With two ranges that is 25 + 32 = 57
            /// bytes. Subclasses append their fields after this block and find them by its length,
            /// so any change here shifts every subclass format. Only Ticks are stored, so the
            /// DateTimeKind of Start and End is lost.
            /// </summary>
            public virtual byte[] Data
            {
                get
                {
                    List<byte> data = new List<byte>();
                    data.AddRange(BitConverter.GetBytes(enabled));
                    data.AddRange(BitConverter.GetBytes(start.Ticks));
                    data.AddRange(BitConverter.GetBytes(end.Ticks));
                    data.AddRange(BitConverter.GetBytes(count));
                    // The range count is written before the pairs so the reader knows how many
                    // pairs follow.
                    data.AddRange(BitConverter.GetBytes(timeRanges.Count));
                    foreach (TIME_RANGE item in timeRanges.Values)
                    {
                        data.AddRange(BitConverter.GetBytes(item.from));
                        data.AddRange(BitConverter.GetBytes(item.to));
                    }
                    return data.ToArray();
                }
            }
            /// <summary>
            /// Defaults: enabled, a window that starts now and has no end, period 1, and no time
            /// ranges. The byte constructor keeps these defaults for any field the data is too
            /// short to supply.
            /// </summary>
            private void Init()
            {
                enabled = true;
                start = DateTime.Now;
                end = DateTime.MaxValue;
                count = 1;
                timeRanges = new SortedDictionary<long, TIME_RANGE>();
            }
            #endregion
            #region BUILDER
            public REPEAT()
            {
                Init();
            }
            /// <summary>
            /// Reads the fields in the order Data writes them. Each read is preceded by a length
            /// check, and at the first shortfall the constructor returns. Later fields keep their
            /// Init defaults, and any ranges already read stay in place. A null array throws at the
            /// first length check.
            /// </summary>
            public REPEAT(byte[] data)
            {
                Init();
                int index = 0;
                // Each field size is taken from BitConverter.GetBytes on a value of the same type,
                // so the offsets follow the field types rather than fixed numbers.
                int size = BitConverter.GetBytes(enabled).Length;
                if (data.Length < (index + size)) return;
                enabled = BitConverter.ToBoolean(data, index);
                index += size;
                size = BitConverter.GetBytes(start.Ticks).Length;
                if (data.Length < (index + size)) return;
                // Rebuilt from raw ticks, so Kind is Unspecified whatever it was when written.
                start = new DateTime(BitConverter.ToInt64(data, index));
                index += size;
                size = BitConverter.GetBytes(end.Ticks).Length;
                if (data.Length < (index + size)) return;
                end = new DateTime(BitConverter.ToInt64(data, index));
                index += size;
                size = BitConverter.GetBytes(count).Length;
                if (data.Length < (index + size)) return;
                count = BitConverter.ToUInt32(data, index);
                index += size;
                // Holds the stored range count; it stays 0 if the data ends before it.
                int sizeAlarmTimeRanges = 0;
                size = BitConverter.GetBytes(sizeAlarmTimeRanges).Length;
                if (data.Length < (index + size)) return;
                // A count larger than the pairs actually present does no harm: the loop returns at
                // the first pair that does not fit.
                sizeAlarmTimeRanges = BitConverter.ToInt32(data, index);
                index += size;
                for (int i = 0; i < sizeAlarmTimeRanges; i++)
                {
                    // Both bounds are set directly rather than through the two-argument
                    // constructor, so a stored pair is kept exactly as written, without the
                    // from/to swap.
                    TIME_RANGE timeRange = new TIME_RANGE();
                    size = BitConverter.GetBytes(timeRange.from).Length;
                    if (data.Length < (index + size)) return;
                    timeRange.from = BitConverter.ToInt64(data, index);
                    index += size;
                    size = BitConverter.GetBytes(timeRange.to).Length;
                    if (data.Length < (index + size)) return;
                    timeRange.to = BitConverter.ToInt64(data, index);
                    index += size;
                    // SortedDictionary.Add throws ArgumentException if two stored ranges share the
                    // same from ticks.
                    timeRanges.Add(timeRange.from, timeRange);
                }
            }
            #endregion
            #region INSIDE METHODS
            /// <summary>
            /// Checks only the enabled flag and the date window and ignores the time ranges, which
            /// lets Next test whole days. Example: Start on the 5th at 15:00 and End on the 7th at
            /// 09:00 become the 5th at 00:00 and the 7th at 23:59:59.999, so any moment on those
            /// three days passes.
            /// </summary>
            public virtual bool InsideDay(DateTime when)
            {
                DateTime Start = new DateTime(this.Start.Year, this.Start.Month, this.Start.Day, 0, 0, 0, 0);
                // MaxValue is kept as it is: it means no end and cannot be widened any further.
                DateTime End = (this.End == DateTime.MaxValue) ? this.End : new DateTime(this.End.Year, this.End.Month, this.End.Day, 23, 59, 59, 999);
                if (!enabled ||
                    when < Start ||
                    when > End) return false;
                return true;
            }
            public bool OutsideDay(DateTime when)
            {
                return !InsideDay(when);
            }
            /// <summary>
            /// After the same window check as InsideDay, reduces the moment and each range bound to
            /// ticks since midnight. It accepts the moment when it falls within any range, with
            /// both ends included. A rule with no ranges never matches, so an include rule without
            /// ranges admits nothing.
            /// </summary>
            public virtual bool Inside(DateTime when)
            {
                DateTime Start = new DateTime(this.Start.Year, this.Start.Month, this.Start.Day, 0, 0, 0, 0);
                DateTime End = (this.End == DateTime.MaxValue) ? this.End : new DateTime(this.End.Year, this.End.Month, this.End.Day, 23, 59, 59, 999);
                if (!enabled ||
                    when < Start ||
                    when > End) return false;

                // DateTime ticks count from a midnight, so the remainder modulo TicksPerDay
                // (864,000,000,000) is the time of day, and the date part of each range bound is
                // dropped. Example: 14:30 gives 522,000,000,000, which lies inside a range from
                // 08:00 (288,000,000,000) to 17:00 (612,000,000,000).
                long day = TimeSpan.TicksPerDay;
                long mod = when.Ticks % day;
                foreach (SHIFT.REPEAT.TIME_RANGE time in timeRanges.Values)
                {
                    long from = time.from % day;
                    long to = time.to % day;
                    if (mod >= from &&
                        mod <= to) return true;
                }
                return false;
            }
            public bool Outside(DateTime when)
            {
                return !Inside(when);
            }
            #endregion
            #region NEXT METHOD
            /// <summary>
            /// Returns null when the rule is disabled, when there are no time ranges, when Start is
            /// MaxValue, or when the reference moment is already past End, or no day of the pattern
            /// comes before End. A null 'when' means now.
            /// </summary>
            public virtual DateTime? Next(DateTime? when)
            {
                // When no moment is passed, the system clock is used as the reference.
                DateTime active;
                if (when == null)
                {
                    active = DateTime.Now;
                }
                else
                {
                    active = when.Value;
                }
                // TimeRanges is checked for null because its setter accepts any value. Without a
                // range there is no time of day to build a candidate from.
                if (!enabled ||
                    TimeRanges == null ||
                    TimeRanges.Count == 0 ||
                    Start == DateTime.MaxValue ||
                    active > End) return null;
                // Only the first range (the one with the smallest from key) sets the candidate
                // time, and only its hour, minute and second are used. Next therefore always
                // returns that range's start time on some day.
                DateTime next = new DateTime(
                    active.Year, active.Month, active.Day,
                    TimeRanges.First().Value.From.Hour, TimeRanges.First().Value.From.Minute, TimeRanges.First().Value.From.Second);
                // The result must be strictly after the reference moment. Example: with a range
                // starting at 08:00, a reference of 10:00 moves the candidate to tomorrow at
                // 08:00. A reference of 07:00 keeps today at 08:00, and a reference of exactly
                // 08:00 moves to tomorrow.
                if (next <= active) next = next.AddDays(1);
                // The loop advances one day at a time until a day passes InsideDay and is not
                // before Start, or until it passes End.
                while ((!InsideDay(next) ||
                        next < Start) && next <= End) next = next.AddDays(1);
                // Reached when the walk went past End without a match. Because InsideDay is
                // virtual, each subclass that keeps this method gets the same walk with its own
                // day pattern.
                if (next > End) return null;
                return next;
            }
            #endregion
            #region TOSTRIG METHOD
            /// <summary>
            /// Joins the text of each range in key order, using " e " for an Italian UI culture and
            /// " and " otherwise. With no ranges the result is an empty string. Subclasses append
            /// this text after their pattern description.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rv = new StringBuilder();
                string separator = string.Empty;
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it"://ITALIAN
                        separator = string.Empty;
                        foreach (TIME_RANGE item in TimeRanges.Values)
                        {
                            rv.Append(separator);
                            rv.Append(item.ToString());
                            // The separator is set only after the first item has been appended, so
                            // it appears between items and never before the first.
                            if (separator.Equals(string.Empty)) separator = " e ";
                        }
                        break;
                    default://DEFAULT ENGLISH
                        separator = string.Empty;
                        foreach (TIME_RANGE item in TimeRanges.Values)
                        {
                            rv.Append(separator);
                            rv.Append(item.ToString());
                            if (separator.Equals(string.Empty)) separator = " and ";
                        }
                        break;
                }
                return rv.ToString();
            }
            #endregion
            #region TIME RANGE
            /// <summary>
            /// A pair of tick values whose time-of-day parts bound a daily window. Inside ignores
            /// their date parts, but the full from value is the key that orders ranges in
            /// TimeRanges.
            /// </summary>
            public class TIME_RANGE
            {
                #region PROPERTIES
                /// <summary>
                /// REPEAT reads and writes these raw ticks directly in Data, in the byte
                /// constructor and in Inside, without going through the DateTime properties.
                /// </summary>
                internal long from;
                internal long to;

                public DateTime From
                {
                    get { return new DateTime(from); }
                    set { from = value.Ticks; }
                }
                public DateTime To
                {
                    get { return new DateTime(to); }
                    set { to = value.Ticks; }
                }
                #endregion
                #region METHODS
                /// <summary>
                /// The default range covers a whole day, from midnight to 23:59:59.999 on a fixed
                /// date, so a new range matches any time of day.
                /// </summary>
                private void Init()
                {
                    from = new DateTime(1966, 08, 11, 0, 0, 0, 0).Ticks;
                    to = new DateTime(1966, 08, 11, 23, 59, 59, 999).Ticks;
                }
                #endregion
                #region METHODS
                public TIME_RANGE()
                {
                    Init();
                }
                /// <summary>
                /// Orders the bounds so that from never exceeds to. Example: arguments for 17:00
                /// and 08:00 are stored as 08:00 to 17:00.
                /// </summary>
                public TIME_RANGE(long from, long to)
                {
                    Init();
                    if (from > to)
                    {
                        this.from = to;
                        this.to = from;
                    }
                    else
                    {
                        this.from = from;
                        this.to = to;
                    }
                }
                #endregion
                #region TOSTRING
                /// <summary>
                /// Formats both bounds with the long time pattern "T". The Italian branch uses the
                /// UI culture's format, while the default branch uses the current culture that
                /// DateTime.ToString uses. If formatting under the UI culture throws, the catch
                /// returns the default-branch text.
                /// </summary>
                public override string ToString()
                {
                    try
                    {
                        switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                        {
                            case "it"://ITALIAN
                                return "dalle:" +
                                       From.ToString("T", System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat) + " alle:" +
                                       To.ToString("T", System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat);
                            default://DEFAULT ENGLISH
                                return "from:" +
                                       From.ToString("T") + " to:" +
                                       To.ToString("T");
                        }
                    }
                    catch (Exception)
                    {
                        return "from:" +
                               From.ToString("T") + " to:" +
                               To.ToString("T");
                    }
                }
                #endregion
            }
            #endregion
            #region REPEAT CLASS EVENT ARGS DEFINITION
            /// <summary>
            /// Event payload that carries the REPEAT a change refers to. The reference passed in is
            /// stored and returned through Repeat.
            /// </summary>
            public class RepeatChangedArgs : EventArgs
            {
                private REPEAT repeat;
                public RepeatChangedArgs(REPEAT repeat)
                {
                    this.repeat = repeat;
                }
                public REPEAT Repeat
                {
                    get { return repeat; }
                }
            }
            #endregion
        }
        #endregion
        #region REPEAT DAY
        /// <summary>
        /// Adds an every-Count-days pattern anchored at the date of Start. Its private check runs
        /// before the base checks in both Inside methods, and it replaces the base Next with its
        /// own walk.
        /// </summary>
        public class REPEAT_DAY : REPEAT
        {
            #region METHODS
            /// <summary>
            /// There is no extra state to set up; both constructors still call it.
            /// </summary>
            private void Init()
            {
            }
            #endregion
            #region INSIDE METHODS
            /// <summary>
            /// Compares calendar dates only, so the time of day never shifts the count. Example:
            /// Start on the 1st with Count 3 accepts the 1st, 4th, 7th and so on. The absolute
            /// value also lets through dates a multiple of Count days before Start, but the base
            /// window check rejects those afterwards.
            /// </summary>
            private bool inside(DateTime when)
            {
                DateTime whenDate = new DateTime(when.Year, when.Month, when.Day, 0, 0, 0, 0);
                DateTime startDate = new DateTime(Start.Year, Start.Month, Start.Day, 0, 0, 0, 0);
                if ((uint)Math.Abs((whenDate - startDate).TotalDays) % Count != 0) return false;
                return true;
            }
            /// <summary>
            /// The day pattern is checked first, then the base window; both must pass.
            /// </summary>
            public override bool InsideDay(DateTime when)
            {
                if (!inside(when)) return false;
                return base.InsideDay(when);
            }
            /// <summary>
            /// The day pattern is checked first, then the base window and the time ranges.
            /// </summary>
            public override bool Inside(DateTime when)
            {
                if (!inside(when)) return false;
                return base.Inside(when);
            }
            #endregion
            #region NEXT METHOD
            /// <summary>
            /// Steps one day at a time to the first day of the pattern; the first time after the
            /// reference moment and not before Start is returned, and null for a disabled rule.
            /// Count = 0 throws in inside().
            /// </summary>
            public override DateTime? Next(DateTime? when)
            {
                DateTime active;
                if (when == null)
                {
                    active = DateTime.Now;
                }
                else
                {
                    active = when.Value;
                }
                // Same early exits as the base Next, read through the public properties.
                if (!Enabled ||
                    TimeRanges == null ||
                    TimeRanges.Count == 0 ||
                    Start == DateTime.MaxValue ||
                    active > End) return null;
                // Starts from the first range's start time on the reference day, as the base
                // version does.
                DateTime next = new DateTime(
                    active.Year, active.Month, active.Day,
                    TimeRanges.First().Value.From.Hour, TimeRanges.First().Value.From.Minute, TimeRanges.First().Value.From.Second);
                while (next <= active || next < Start || !inside(next)) next = next.AddDays(1);
                // The walk above tests only the day pattern, that the candidate is after the
                // reference moment, and that it is not before Start; it never calls InsideDay.
                // Example: Start on a Monday, Count 2, reference Tuesday 09:00, range from 08:00.
                // Tuesday 08:00 is not after the reference, and Wednesday 08:00 is two days from
                // Start, so Wednesday 08:00 is returned.
                if (next > End) return null;
                return next;
            }
            #endregion
            #region BUILDER
            public REPEAT_DAY()
            {
                Init();
            }
            public REPEAT_DAY(byte[] data) : base(data)
            {
                Init();
            }
            #endregion
            #region TOSTRIG METHOD
            /// <summary>
            /// Example in English: Count 3 gives "every: 3 days " followed by the range text, and
            /// Count 1 gives "every: day ". Italian follows the same shape with "ogni:".
            /// </summary>
            public override string ToString()
            {
                StringBuilder rv = new StringBuilder();
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it"://ITALIAN
                        rv.Append("ogni:");
                        if (Count > 1)
                            rv.Append(" " + (Count).ToString() + " giorni");
                        else
                            rv.Append(" giorno");
                        break;
                    default://DEFAULT ENGLISH
                        rv.Append("every:");
                        if (Count > 1)
                            rv.Append(" " + (Count).ToString() + " days");
                        else
                            rv.Append(" day");
                        break;
                }
                rv.Append(" ");
                rv.Append(base.ToString());
                return rv.ToString();
            }
            #endregion
        }
        #endregion
        #region REPEAT WEEK
        /// <summary>
        /// Adds a weekly pattern: the selected weekdays in every Count-th week, with weeks counted
        /// from Start's date. It relies on the base Next, which finds days through the overridden
        /// InsideDay.
        /// </summary>
        public class REPEAT_WEEK : REPEAT
        {
            #region PROPERTIES
            /// <summary>
            /// Keyed by weekday. inside treats a missing day as not selected, but Data indexes all
            /// seven days and throws KeyNotFoundException if any key has been removed.
            /// </summary>
            private Dictionary<DayOfWeek, bool> days;

            public Dictionary<DayOfWeek, bool> Days
            {
                get { return days; }
                set { days = value; }
            }
            #endregion
            #region METHODS
            /// <summary>
            /// Appends seven one-byte flags after the base block, Monday first and Sunday last, in
            /// the same order the byte constructor reads them.
            /// </summary>
            public override byte[] Data
            {
                get
                {
                    List<byte> data = new List<byte>();
                    data.AddRange(base.Data);
                    data.AddRange(BitConverter.GetBytes(days[DayOfWeek.Monday]));
                    data.AddRange(BitConverter.GetBytes(days[DayOfWeek.Tuesday]));
                    data.AddRange(BitConverter.GetBytes(days[DayOfWeek.Wednesday]));
                    data.AddRange(BitConverter.GetBytes(days[DayOfWeek.Thursday]));
                    data.AddRange(BitConverter.GetBytes(days[DayOfWeek.Friday]));
                    data.AddRange(BitConverter.GetBytes(days[DayOfWeek.Saturday]));
                    data.AddRange(BitConverter.GetBytes(days[DayOfWeek.Sunday]));
                    return data.ToArray();
                }
            }
            /// <summary>
            /// Defaults to Monday through Friday selected and the weekend off.
            /// </summary>
            private void Init()
            {
                days = new Dictionary<DayOfWeek, bool>()
                    {
                      { DayOfWeek.Monday, true },
                      { DayOfWeek.Tuesday, true },
                      { DayOfWeek.Wednesday, true },
                      { DayOfWeek.Thursday, true },
                      { DayOfWeek.Friday, true },
                      { DayOfWeek.Saturday, false },
                      { DayOfWeek.Sunday, false }
                    };
            }
            #endregion
            #region INSIDE METHODS
            /// <summary>
            /// Weeks are seven-day blocks counted from Start's date, not calendar weeks. Example:
            /// Start on a Wednesday with Count 2. Days 0 to 6 after Start (Wednesday to Tuesday)
            /// form week 0 and pass, days 7 to 13 form week 1 and fail (13 / 7 truncates to 1), and
            /// days 14 to 20 pass again. The weekday check then applies within the passing weeks.
            /// </summary>
            private bool inside(DateTime when)
            {
                DateTime whenDate = new DateTime(when.Year, when.Month, when.Day, 0, 0, 0, 0);
                DateTime startDate = new DateTime(Start.Year, Start.Month, Start.Day, 0, 0, 0, 0);
                if ((uint)((whenDate - startDate).TotalDays / 7) % Count != 0) return false;
                // A weekday is accepted only when it is present and set to true.
                if (!(days.ContainsKey(when.DayOfWeek)) ||
                    days[when.DayOfWeek] == false) return false;
                return true;
            }
            public override bool InsideDay(DateTime when)
            {
                if (!inside(when)) return false;
                return base.InsideDay(when);
            }
            public override bool Inside(DateTime when)
            {
                if (!inside(when)) return false;
                return base.Inside(when);
            }
            #endregion
            /* NEXT METHOD */
            /* BASE METHOD SEEMS TO BE SUFFICIENT */
            #region BUILDER
            public REPEAT_WEEK()
            {
                Init();
            }
            /// <summary>
            /// The base constructor runs first and reads the REPEAT block. Init then creates the
            /// default dictionary, whose entries this body overwrites.
            /// </summary>
            public REPEAT_WEEK(byte[] data) : base(data)
            {
                Init(); /* AFTER BASE */
                // base.Data calls the REPEAT implementation, not this override, so it
                // re-serializes the base fields just read, and its length marks where the weekday
                // flags begin. With two ranges the flags start at byte 57.
                int index = base.Data.Length;
                int size = BitConverter.GetBytes(days[DayOfWeek.Monday]).Length;
                // Each flag is one byte. A short array stops early and leaves the remaining days
                // at their Monday-to-Friday defaults.
                if (data.Length < (index + size)) return;
                days[DayOfWeek.Monday] = BitConverter.ToBoolean(data, index);
                index += size;
                if (data.Length < (index + size)) return;
                days[DayOfWeek.Tuesday] = BitConverter.ToBoolean(data, index);
                index += size;
                if (data.Length < (index + size)) return;
                days[DayOfWeek.Wednesday] = BitConverter.ToBoolean(data, index);
                index += size;
                if (data.Length < (index + size)) return;
                days[DayOfWeek.Thursday] = BitConverter.ToBoolean(data, index);
                index += size;
                if (data.Length < (index + size)) return;
                days[DayOfWeek.Friday] = BitConverter.ToBoolean(data, index);
                index += size;
                if (data.Length < (index + size)) return;
                days[DayOfWeek.Saturday] = BitConverter.ToBoolean(data, index);
                index += size;
                if (data.Length < (index + size)) return;
                days[DayOfWeek.Sunday] = BitConverter.ToBoolean(data, index);
            }
            #endregion
            #region TOSTRIG METHOD
            /// <summary>
            /// Both loops list the selected days from Monday to Sunday, mapping the index to a
            /// DayOfWeek because the enum numbers Sunday as 0. The Italian branch writes Italian
            /// day names and the English branch writes the enum names, both separated by commas
            /// with no spaces.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rv = new StringBuilder();
                string separator = string.Empty;
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it"://ITALIAN
                        rv.Append("ogni:");
                        if (Count > 1)
                            rv.Append(" " + (Count).ToString() + " settimane");
                        else
                            rv.Append(" settimana");
                        rv.Append(" il:");
                        separator = string.Empty;
                        /* STRICT on ORDER */
                        for (int i = 0; i < 7; i++)
                        {
                            DayOfWeek day = DayOfWeek.Monday;
                            switch (i)
                            {
                                case 0:
                                    day = DayOfWeek.Monday;
                                    break;
                                case 1:
                                    day = DayOfWeek.Tuesday;
                                    break;
                                case 2:
                                    day = DayOfWeek.Wednesday;
                                    break;
                                case 3:
                                    day = DayOfWeek.Thursday;
                                    break;
                                case 4:
                                    day = DayOfWeek.Friday;
                                    break;
                                case 5:
                                    day = DayOfWeek.Saturday;
                                    break;
                                case 6:
                                    day = DayOfWeek.Sunday;
                                    break;
                            }
                            if (days.ContainsKey(day) &&
                                days[day])
                            {
                                rv.Append(separator);
                                switch (i)
                                {
                                    case 0:
                                        rv.Append("Lunedì");
                                        break;
                                    case 1:
                                        rv.Append("Martedì");
                                        break;
                                    case 2:
                                        rv.Append("Mercoledì");
                                        break;
                                    case 3:
                                        rv.Append("Giovedì");
                                        break;
                                    case 4:
                                        rv.Append("Venerdì");
                                        break;
                                    case 5:
                                        rv.Append("Sabato");
                                        break;
                                    case 6:
                                        rv.Append("Domenica");
                                        break;
                                }
                                if (separator.Equals(string.Empty)) separator = ",";
                            }
                        }
                        break;
                    default://DEFAULT ENGLISH
                        rv.Append("every:");
                        if (Count > 1)
                        {
                            rv.Append(" " + (Count).ToString() + " weeks");
                        }
                        else
                        {
                            rv.Append(" week");
                        }
                        // Counts dictionary entries whether they are true or false, so the default
                        // seven-entry dictionary always gives " on days:". Example: "every: 2
                        // weeks on days:Monday,Wednesday " followed by the range text.
                        if (days.Count > 1)
                        {
                            rv.Append(" on days:");
                        }
                        else
                        {
                            rv.Append(" on:");
                        }
                        separator = string.Empty;
                        /* STRICT on ORDER */
                        for (int i = 0; i < 7; i++)
                        {
                            DayOfWeek day = DayOfWeek.Monday;
                            switch (i)
                            {
                                case 0:
                                    day = DayOfWeek.Monday;
                                    break;
                                case 1:
                                    day = DayOfWeek.Tuesday;
                                    break;
                                case 2:
                                    day = DayOfWeek.Wednesday;
                                    break;
                                case 3:
                                    day = DayOfWeek.Thursday;
                                    break;
                                case 4:
                                    day = DayOfWeek.Friday;
                                    break;
                                case 5:
                                    day = DayOfWeek.Saturday;
                                    break;
                                case 6:
                                    day = DayOfWeek.Sunday;
                                    break;
                            }
                            if (days.ContainsKey(day) &&
                                days[day])
                            {
                                rv.Append(separator);
                                rv.Append(day.ToString());
                                if (separator.Equals(string.Empty)) separator = ",";
                            }
                        }
                        break;
                }
                rv.Append(" ");
                rv.Append(base.ToString());
                return rv.ToString();
            }
            #endregion
        }
        #endregion
        #region REPEAT MONTH DAYS
        /// <summary>
        /// Adds day-of-month numbers in every Count-th month, counted from Start's month. The base
        /// Next walks day by day until one of these days arrives.
        /// </summary>
        public class REPEAT_MONTH_DAYS : REPEAT
        {
            #region PROPERTIES
            /// <summary>
            /// A marker stored in Days that means the last day of the month, whatever the month's
            /// length.
            /// </summary>
            public static ushort LAST_DAY = ushort.MaxValue;
            /// <summary>
            /// Day numbers are compared with DateTime.Day, so a number larger than a month's length
            /// never matches in that month.
            /// </summary>
            HashSet<ushort> days;

            public HashSet<ushort> Days
            {
                get { return days; }
                set { days = value; }
            }
            #endregion
            #region METHODS
            /// <summary>
            /// Writes the number of day entries as four bytes, then each day as two bytes in
            /// HashSet enumeration order.
            /// </summary>
            public override byte[] Data
            {
                get
                {
                    List<byte> data = new List<byte>();
                    data.AddRange(base.Data);
                    data.AddRange(BitConverter.GetBytes(days.Count));
                    foreach (ushort day in days)
                    {
                        data.AddRange(BitConverter.GetBytes(day));
                    }
                    return data.ToArray();
                }
            }
            private void Init()
            {
                days = new HashSet<ushort>();
            }
            #endregion
            #region INSIDE METHODS
            /// <summary>
            /// Months are counted from Start's month, ignoring the day. Example: Start in January
            /// with Count 3 accepts January, April, July and October. The day must then be listed,
            /// or LAST_DAY must be listed and the date must be the last of its month: the 28th of a
            /// 28-day February passes, while the 28th of March does not.
            /// </summary>
            private bool inside(DateTime when)
            {
                if ((uint)(((when.Year - Start.Year) * 12) + when.Month - Start.Month) % Count != 0) return false;
                // Used only for the LAST_DAY test below.
                int currentMonthDays = DateTime.DaysInMonth(when.Year, when.Month);
                if (days.Contains((ushort)(when.Day))) return true;
                if (days.Contains(LAST_DAY) && when.Day == currentMonthDays) return true;
                return false;
            }
            public override bool InsideDay(DateTime when)
            {
                if (!inside(when)) return false;
                return base.InsideDay(when);
            }
            public override bool Inside(DateTime when)
            {
                if (!inside(when)) return false;
                return base.Inside(when);
            }
            #endregion
            #region NEXT METHOD
            /* See base class method, works fine with correct inside methods */
            #endregion
            #region BUILDER
            public REPEAT_MONTH_DAYS()
            {
                Init();
            }
            /// <summary>
            /// Init runs after the base constructor, so the set exists before any day value is
            /// added to it.
            /// </summary>
            public REPEAT_MONTH_DAYS(byte[] data) : base(data)
            {
                Init(); //AFTER BASE
                // As in REPEAT_WEEK, the length of the re-serialized base block gives the offset
                // of the day count.
                int index = base.Data.Length;
                int length = 0;
                int size = BitConverter.GetBytes(length).Length;
                if (data.Length < (index + size)) return;
                length = BitConverter.ToInt32(data, index);
                index += size;
                days.Clear();
                ushort day = 0;
                size = BitConverter.GetBytes(day).Length;
                // A stored count larger than the entries present stops at the first entry that
                // does not fit. Repeated day values collapse into one entry in the set.
                for (int i = 0; i < length; i++)
                {
                    if (data.Length < (index + size)) return;
                    day = BitConverter.ToUInt16(data, index);
                    index += size;
                    days.Add(day);
                }
            }
            #endregion
            #region TOSTRIG METHOD
            /// <summary>
            /// Example in English: "every: month on:1,15,last day of month " followed by the range
            /// text. Days appear in set order, which is not necessarily sorted.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rv = new StringBuilder();
                string separator = string.Empty;
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it"://ITALIAN
                        rv.Append("ogni:");
                        if (Count > 1)
                            rv.Append(" " + (Count).ToString() + " mesi");
                        else
                            rv.Append(" mese");
                        rv.Append(" il:");
                        separator = string.Empty;
                        foreach (ushort day in days)
                        {
                            rv.Append(separator);
                            if (day == LAST_DAY)
                                rv.Append("l'ultimo giorno del mese");
                            else
                                rv.Append(day.ToString());
                            if (separator.Equals(string.Empty)) separator = ",";
                        }
                        break;
                    default://DEFAULT ENGLISH
                        rv.Append("every:");
                        if (Count > 1)
                        {
                            rv.Append(" " + (Count).ToString() + " months");
                        }
                        else
                        {
                            rv.Append(" month");
                        }
                        rv.Append(" on:");
                        separator = string.Empty;
                        foreach (ushort day in days)
                        {
                            rv.Append(separator);
                            if (day == LAST_DAY)
                                rv.Append("last day of month");
                            else
                                rv.Append(day.ToString());
                            if (separator.Equals(string.Empty)) separator = ",";
                        }
                        break;
                }
                rv.Append(" ");
                rv.Append(base.ToString());
                return rv.ToString();
            }
            #endregion
        }
        #endregion
        #region REPEAT MONTH DAY
        /// <summary>
        /// Selects one weekday in every Count-th month, either every occurrence or one ordinal
        /// occurrence (first to fifth, or last). It relies on the base Next for the day-by-day
        /// search.
        /// </summary>
        public class REPEAT_MONTH_DAY : REPEAT
        {
            #region PROPERTIES
            /// <summary>
            /// Data stores these values as two-byte numbers, so their numbers must stay stable for
            /// stored rules to read back correctly.
            /// </summary>
            public enum DAY_MODE : ushort { EVERY = 0, FIRST = 1, SECOND = 2, THIRD = 3, FOURTH = 4, FIFTH = 5, LAST = 6 }
            private DAY_MODE mode;
            private DayOfWeek day;
            public DAY_MODE Mode
            {
                get { return mode; }
                set { mode = value; }
            }
            public DayOfWeek Day
            {
                get { return day; }
                set { day = value; }
            }
            #endregion
            #region METHODS
            /// <summary>
            /// After the base block come the two-byte mode and then the two-byte weekday, in the
            /// order the byte constructor reads them.
            /// </summary>
            public override byte[] Data
            {
                get
                {
                    List<byte> data = new List<byte>();
                    data.AddRange(base.Data);
                    data.AddRange(BitConverter.GetBytes((ushort)mode));
                    data.AddRange(BitConverter.GetBytes((ushort)day));
                    return data.ToArray();
                }
            }
            private void Init()
            {
                mode = DAY_MODE.EVERY;
                day = DayOfWeek.Monday;
            }
            #endregion
            #region INSIDE METHODS
            /// <summary>
            /// count becomes the ordinal of this weekday within its month. The walk includes the
            /// day itself because the cursor sits at midnight of that day, which is not after the
            /// moment. Example: in a month whose 1st is a Monday, Wednesday the 17th at 10:00 gives
            /// count 3 (the 3rd, 10th and 17th), so THIRD passes and SECOND fails.
            /// </summary>
            private bool inside(DateTime when)
            {
                if ((uint)(((when.Year - Start.Year) * 12) + when.Month - Start.Month) % Count != 0) return false;
                if (when.DayOfWeek != day) return false;
                int count = 0;
                DateTime cursor = new DateTime(when.Year,when.Month,1,0,0,0,0);
                while (cursor <= when)
                {
                    if (cursor.DayOfWeek == day) count++;
                    cursor = cursor.AddDays(1);
                }
                // EVERY, and any stored value outside the enum, has no case here, so it accepts
                // every occurrence of the weekday.
                switch (mode)
                {
                    case DAY_MODE.FIRST:
                        if (count != 1) return false;
                        break;
                    case DAY_MODE.SECOND:
                        if (count != 2) return false;
                        break;
                    case DAY_MODE.THIRD:
                        if (count != 3) return false;
                        break;
                    case DAY_MODE.FOURTH:
                        if (count != 4) return false;
                        break;
                    case DAY_MODE.FIFTH:
                        if (count != 5) return false;
                        break;
                    // LAST counts every occurrence in the month and passes only when this one is
                    // the final one. In the month above, Wednesday the 24th is the last one in a
                    // 30-day month, and the 31st is the last one in a 31-day month.
                    case DAY_MODE.LAST:
                        int totalCount = 0;
                        cursor = new DateTime(when.Year, when.Month, 1, 0, 0, 0, 0);
                        DateTime last = new DateTime(when.Year, when.Month, DateTime.DaysInMonth(when.Year, when.Month), 23, 59, 59, 999);
                        while (cursor <= last)
                        {
                            if (cursor.DayOfWeek == day) totalCount++;
                            cursor = cursor.AddDays(1);
                        }
                        if (totalCount != count) return false;
                        break;
                }
                return true;
            }
            public override bool InsideDay(DateTime when)
            {
                if (!inside(when)) return false;
                return base.InsideDay(when);
            }
            public override bool Inside(DateTime when)
            {
                if (!inside(when)) return false;
                return base.Inside(when);
            }
            #endregion
            /* FFWD TO NEXT DAY METHOD WILL YIELD TO CORRECT RESULTS */
            #region BUILDER
            public REPEAT_MONTH_DAY()
            {
                Init();
            }
            /// <summary>
            /// Reads the mode and then the weekday as two-byte values after the base block and
            /// casts them to their enums. A short array leaves EVERY and Monday in place.
            /// </summary>
            public REPEAT_MONTH_DAY(byte[] data) : base(data)
            {
                Init(); /* AFTER BASE */
                int index = base.Data.Length;
                ushort ushortLength = 0;
                int size = BitConverter.GetBytes(ushortLength).Length;
                if (data.Length < (index + size)) return;
                mode = (DAY_MODE)(BitConverter.ToUInt16(data, index));
                index += size;
                size = BitConverter.GetBytes(ushortLength).Length;
                if (data.Length < (index + size)) return;
                day = (DayOfWeek)(BitConverter.ToUInt16(data, index));
            }
            #endregion
            #region TOSTRIG METHOD
            /// <summary>
            /// In the Italian branch, ordinals are built from a stem plus an ending: "o" for every
            /// day except Sunday, which takes "a". So FIRST Sunday gives " prima Domenica" and
            /// FIRST Monday gives " primo Lunedì", with the day names carrying their own leading
            /// space. The English branch ends the pattern with AppendLine, so a line break
            /// separates it from the range text.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rv = new StringBuilder();
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it"://ITALIAN
                        rv.Append("ogni:");
                        if (Count > 1)
                            rv.Append(" " + (Count).ToString() + " mesi");
                        else
                            rv.Append(" mese");
                        if (mode == DAY_MODE.EVERY)
                            rv.Append(" ogni:");
                        else
                            rv.Append(" il:");
                        string dayOfWeek = day.ToString();
                        string finalChar = "o";
                        switch (day)
                        {
                            case DayOfWeek.Monday:
                                dayOfWeek = " Lunedì";
                                break;
                            case DayOfWeek.Tuesday:
                                dayOfWeek = " Martedì";
                                break;
                            case DayOfWeek.Wednesday:
                                dayOfWeek = " Mercoledì";
                                break;
                            case DayOfWeek.Thursday:
                                dayOfWeek = " Giovedì";
                                break;
                            case DayOfWeek.Friday:
                                dayOfWeek = " Venerdì";
                                break;
                            case DayOfWeek.Saturday:
                                dayOfWeek = " Sabato";
                                break;
                            case DayOfWeek.Sunday:
                                dayOfWeek = " Domenica";
                                finalChar = "a";
                                break;
                        }
                        switch (mode)
                        {
                            case DAY_MODE.EVERY:
                                rv.Append(dayOfWeek);
                                break;
                            case DAY_MODE.FIRST:
                                rv.Append(" prim"+finalChar+dayOfWeek);
                                break;
                            case DAY_MODE.SECOND:
                                rv.Append(" second" + finalChar + dayOfWeek);
                                break;
                            case DAY_MODE.THIRD:
                                rv.Append(" terz" + finalChar + dayOfWeek);
                                break;
                            case DAY_MODE.FOURTH:
                                rv.Append(" quart" + finalChar + dayOfWeek);
                                break;
                            case DAY_MODE.FIFTH:
                                rv.Append(" quint" + finalChar + dayOfWeek);
                                break;
                            case DAY_MODE.LAST:
                                rv.Append(" ultim" + finalChar + dayOfWeek);
                                break;
                        }
                        break;
                    default://DEFAULT ENGLISH
                        rv.Append("every:");
                        if (Count > 1)
                        {
                            rv.Append(" " + (Count).ToString() + " months");
                        }
                        else
                        {
                            rv.Append(" month");
                        }
                        rv.Append(" on:");
                        switch (mode)
                        {
                            case DAY_MODE.EVERY:
                                rv.AppendLine(day.ToString());
                                break;
                            case DAY_MODE.FIRST:
                                rv.AppendLine(" first " + day.ToString());
                                break;
                            case DAY_MODE.SECOND:
                                rv.AppendLine(" second " + day.ToString());
                                break;
                            case DAY_MODE.THIRD:
                                rv.AppendLine(" third " + day.ToString());
                                break;
                            case DAY_MODE.FOURTH:
                                rv.AppendLine(" fourth " + day.ToString());
                                break;
                            case DAY_MODE.FIFTH:
                                rv.AppendLine(" fifth " + day.ToString());
                                break;
                            case DAY_MODE.LAST:
                                rv.AppendLine(" last " + day.ToString());
                                break;
                        }
                        break;
                }
                rv.Append(" ");
                rv.Append(base.ToString());
                return rv.ToString();
            }
            #endregion
        }
        #endregion
        #region REPEAT YEAR DATE
        /// <summary>
        /// Matches a fixed day and month in every Count-th year, counted from Start's year. It
        /// relies on the base Next for the day-by-day search.
        /// </summary>
        public class REPEAT_YEAR_DATE : REPEAT
        {
            #region PROPERTIES
            private ushort day;
            private ushort month;

            public ushort Day
            {
                get { return day; }
                set { day = value; }
            }
            public ushort Month
            {
                get { return month; }
                set { month = value; }
            }
            #endregion
            #region METHODS
            public override byte[] Data
            {
                get
                {
                    List<byte> data = new List<byte>();
                    data.AddRange(base.Data);
                    data.AddRange(BitConverter.GetBytes(day));
                    data.AddRange(BitConverter.GetBytes(month));
                    return data.ToArray();
                }
            }
            private void Init()
            {
                day = 11;
                month = 08;
            }
            #endregion
            #region INSIDE METHODS
            /// <summary>
            /// Example: Count 2 accepts Start's year and every second year after it. Day and month
            /// must match exactly, so day 29 of month 2 passes only in leap years, and a pair that
            /// no month contains, such as day 31 of month 4, never passes.
            /// </summary>
            private bool inside(DateTime when)
            {
                // The int year difference and the uint Count are both widened to long here, so a
                // negative difference gives a negative remainder instead of wrapping; the base
                // window rejects such years anyway.
                if ((when.Year - Start.Year) % Count != 0) return false;
                if (when.Day != day ||
                   when.Month != month) return false;
                return true;
            }
            public override bool InsideDay(DateTime when)
            {
                if (!inside(when)) return false;
                return base.InsideDay(when);
            }
            public override bool Inside(DateTime when)
            {
                if (!inside(when)) return false;
                return base.Inside(when);
            }
            #endregion
            #region NEXT DAY METHOD
            /* The Base Repeat Method Seems to be OK */
            #endregion
            #region BUILDER
            public REPEAT_YEAR_DATE()
            {
                Init();
            }
            /// <summary>
            /// Reads the day and then the month as two-byte values after the base block, the order
            /// Data writes them. A short array keeps the Init values.
            /// </summary>
            public REPEAT_YEAR_DATE(byte[] data) : base(data)
            {
                Init(); /* AFTER BASE */
                int index = base.Data.Length;
                int size = BitConverter.GetBytes(day).Length;
                if (data.Length < (index + size)) return;
                day = BitConverter.ToUInt16(data, index);
                index += size;
                size = BitConverter.GetBytes(month).Length;
                if (data.Length < (index + size)) return;
                month = BitConverter.ToUInt16(data, index);
            }
            #endregion
            #region TOSTRIG METHOD
            /// <summary>
            /// Month names come from a switch on 1 to 12, and any other month writes only a line
            /// break. Example in English: "every: 2 years on: 25 of December", then a line break, a
            /// space and the range text.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rv = new StringBuilder();
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it"://ITALIAN
                        rv.Append("ogni:");
                        if (Count > 1)
                            rv.Append(" " + (Count).ToString() + " anni");
                        else
                            rv.Append(" anno");
                        rv.Append(" il:");
                        rv.Append(" " + day.ToString());
                        rv.Append(" di ");
                        switch (month)
                        {
                            case 1:
                                rv.AppendLine("Gennaio");
                                break;
                            case 2:
                                rv.AppendLine("Febbraio");
                                break;
                            case 3:
                                rv.AppendLine("Marzo");
                                break;
                            case 4:
                                rv.AppendLine("Aprile");
                                break;
                            case 5:
                                rv.AppendLine("Maggio");
                                break;
                            case 6:
                                rv.AppendLine("Giugno");
                                break;
                            case 7:
                                rv.AppendLine("Luglio");
                                break;
                            case 8:
                                rv.AppendLine("Agosto");
                                break;
                            case 9:
                                rv.AppendLine("Settembre");
                                break;
                            case 10:
                                rv.AppendLine("Ottobre");
                                break;
                            case 11:
                                rv.AppendLine("Novembre");
                                break;
                            case 12:
                                rv.AppendLine("Dicembre");
                                break;
                            default:
                                rv.AppendLine();
                                break;
                        }
                        break;
                    default://DEFAULT ENGLISH
                        rv.Append("every:");
                        if (Count > 1)
                        {
                            rv.Append(" " + (Count).ToString() + " years");
                        }
                        else
                        {
                            rv.Append(" year");
                        }
                        rv.Append(" on:");
                        rv.Append(" " + day.ToString());
                        rv.Append(" of ");
                        switch (month)
                        {
                            case 1:
                                rv.AppendLine("January");
                                break;
                            case 2:
                                rv.AppendLine("February");
                                break;
                            case 3:
                                rv.AppendLine("March");
                                break;
                            case 4:
                                rv.AppendLine("April");
                                break;
                            case 5:
                                rv.AppendLine("May");
                                break;
                            case 6:
                                rv.AppendLine("June");
                                break;
                            case 7:
                                rv.AppendLine("July");
                                break;
                            case 8:
                                rv.AppendLine("August");
                                break;
                            case 9:
                                rv.AppendLine("September");
                                break;
                            case 10:
                                rv.AppendLine("October");
                                break;
                            case 11:
                                rv.AppendLine("November");
                                break;
                            case 12:
                                rv.AppendLine("December");
                                break;
                            default:
                                rv.AppendLine();
                                break;
                        }
                        break;
                }
                rv.Append(" ");
                rv.Append(base.ToString());
                return rv.ToString();
            }
            #endregion
        }
        #endregion
        #region REPEAT YEAR DAY
        /// <summary>
        /// Matches one occurrence of a weekday in a fixed month of every Count-th year, using the
        /// same ordinal counting as REPEAT_MONTH_DAY. It relies on the base Next for the day-by-day
        /// search.
        /// </summary>
        public class REPEAT_YEAR_DAY : REPEAT
        {
            #region PROPERTIES
            public enum DAY_MODE : ushort
            { EVERY = 0, FIRST = 1, SECOND = 2, THIRD = 3, FOURTH = 4, FIFTH = 5, LAST = 6 }
            private ushort month;
            private DAY_MODE mode;
            private DayOfWeek day;
            public ushort Month
            {
                get { return month; }
                set { month = value; }
            }
            public DAY_MODE Mode
            {
                get { return mode; }
                set { mode = value; }
            }
            public DayOfWeek Day
            {
                get { return day; }
                set { day = value; }
            }
            #endregion
            #region METHODS
            /// <summary>
            /// The defaults take the current month and weekday at construction time, with FIRST, so
            /// two rules built on different days start with different values.
            /// </summary>
            private void Init()
            {
                month = (ushort)DateTime.Now.Month;
                mode = DAY_MODE.FIRST;
                day = DateTime.Now.DayOfWeek;
            }
            /// <summary>
            /// The base block is followed by the month, the mode and the weekday, each as two bytes
            /// in that order.
            /// </summary>
            public override byte[] Data
            {
                get
                {
                    List<byte> data = new List<byte>();
                    data.AddRange(base.Data);
                    data.AddRange(BitConverter.GetBytes(month));
                    data.AddRange(BitConverter.GetBytes((ushort)mode));
                    data.AddRange(BitConverter.GetBytes((ushort)day));
                    return data.ToArray();
                }
            }
            #endregion
            #region INSIDE METHODS
            /// <summary>
            /// Example: month 11, Thursday, FOURTH. In a November whose 1st is a Thursday, the 22nd
            /// gives count 4 (the 1st, 8th, 15th and 22nd) and passes, while the 29th gives count 5
            /// and fails.
            /// </summary>
            private bool inside(DateTime when)
            {
                if ((when.Year - Start.Year) % Count != 0) return false;
                if (when.Month != month) return false;
                if (when.DayOfWeek != day) return false;
                // Counts occurrences of the weekday from the 1st up to and including this date,
                // with the cursor at midnight as in REPEAT_MONTH_DAY.
                int count = 0;
                DateTime cursor = new DateTime(when.Year,when.Month,1,0,0,0,0);
                while (cursor <= when)
                {
                    if (cursor.DayOfWeek == day) count ++;
                    cursor = cursor.AddDays(1);
                }
                // EVERY has no case here, so it accepts every occurrence of the weekday.
                switch (mode)
                {
                    case DAY_MODE.FIRST:
                        if (count != 1) return false;
                        break;
                    case DAY_MODE.SECOND:
                        if (count != 2) return false;
                        break;
                    case DAY_MODE.THIRD:
                        if (count != 3) return false;
                        break;
                    case DAY_MODE.FOURTH:
                        if (count != 4) return false;
                        break;
                    case DAY_MODE.FIFTH:
                        if (count != 5) return false;
                        break;
                    case DAY_MODE.LAST:
                        // The last occurrence has no same weekday a week later in the month.
                        if (when.AddDays(7).Month == when.Month) return false;
                        break;
                }
                return true;
            }
            public override bool InsideDay(DateTime when)
            {
                if (!inside(when)) return false;
                return base.InsideDay(when);
            }
            public override bool Inside(DateTime when)
            {
                if (!inside(when)) return false;
                return base.Inside(when);
            }
            #endregion
            #region NEXT DAY METHOD
            /* The Base Repeat Method Seems to be OK */
            #endregion
            #region BUILDER
            public REPEAT_YEAR_DAY()
            {
                Init();
            }
            /// <summary>
            /// Reads the month, the mode and the weekday in the order Data writes them. Mode and
            /// weekday are cast from two-byte values without a range check, and a short array keeps
            /// the Init defaults for whatever is missing.
            /// </summary>
            public REPEAT_YEAR_DAY(byte[] data) : base(data)
            {
                Init(); /* AFTER BASE */
                int index = base.Data.Length;
                int size = BitConverter.GetBytes(month).Length;
                if (data.Length < (index + size)) return;
                month = BitConverter.ToUInt16(data, index);
                index += size;
                ushort ushortLength = 0;
                size = BitConverter.GetBytes(ushortLength).Length;
                if (data.Length < (index + size)) return;
                mode = (DAY_MODE)(BitConverter.ToUInt16(data, index));
                index += size;
                size = BitConverter.GetBytes(ushortLength).Length;
                if (data.Length < (index + size)) return;
                day = (DayOfWeek)(BitConverter.ToUInt16(data, index));
            }
            #endregion
            #region TOSTRIG METHOD
            /// <summary>
            /// English only, and unlike the other rules the range text comes first. Example: Count
            /// 1, FIRST Monday and month 3 give the ranges, "every:1 year", a line break,
            /// "every:first Monday of  March" and a final line break.
            /// </summary>
            public override string ToString()
            {
                StringBuilder rv = new StringBuilder(base.ToString());
                rv.Append("every:");
                rv.Append(Count.ToString());
                rv.AppendLine(" year");
                rv.Append("every:");
                switch (mode)
                {
                    case DAY_MODE.EVERY:
                        rv.Append(day.ToString());
                        break;
                    case DAY_MODE.FIRST:
                        rv.Append("first " + day.ToString());
                        break;
                    case DAY_MODE.SECOND:
                        rv.Append("second " + day.ToString());
                        break;
                    case DAY_MODE.THIRD:
                        rv.Append("third " + day.ToString());
                        break;
                    case DAY_MODE.FOURTH:
                        rv.Append("fourth " + day.ToString());
                        break;
                    case DAY_MODE.FIFTH:
                        rv.Append("fifth " + day.ToString());
                        break;
                    case DAY_MODE.LAST:
                        rv.Append("last " + day.ToString());
                        break;
                }
                rv.Append(" of ");
                switch (month)
                {
                    case 1:
                        rv.AppendLine(" January");
                        break;
                    case 2:
                        rv.AppendLine(" February");
                        break;
                    case 3:
                        rv.AppendLine(" March");
                        break;
                    case 4:
                        rv.AppendLine(" April");
                        break;
                    case 5:
                        rv.AppendLine(" May");
                        break;
                    case 6:
                        rv.AppendLine(" June");
                        break;
                    case 7:
                        rv.AppendLine(" July");
                        break;
                    case 8:
                        rv.AppendLine(" August");
                        break;
                    case 9:
                        rv.AppendLine(" September");
                        break;
                    case 10:
                        rv.AppendLine(" October");
                        break;
                    case 11:
                        rv.AppendLine(" November");
                        break;
                    case 12:
                        rv.AppendLine(" December");
                        break;
                    default:
                        rv.AppendLine();
                        break;
                }
                return rv.ToString();
            }
            #endregion
        }
        #endregion
    }
}
