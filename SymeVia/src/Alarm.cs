/*
 * Represents an entry in the alarm report, tagged with a TYPE, a BRANCH and FRIDGE source, free
 * text and a time. TypeToString turns a TYPE into display text, using the ResourceManager when one
 * is present and built-in Italian strings otherwise. Sorting is either by time ascending through
 * IComparable or by the nested AlarmComparer, which routes each comparison to the CompareTo
 * overload selected by its WhichComparison property.
 */
using System;
using System.Collections.Generic;
using System.Resources;

namespace SymeVia
{
    /// Implementa un allarme per il report degli allarmi
    public class Alarm : IComparable<Alarm>
    {
        public enum TYPE
        {
            NONE,
            DATABASE_ERROR,
            RECEIVER_NO_DATA,
            NODE_NO_DATA,
            NODE_BATTERY_LOW,
            NODE_NO_EXT_POWER,
            SENSOR_T_ABOVE_MAX,
            SENSOR_T_BELOW_MIN,
            SENSOR_T_OUT_OF_RANGE,
            SENSOR_H_ABOVE_MAX,
            SENSOR_H_BELOW_MIN,
            SENSOR_H_OUT_OF_RANGE,
            OUTMKT,
            SENSOR_P_ABOVE_MAX,
            SENSOR_P_BELOW_MIN,
            SENSOR_P_OUT_OF_RANGE,
        }

        public TYPE Type;
        public BRANCH B;
        public FRIDGE F;
        public String Text;
        public DateTime When;
        /// <summary>
        /// Localization source; may be null, in which case ToString falls back to the built-in
        /// Italian text.
        /// </summary>
        ResourceManager locRM;

