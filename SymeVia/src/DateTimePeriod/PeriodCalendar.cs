/*
 * Models time windows and answers whether a moment falls inside one. Three window kinds share the
 * DateTimePeriod base: a weekday with a time-of-day range, a time-of-day range that applies to
 * every day, and an absolute range between two date-times. PeriodCalendar keeps a mixed list of
 * them: Add rejects some duplicates and Inside tests the present moment. GetStrips expands all
 * windows over a date range into a sorted list of merged absolute spans that IsInsideStrips can
 * scan. The list is saved to and loaded from one XML file through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Resources;

namespace DateTimePeriod
{
    /// <summary>
    /// Each window answers Inside for a given moment and carries a free-text Note. When locRM is
    /// set, ToString takes localised words from it; otherwise it uses built-in Italian text.
    /// </summary>
    public abstract class DateTimePeriod
    {
        public string Note;
        /// <summary>
        /// XmlSerializer does not write this protected field, so windows read back by
        /// PeriodCalendar.Load have it null and print the Italian fallback.
        /// </summary>
        protected ResourceManager locRM;
        public abstract bool Inside(DateTime Now);
        public DateTimePeriod()
        {
            Note = "";
            locRM = null;
        }
        public DateTimePeriod(ResourceManager locRM) {
            Note = "";
            this.locRM = locRM;
        }
        /// <summary>
        /// Tests against the local clock.
        /// </summary>
        public bool Inside()
        {
            return Inside(DateTime.Now);
        }
    }
    /// <summary>
    /// A window on one day of the week. Inside and CompareTo use only the time-of-day parts of From
    /// and To; the date part is never read.
    /// </summary>
    [XmlRoot("DateTimePeriodWeekDay", Namespace = "", IsNullable = false)]
    public class DateTimePeriodWeekDay : DateTimePeriod, IComparable<DateTimePeriodWeekDay>
    {
        [XmlElement("DayOfWeek")]
        public DayOfWeek Day;
        [XmlElement("From")]
        public DateTime From;
        [XmlElement("To")]
        public DateTime To;
        /// <summary>
        /// The default window covers the whole day, 00:00:00 to 23:59:59, on a fixed date whose day
        /// part is ignored.
        /// </summary>
        public DateTimePeriodWeekDay()
        {
            Day = DayOfWeek.Sunday;
            From = new DateTime(1966, 08, 11, 00, 00, 00);
            To = new DateTime(1966, 08, 11, 23, 59, 59);
        }
        public DateTimePeriodWeekDay(DayOfWeek Day)
        {
            this.Day = Day;
            From = new DateTime(1966, 08, 11, 00, 00, 00);
            To = new DateTime(1966, 08, 11, 23, 59, 59);
        }
        public DateTimePeriodWeekDay(DayOfWeek Day, string Note)
        {
            this.Day = Day;
            From = new DateTime(1966, 08, 11, 00, 00, 00);
            To = new DateTime(1966, 08, 11, 23, 59, 59);
            this.Note = Note;
        }
        public DateTimePeriodWeekDay(DayOfWeek Day, DateTime From, DateTime To, string Note)
        {
            this.Day = Day;
            this.From = From;
            this.To = To;
            this.Note = Note;
        }
        public DateTimePeriodWeekDay(ResourceManager locRM) : base(locRM) {
            Day = DayOfWeek.Sunday;
            From = new DateTime(1966, 08, 11, 00, 00, 00);
            To = new DateTime(1966, 08, 11, 23, 59, 59);
        }
        public DateTimePeriodWeekDay(DayOfWeek Day, ResourceManager locRM) : base(locRM) {
            this.Day = Day;
            From = new DateTime(1966, 08, 11, 00, 00, 00);
            To = new DateTime(1966, 08, 11, 23, 59, 59);
        }
        public DateTimePeriodWeekDay(DayOfWeek Day, string Note, ResourceManager locRM) : base(locRM) {
            this.Day = Day;
            From = new DateTime(1966, 08, 11, 00, 00, 00);
            To = new DateTime(1966, 08, 11, 23, 59, 59);
            this.Note = Note;
        }
        public DateTimePeriodWeekDay(DayOfWeek Day, DateTime From, DateTime To, string Note, ResourceManager locRM) : base(locRM) {
            this.Day = Day;
            this.From = From;
            this.To = To;
            this.Note = Note;
        }
        /// <summary>
        /// Builds "every &lt;day&gt; [from &lt;time&gt; to &lt;time&gt;] &gt; Note", leaving out
        /// the times when the window spans the whole day.
        /// </summary>
        public override string ToString()
        {
            string Giorni = "";
            switch (Day)
            {
                case DayOfWeek.Monday:
                    if(locRM != null)
                        Giorni = locRM.GetString("strPCMonday");
                    else
                        Giorni = "Lunedì";
                    break;
                case DayOfWeek.Tuesday:
                    if (locRM != null)
                    Giorni = locRM.GetString("strPCTuesday");
                    else
                        Giorni = "Martedì";
                    break;
                case DayOfWeek.Wednesday:
                    if (locRM != null)
                    Giorni = locRM.GetString("strPCWednesday");
                    else
                        Giorni = "Mercoledì";
                    break;
                case DayOfWeek.Thursday:
                    if (locRM != null)
                    Giorni = locRM.GetString("strPCThursday");
                    else
                        Giorni = "Giovedì";
                    break;
                case DayOfWeek.Friday:
                    if (locRM != null)
                    Giorni = locRM.GetString("strPCFriday");
                    else
                        Giorni = "Venerdi'";
                    break;
                case DayOfWeek.Saturday:
                    if (locRM != null)
                    Giorni = locRM.GetString("strPCSaturday");
                    else
                        Giorni = "Sabato";
                    break;
                case DayOfWeek.Sunday:
                    if (locRM != null)
                    Giorni = locRM.GetString("strPCSunday");
                    else
                        Giorni = "Domenica";
                    break;
            }
            if (locRM != null) {
                // The hour+minute+second sums detect a whole-day window. A sum of 0 is reached
                // only by 00:00:00, and 141 only by 23:59:59 (23+59+59, the largest possible sum);
                // any other range prints its times.
                if (
                    From.Hour + From.Minute + From.Second == 0 &&
                    To.Hour + To.Minute + To.Second == 141
                    )
                    return locRM.GetString("strPCEvery") + " " + Giorni + " > " + Note;
                else
                    return locRM.GetString("strPCEvery") + " " + Giorni + " " + locRM.GetString("strPCFrom") + " " + From.TimeOfDay.ToString() + " " + locRM.GetString("strPCTo") + " " + To.TimeOfDay.ToString() + " > " + Note;
            } else {
                if (
                    From.Hour + From.Minute + From.Second == 0 &&
                    To.Hour + To.Minute + To.Second == 141
                    )
                    return "Ogni " + Giorni + " > " + Note;
                else
                    return "Ogni " + Giorni + " Dalle " + From.TimeOfDay.ToString() + " Alle " + To.TimeOfDay.ToString() + " > " + Note;
            }
        }
        /// <summary>
        /// Matches the weekday, then compares Now with From and To placed on Now's date. Both
        /// bounds are inclusive, but only whole seconds of the bounds count, so 23:59:59.5 lies
        /// outside a 23:59:59 end.
        /// </summary>
        public override bool Inside(DateTime Now)
        {
            if (Now.DayOfWeek != Day)
                return false;
            if (Now < new DateTime(Now.Year, Now.Month, Now.Day, From.Hour, From.Minute, From.Second))
                return false;
            if (Now > new DateTime(Now.Year, Now.Month, Now.Day, To.Hour, To.Minute, To.Second))
                return false;
            return true;
        }
        /// <summary>
        /// Sorts by weekday first, Sunday being 0 in DayOfWeek, then by start time in seconds since
        /// midnight: 08:00 gives 28800 and 09:30 gives 34200. The end time plays no part, so two
        /// windows on the same day with the same start compare as equal.
        /// </summary>
        public int CompareTo(DateTimePeriodWeekDay other)
        {
            if (other.Day != Day)
                return Day.CompareTo(other.Day);
            int thisHms = From.Hour * 3600 + From.Minute * 60 + From.Second;
            int otherHms = other.From.Hour * 3600 + other.From.Minute * 60 + other.From.Second;
            return thisHms.CompareTo(otherHms);
        }
    }

    /// <summary>
    /// A time-of-day range that repeats every day. From and To keep a date, but only their time of
    /// day is used.
    /// </summary>
    [XmlRoot("DateTimePeriodTimeSpan", Namespace = "", IsNullable = false)]
    public class DateTimePeriodTimeSpan : DateTimePeriod, IComparable<DateTimePeriodTimeSpan>
    {
        [XmlElement("From")]
        public DateTime From;
        [XmlElement("To")]
        public DateTime To;
        /// <summary>
        /// From and To both take the current time with milliseconds dropped, giving a zero-length
        /// window.
        /// </summary>
        public DateTimePeriodTimeSpan()
        {
            From = new DateTime(
                DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second
                );
            To = new DateTime(
                DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second
                );
        }
        public DateTimePeriodTimeSpan(DateTime From, DateTime To)
        {
            // Rebuilding from the components drops anything below whole seconds and sets Kind to
            // Unspecified.
            this.From = new DateTime(
                From.Year,
                From.Month,
                From.Day,
                From.Hour,
                From.Minute,
                From.Second
                );
            this.To = new DateTime(
                To.Year,
                To.Month,
                To.Day,
                To.Hour,
                To.Minute,
                To.Second
                );
        }
        public DateTimePeriodTimeSpan(DateTime From, DateTime To, string Note)
        {
            this.From = new DateTime(
                From.Year,
                From.Month,
                From.Day,
                From.Hour,
                From.Minute,
                From.Second
                );
            this.To = new DateTime(
                To.Year,
                To.Month,
                To.Day,
                To.Hour,
                To.Minute,
                To.Second
                );
            this.Note = Note;
        }
        public DateTimePeriodTimeSpan(ResourceManager locRM) : base(locRM) {
            From = new DateTime(
                DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second
                );
            To = new DateTime(
                DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second
                );
        }
        public DateTimePeriodTimeSpan(DateTime From, DateTime To, ResourceManager locRM) : base(locRM) {
            this.From = new DateTime(
                From.Year,
                From.Month,
                From.Day,
                From.Hour,
                From.Minute,
                From.Second
                );
            this.To = new DateTime(
                To.Year,
                To.Month,
                To.Day,
                To.Hour,
                To.Minute,
                To.Second
                );
        }
        public DateTimePeriodTimeSpan(DateTime From, DateTime To, string Note, ResourceManager locRM) : base(locRM) {
            this.From = new DateTime(
                From.Year,
                From.Month,
                From.Day,
                From.Hour,
                From.Minute,
                From.Second
                );
            this.To = new DateTime(
                To.Year,
                To.Month,
                To.Day,
                To.Hour,
                To.Minute,
                To.Second
                );
            this.Note = Note;
        }

        public override string ToString()
        {
            if (locRM != null)
                return locRM.GetString("strPCFrom") + " " + From.TimeOfDay.ToString() + " " + locRM.GetString("strPCTo") + " " + To.TimeOfDay.ToString() + " > " + Note;
            else
                return "Dalle " + From.TimeOfDay.ToString() + " Alle " + To.TimeOfDay.ToString() + " > " + Note;
        }
        /// <summary>
        /// Inclusive at both ends and based on TimeOfDay alone. A range whose From is later than
        /// its To, such as 22:00 to 06:00, matches no time at all.
        /// </summary>
        public override bool Inside(DateTime Now)
        {
            if (Now.TimeOfDay >= From.TimeOfDay && Now.TimeOfDay <= To.TimeOfDay)
                return true;
            return false;
        }
        /// <summary>
        /// Orders by start time in seconds since midnight, ignoring the date parts and the end.
        /// </summary>
        public int CompareTo(DateTimePeriodTimeSpan other)
        {
            int thisHms = From.Hour * 3600 + From.Minute * 60 + From.Second;
            int otherHms = other.From.Hour * 3600 + other.From.Minute * 60 + other.From.Second;
            return thisHms.CompareTo(otherHms);
        }
    }

    /// <summary>
    /// An absolute range between two full date-times.
    /// </summary>
    [XmlRoot("DateTimePeriodDateTimeSpan", Namespace = "", IsNullable = false)]
    public class DateTimePeriodDateTimeSpan : DateTimePeriod, IComparable<DateTimePeriodDateTimeSpan>
    {
        [XmlElement("From")]
        public DateTime From;
        [XmlElement("To")]
        public DateTime To;
        /// <summary>
        /// The default is a zero-length range at the moment of construction.
        /// </summary>
        public DateTimePeriodDateTimeSpan()
        {
            From = DateTime.Now;
            To = DateTime.Now;
        }
        public DateTimePeriodDateTimeSpan(DateTime From, DateTime To)
        {
            this.From = From;
            this.To = To;
        }
        public DateTimePeriodDateTimeSpan(DateTime From, DateTime To, string Note)
        {
            this.From = From;
            this.To = To;
            this.Note = Note;
        }
        public DateTimePeriodDateTimeSpan(ResourceManager locRM) : base(locRM) {
            From = DateTime.Now;
            To = DateTime.Now;
        }
        public DateTimePeriodDateTimeSpan(DateTime From, DateTime To, ResourceManager locRM) : base(locRM) {
            this.From = From;
            this.To = To;
        }
        public DateTimePeriodDateTimeSpan(DateTime From, DateTime To, string Note, ResourceManager locRM) : base(locRM) {
            this.From = From;
            this.To = To;
            this.Note = Note;
        }
    public override string ToString()
        {
            if (locRM != null)
                return locRM.GetString("strPCFrom") + " " + From.ToString() + " " + locRM.GetString("strPCTo") + " " + To.ToString() + " > " + Note;
            else
                return "Dal " + From.ToString() + " Al " + To.ToString() + " > " + Note;
        }
        /// <summary>
        /// Unlike the other two kinds, both ends are exclusive here: a moment equal to From or To
        /// is outside.
        /// </summary>
        public override bool Inside(DateTime Now)
        {
            if (Now > From && Now < To)
                return true;
            return false;
        }
        /// <summary>
        /// Orders by start date-time; GetStrips relies on this ordering when it sorts its result.
        /// </summary>
        public int CompareTo(DateTimePeriodDateTimeSpan other)
        {
            return From.CompareTo(other.From);
        }
    }

    /// <summary>
    /// Holds windows of all three kinds in one list, in the order they were added or loaded.
    /// </summary>
    [XmlRoot("PeriodCalendar", Namespace = "", IsNullable = false)]
    public class PeriodCalendar
    {
        public List<DateTimePeriod> Periods;
        public PeriodCalendar()
        {
            Periods = new List<DateTimePeriod>();
        }
        /// <summary>
        /// Expects Strips sorted by From and non-overlapping, as GetStrips returns them. It returns
        /// false at the first strip starting after When, and true at the first strip ending at or
        /// after When. Both ends count as inside, and an empty list gives false.
        /// </summary>
        public static bool IsInsideStrips(DateTime When, List<DateTimePeriodDateTimeSpan> Strips)
        {
            for (int Inx = 0; Inx < Strips.Count; Inx++)
            {
                if (Strips[Inx].From > When)
                    return false;
                if (When <= Strips[Inx].To)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Turns every window into absolute spans clipped to From..To, then sorts and merges them.
        /// Absolute ranges are clipped directly, weekday windows are placed on each matching day,
        /// and daily ranges on every day. Spans that overlap or nearly touch are then joined.
        /// </summary>
        public List<DateTimePeriodDateTimeSpan> GetStrips(DateTime From, DateTime To, ResourceManager locRM)
        {
            List<DateTimePeriodDateTimeSpan> result = new List<DateTimePeriodDateTimeSpan>();
            foreach (DateTimePeriod period in Periods)
            {
                if (period is DateTimePeriodDateTimeSpan)
                {
                    // Only ranges that overlap the request are kept, and each end is clamped to
                    // the request bounds.
                    if (((DateTimePeriodDateTimeSpan)period).To >= From &&
                        ((DateTimePeriodDateTimeSpan)period).From <= To
                        )
                    {
                        DateTime s1 = new DateTime(((DateTimePeriodDateTimeSpan)period).From.Ticks);
                        if (((DateTimePeriodDateTimeSpan)period).From < From)
                            s1 = new DateTime(From.Ticks);
                        DateTime e1 = new DateTime(((DateTimePeriodDateTimeSpan)period).To.Ticks);
                        if (((DateTimePeriodDateTimeSpan)period).To > To)
                            e1 = new DateTime(To.Ticks);
                        result.Add(new DateTimePeriodDateTimeSpan(
                            s1,
                            e1,
                            ((DateTimePeriodDateTimeSpan)period).Note,
                            locRM
                            )
                            );
                    }
                }
                if (period is DateTimePeriodWeekDay)
                {
                    // et is From on the first pass and midnight of each following day afterwards,
                    // so no span on the first day can start before From.
                    for (DateTime et = new DateTime(
                        From.Year, From.Month, From.Day,
                        From.Hour, From.Minute, From.Second
                        );
                        et < To;
                        et = new DateTime(et.Year, et.Month, et.Day, 0, 0, 0).AddDays(1)
                        )
                    {
                        if (et > To)    // it hopefully never happen...
                            et = To;
                        if (et.DayOfWeek == ((DateTimePeriodWeekDay)period).Day)
                        {
                            DateTime s2 = new DateTime(
                                et.Year,
                                et.Month,
                                et.Day,
                                ((DateTimePeriodWeekDay)period).From.Hour,
                                ((DateTimePeriodWeekDay)period).From.Minute,
                                ((DateTimePeriodWeekDay)period).From.Second
                                );
                            // Only on the first day can the window start fall before et; clamping
                            // moves it to From.
                            if (s2 < et)
                                s2 = et;
                            DateTime e2 = new DateTime(
                                et.Year,
                                et.Month,
                                et.Day,
                                ((DateTimePeriodWeekDay)period).To.Hour,
                                ((DateTimePeriodWeekDay)period).To.Minute,
                                ((DateTimePeriodWeekDay)period).To.Second
                                );
                            // An end not after et means the window is already over on that day,
                            // e.g. a window ending at 10:00 when From is 14:00 on the first day.
                            if (e2 > et)
                            {
                                // Clipping uses To's time of day on et's date, which equals To
                                // when et falls on To's day.
                                if (e2 > To)
                                    e2 = new DateTime(
                                        et.Year,
                                        et.Month,
                                        et.Day,
                                        To.Hour,
                                        To.Minute,
                                        To.Second
                                        );
                                // Clipping can leave an empty or inverted span, which is dropped.
                                if (e2 > s2)
                                    result.Add(new DateTimePeriodDateTimeSpan(
                                        s2, e2,
                                        ((DateTimePeriodWeekDay)period).Note,
                                        locRM
                                        )
                                        );
                            }
                        }
                    }
                }
            }
            // Walks the days as for weekday windows: ds is From first, then each later midnight.
            // The comma-separated step first truncates ds to midnight and then adds a day.
            for (DateTime ds = From;
                ds < To;
                ds = new DateTime(ds.Year, ds.Month, ds.Day, 0, 0, 0),
                ds = ds.AddDays(1)
                )
            {
                foreach (DateTimePeriod period in Periods)
                {
                    if (period is DateTimePeriodTimeSpan)
                    {
                        // TOD is the seconds since midnight of ds, taken from the fractional part
                        // of its OLE Automation date, and the period's To is converted the same
                        // way. A day is skipped when ds already lies after the daily end; since
                        // later days start at midnight, this happens only on the first day.
                        double TOD = ds.ToOADate();
                        TOD = TOD * 86400.0;
                        TOD = TOD % 86400.0;
                        if (TOD > ((DateTimePeriodTimeSpan)period).To.ToOADate() * 86400.0 % 86400.0)
                            continue;
                        DateTime s = new DateTime(
                            ds.Year,
                            ds.Month,
                            ds.Day,
                            ((DateTimePeriodTimeSpan)period).From.Hour,
                            ((DateTimePeriodTimeSpan)period).From.Minute,
                            ((DateTimePeriodTimeSpan)period).From.Second
                            );
                        // A daily start past To belongs to the last, partial day and adds nothing.
                        if (s > To)
                            continue;
                        // ds can exceed the daily start only on the first day, where ds equals
                        // From, so the span then starts at From.
                        if (ds > s)
                            s = new DateTime(From.Ticks);
                        DateTime e = new DateTime(
                            ds.Year,
                            ds.Month,
                            ds.Day,
                            ((DateTimePeriodTimeSpan)period).To.Hour,
                            ((DateTimePeriodTimeSpan)period).To.Minute,
                            ((DateTimePeriodTimeSpan)period).To.Second
                            );
                        // Unlike the weekday case, the end is clamped to To itself rather than to
                        // To's time of day on ds's date.
                        if (e > To)
                            e = new DateTime(To.Ticks);
                        result.Add(new DateTimePeriodDateTimeSpan(s, e, period.Note, locRM));
                    }
                }
            }
            // Merges the spans after sorting them by From. A span whose gap from the previous one
            // exceeds one second stays separate. A span ending within the previous one is dropped;
            // otherwise the previous end is extended and the next span removed. Example:
            // 08:00–10:00 and 10:00:01–12:00 merge into 08:00–12:00, but a second start of
            // 10:00:02 keeps them apart.
            if(result.Count > 1)
            {
                result.Sort();
                int Inx = 1;
                while(Inx < result.Count)
                {
                    // Inx advances only when the current pair stays separate. After a removal, the
                    // same index is checked against its new neighbour.
                    if (result[Inx - 1].To.AddSeconds(1) < result[Inx].From)
                        Inx++;
                    else if (result[Inx].To <= result[Inx - 1].To)
                        result.RemoveAt(Inx);
                    else
                    {
                        // The merged span is the earlier object, changed in place. It is one of
                        // the spans created in this method, not a window held in Periods.
                        result[Inx - 1].To = new DateTime(
                            result[Inx].To.Ticks
                            );
                        result.RemoveAt(Inx);
                    }
                }
            }
            return result;

        }
        /// <summary>
        /// Returns false and leaves Periods unchanged when the new window is rejected. That happens
        /// for a second weekday window on the same day, or for a daily or absolute range lying
        /// strictly inside an existing one of the same kind. Because the comparisons are strict,
        /// identical ranges, ranges sharing a bound and ranges that only overlap are all accepted.
        /// </summary>
        public bool Add(DateTimePeriod DTP)
        {
            if (DTP is DateTimePeriodWeekDay)
            {
                foreach (DateTimePeriod period in Periods)
                    if (period is DateTimePeriodWeekDay && ((DateTimePeriodWeekDay)period).Day == ((DateTimePeriodWeekDay)DTP).Day)
                        return false;
            }
            if (DTP is DateTimePeriodTimeSpan)
            {
                foreach (DateTimePeriod period in Periods)
                    if (period is DateTimePeriodTimeSpan)
                        if (((DateTimePeriodTimeSpan)DTP).From.TimeOfDay > ((DateTimePeriodTimeSpan)period).From.TimeOfDay &&
                            ((DateTimePeriodTimeSpan)DTP).To.TimeOfDay < ((DateTimePeriodTimeSpan)period).To.TimeOfDay
                            )
                        return false;
            }
            if (DTP is DateTimePeriodDateTimeSpan)
            {
                foreach (DateTimePeriod period in Periods)
                    if (period is DateTimePeriodDateTimeSpan)
                        if (((DateTimePeriodDateTimeSpan)DTP).From > ((DateTimePeriodDateTimeSpan)period).From &&
                            ((DateTimePeriodDateTimeSpan)DTP).To < ((DateTimePeriodDateTimeSpan)period).To
                            )
                        return false;
            }
            Periods.Add(DTP);
            return true;
        }
        /// <summary>
        /// True when any window contains the current local time; an empty calendar gives false.
        /// </summary>
        public bool Inside()
        {
            foreach (DateTimePeriod period in Periods)
                if (period.Inside())
                    return true;
            return false;
        }
        /// <summary>
        /// Save and Load keep the periods in this one file of the folder; the serializer is told
        /// the three window kinds that Periods may hold.
        /// </summary>
        const string FILE_NAME = "PeriodCalendar.xml";
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<DateTimePeriod>),
            new Type[] { typeof(DateTimePeriodWeekDay), typeof(DateTimePeriodTimeSpan), typeof(DateTimePeriodDateTimeSpan) });
        /// <summary>
        /// On any failure, such as a missing file, the error is printed, false is returned and
        /// Periods keeps its previous list. On success, the loaded list replaces it.
        /// </summary>
        public bool Load(string Dir)
        {
            try
            {
                using (FileStream file = File.OpenRead(Path.Combine(Dir, FILE_NAME)))
                    Periods = (List<DateTimePeriod>)serializer.Deserialize(file);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// File.Create overwrites any existing file, and the whole Periods list is written each
        /// time.
        /// </summary>
        public bool Save(string Dir)
        {
            try
            {
                using (FileStream file = File.Create(Path.Combine(Dir, FILE_NAME)))
                    serializer.Serialize(file, Periods);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }
    }

}
