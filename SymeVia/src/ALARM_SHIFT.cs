/*
 * Holds a named time window (From, To) tied to an AUId, with an include or exclude Mode and a
 * recurrence decoded from a binary column. Get reads the scalar columns first, then uses the Type
 * it has just set to choose which SHIFT repeat class parses the ASDATA bytes. Repeat stays null
 * when that column is null or the type is unlisted. ToString prefers the repeat's text and falls
 * back to the name and dates.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class ALARM_SHIFT : ITEM
    {
        public enum MODE : ushort
        {
            NONE = 0,
            INCLUDE = 1,
            EXCLUDE = 2,
        }

        /// <summary>
        /// NONE and DAY share the value 0, so a zero type code reaches the NONE case in Get and
        /// builds a day repeat.
        /// </summary>
        public enum TYPE : ushort
        {
            NONE = 0,
            DAY = 0,
            WEEK = 1,
            MONTH_DAYS = 2,
            MONTH_DAY = 3,
            YEAR_DATE = 4,
            YEAR_DAY = 5,
        }

        public int AUId;
        public string Name;
        public DateTime From;
        public DateTime To;
        public MODE Mode;
        public TYPE Type;
        public SHIFT.REPEAT Repeat;

        /// <summary>
        /// Repeat is not set here; it stays null until Get decodes it.
        /// </summary>
        private void Init()
        {
            AUId = 0;
            Name = String.Empty;
            From = DateTime.Now;
            To = DateTime.Now;
            Mode = MODE.NONE;
            Type = TYPE.NONE;
        }

        public ALARM_SHIFT() { Init(); }
        /// <summary>
        /// After the Id, only the trimmed name, AUId and the two dates (in whole milliseconds) feed
        /// the hash. Mode, Type and Repeat do not.
        /// </summary>
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = System.Text.Encoding.UTF8.GetBytes(Name.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(AUId); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DateBytes(From); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DateBytes(To); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }

        static public ALARM_SHIFT Get(IDataReader r)
        {
            // Null dates become DateTime.MinValue, and a null mode or type becomes 0. The codes
            // pass through UInt16 to match the ushort enums, so a stored -1 becomes 65535.
            ALARM_SHIFT s = new ALARM_SHIFT()
            {
                Id = r.GetInt32(r.GetOrdinal("ASID")),
                AUId = r.GetInt32(r.GetOrdinal("ASAUID")),
                Name = r.GetString(r.GetOrdinal("ASNAME")),
                From = r.IsDBNull(r.GetOrdinal("ASFROM")) ? DateTime.MinValue : r.GetDateTime(r.GetOrdinal("ASFROM")),
                To = r.IsDBNull(r.GetOrdinal("ASTO")) ? DateTime.MinValue : r.GetDateTime(r.GetOrdinal("ASTO")),
                Mode = (MODE)(UInt16)(r.IsDBNull(r.GetOrdinal("ASMODE")) ? 0 : r.GetInt16(r.GetOrdinal("ASMODE"))),
                Type = (TYPE)(UInt16)(r.IsDBNull(r.GetOrdinal("ASTYPE")) ? 0 : r.GetInt16(r.GetOrdinal("ASTYPE"))),
                Hash = r.GetString(r.GetOrdinal("ASHASH")),
            };

            s.Repeat = null;

            if (!r.IsDBNull(r.GetOrdinal("ASDATA")))
            {
                byte[] data = (byte[])r.GetValue(r.GetOrdinal("ASDATA"));

                // This switch needs s.Type, so the repeat is decoded only after the initializer
                // has run.
                switch (s.Type)
                {
                    case TYPE.NONE: s.Repeat = new SHIFT.REPEAT_DAY(data); break;
                    case TYPE.WEEK: s.Repeat = new SHIFT.REPEAT_WEEK(data); break;
                    case TYPE.MONTH_DAY: s.Repeat = new SHIFT.REPEAT_MONTH_DAY(data); break;
                    case TYPE.MONTH_DAYS: s.Repeat = new SHIFT.REPEAT_MONTH_DAYS(data); break;
                    case TYPE.YEAR_DATE: s.Repeat = new SHIFT.REPEAT_YEAR_DATE(data); break;
                    case TYPE.YEAR_DAY: s.Repeat = new SHIFT.REPEAT_YEAR_DAY(data); break;
                }
            }


            return s;
        }

        public override string ToString()
        {
            if (Repeat == null) return "" + Name + " " + From.ToString() + "|" + To.ToString();

            // Mode NONE, or any unlisted mode, leaves this switch and falls through to the
            // name-and-dates text below.
            switch (Mode)
            {       
                case MODE.EXCLUDE:        
                // The exclude prefix follows the current UI culture: Italian gets "Escluso", and
                // every other language gets "Except".
                switch (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "it": return "Escluso " + Repeat.ToString();
                    default: return "Except " + Repeat.ToString();
                }        
                case MODE.INCLUDE:        return Repeat.ToString();
            }
            

            return "" + Name + " " + From.ToString() + "|" + To.ToString();
        }
    }
}