        /// <summary>
        /// Starts as an empty NONE alarm with no source, stamped with the current local time.
        /// </summary>
        public Alarm(ResourceManager locRM)
        {
            this.locRM = locRM;
            Type = TYPE.NONE;
            B = null;
            F = null;
            Text = "";
            When = DateTime.Now;
        }
        /// <summary>
        /// Each known TYPE maps to one resource key; a null locRM selects the hard-coded Italian
        /// string instead. NONE and any unlisted value reach the default branch and yield an empty
        /// string, so ToString of a freshly constructed alarm is empty.
        /// </summary>
        public static string TypeToString(TYPE type, ResourceManager locRM)
        {
            switch (type)
            {
                case TYPE.DATABASE_ERROR:
                    if (locRM != null) return locRM.GetString("strAlarmDatabase");
                    else return "Connessione database assente";
                case TYPE.RECEIVER_NO_DATA:
                    if (locRM != null) return locRM.GetString("strAlarmNoDataInTime");
                    else return "Nessun Dato Entro Il Tempo Previsto";
                case TYPE.NODE_NO_DATA:
                    if (locRM != null) return locRM.GetString("strAlarmNoData");
                    else return "Nessun Dato Presente";
                case TYPE.NODE_BATTERY_LOW:
                    if (locRM != null) return locRM.GetString("strAlarmBatteryLow");
                    else return "Batteria bassa";
                case TYPE.NODE_NO_EXT_POWER:
                    if (locRM != null) return locRM.GetString("strAlarmNoExtPower");
                    else return "Alimentazione esterna assente";
		        case TYPE.SENSOR_T_ABOVE_MAX:
                    if (locRM != null) return locRM.GetString("strAlarmOverAbsMax");
                    else return "Temperatura Sopra La Soglia Massima";
                case TYPE.SENSOR_T_BELOW_MIN:
                    if (locRM != null) return locRM.GetString("strAlarmAboveAbsMin");
                    else return "Temperatura Sotto La Soglia Minima";
                case TYPE.SENSOR_T_OUT_OF_RANGE:
                    if (locRM != null) return locRM.GetString("strAlarmOutRange");
                    else return "Temperature Fuori Dalle Soglie";
                case TYPE.SENSOR_H_ABOVE_MAX:
                    if (locRM != null) return locRM.GetString("strHAlarmOverAbsMax");
                    else return "Umidità Sopra La Soglia Massima";
                case TYPE.SENSOR_H_BELOW_MIN:
                    if (locRM != null) return locRM.GetString("strHAlarmAboveAbsMin");
                    else return "Umidità Sotto La Soglia Minima";
                case TYPE.SENSOR_H_OUT_OF_RANGE:
                    if (locRM != null) return locRM.GetString("strHAlarmOutRange");
                    else return "Umidità Fuori Dalle Soglie";
                case TYPE.OUTMKT:
                    if (locRM != null) return locRM.GetString("strAlarmMKT");
                    else return "MKT fuori soglie";
    		    case TYPE.SENSOR_P_ABOVE_MAX:
                    if (locRM != null) return locRM.GetString("strPAlarmAboveMax");
                    else return "Pressione Differenziale Sopra La Soglia Massima";
                case TYPE.SENSOR_P_BELOW_MIN:
                    if (locRM != null) return locRM.GetString("strPAlarmBelowMin");
                    else return "Pressione Differenziale Sotto La Soglia Minima";
                case TYPE.SENSOR_P_OUT_OF_RANGE:
                    if (locRM != null) return locRM.GetString("strPAlarmOutRange");
                    else return "Pressione Differenziale Fuori Dalle Soglie";
                default:
                    return String.Empty;
            }
        }
        public override string ToString()
        {
            return (TypeToString(Type, locRM));
        }
        public static AlarmComparer GetComparer()
        {
            return new AlarmComparer();
        }
        /// <summary>
        /// Natural order: oldest first, by When alone.
        /// </summary>
        public int CompareTo(Alarm ai)
        {
            return When.CompareTo(ai.When);
        }
        /// <summary>
        /// Ordering used by AlarmComparer. The When case compares the other alarm against this one,
        /// so it sorts newest first, the reverse of the natural order; Type follows the enum's
        /// declaration order.
        /// </summary>
        public int CompareTo(Alarm ai, AlarmComparer.ComparisonType which)
        {
            string bf, aif;
            switch (which)
            {
                case AlarmComparer.ComparisonType.When:
                    return (ai.When.CompareTo(When));
                case AlarmComparer.ComparisonType.Type:
                    return (Type.CompareTo(ai.Type));
                // Orders by branch name then fridge name joined into one string, so both alarms
                // must have B and F set. Joining drops the boundary: names "AB" with "C" and "A"
                // with "BC" both give "ABC".
                case AlarmComparer.ComparisonType.Source:
                    bf = B.Name + F.Name;
                    aif = ai.B.Name + ai.F.Name;
                    return bf.CompareTo(aif);
                // Any other value treats the alarms as equal.
                default:
                    return (0);
            }
        }
        /// <summary>
        /// Comparer for List.Sort and similar; set WhichComparison before sorting. Its field starts
        /// at When, the enum's zero value, so an untouched comparer sorts newest first.
        /// </summary>
        public class AlarmComparer : IComparer<Alarm>
        {
            public enum ComparisonType { When = 0, Type, Source };
            ComparisonType whichComparison;
            /// <summary>
            /// Equality means the selected ordering ties, e.g. two alarms of the same Type under
            /// Type comparison.
            /// </summary>
            public bool Equals(Alarm lai, Alarm rai)
            {
                return Compare(lai, rai) == 0;
            }
            public int GetHashCode(Alarm ai)
            {
                return (ai.GetHashCode());
            }
            public int Compare(Alarm lai, Alarm rai)
            {
                // Uses lai as the receiver, so with When selected a newer lai yields a negative
                // result.
                return (lai.CompareTo(rai, WhichComparison));
            }
            public ComparisonType WhichComparison
            {
                get
                {
                    return (whichComparison);
                }
                set
                {
                    whichComparison = value;
                }
            }
        }
    }
}
