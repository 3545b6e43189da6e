/*
 * Holds one scheduled job read from a database row: its action, output format, destination, repeat
 * rule, and the times and text of the last and next run. Get builds a JOB from an IDataReader and
 * turns the JREPEATTYPE code and JREPEAT bytes into the matching SHIFT.REPEAT subclass. RepeatType
 * maps that object back to the code. Extra parameters are kept as a length-prefixed byte array
 * that the Parameters property decodes and encodes on every access. Hashing feeds the fields into
 * a SHA256 in a fixed order, so the hash depends on that order.
 */
using System;
using System.Collections.Generic;

namespace SymeVia
{
    public class JOB : ITEM
    {
        /// <summary>
        /// These numbers are what the JACTION column holds, read as Int16 by Get and hashed as an
        /// int. Renumbering them changes the meaning of stored rows and the hash.
        /// </summary>
        public enum ACTION
        {
            NONE = 0,
            PRINT = 1,
            FILE = 2,
            EMAIL = 3
        };

        /// <summary>
        /// Stored in JFORMAT and hashed as an int, so the numbers must stay fixed.
        /// </summary>
        public enum FORMAT
        {
            NONE = 0,
            PDF = 1,
            XLS = 2,
            RTF = 3,
            CSV = 4,
            XPS = 5
        };

        public string Name;
        public string Server;
        public bool Enabled; 
        public ACTION Action;
        public string Destination;  
        public FORMAT Format;
        public SHIFT.REPEAT Repeat;
        /// <summary>
        /// Raw bytes behind Parameters, as stored in JPARAMETERS; null when that column is null.
        /// </summary>
        public byte[] parameters;
        public byte[] Report;
        public DateTime? LastRun;
        /// <summary>
        /// Set only through LastResult, which cuts it to 128 characters.
        /// </summary>
        private string lastResult;
        public DateTime? NextRun;

        private void Init()
        {
            Name = string.Empty;
            Server = string.Empty;
            Enabled = false;
            Action = ACTION.NONE;
            Destination = string.Empty;
            Format = FORMAT.NONE;
            // A null Repeat reports RepeatType NONE and is skipped by Hashing.
            Repeat = null;
            parameters = null;
            Report = null;
            LastRun = null;
            lastResult = string.Empty;
            NextRun = null;
        }

        /// <summary>
        /// Get / set LastResult and return / store up to 128 characters.
        /// </summary>
        public string LastResult
        {
            get
            {
                return lastResult; 
            }
            set
            {
                // Values shorter than 128 characters are kept as is; longer ones keep their first
                // 128. The value must not be null, since its Length is read.
                lastResult = value.Length < 128 ? value : value.Substring(0, 128);
            }
        }

        /// <summary>
        /// Get or set dictionary of extra parameters.
        /// </summary>
        public Dictionary<string, string> Parameters
        {
            get
            {
                // Decodes a new dictionary on each read, so changing the returned dictionary does
                // not change the job; assign a dictionary back to store the change.
                return bytes2Dictionary(parameters);
            }
            set
            {
                parameters = dictionary2Bytes(value);
            }
        }

        public JOB()
        {
            Init();
        }

        /// <summary>
        /// Each field is pushed through TransformBlock in this order, and the caller must finish
        /// the hash. Changing the order or adding a field changes the hashes produced. Strings are
        /// trimmed before UTF-8 encoding, so leading and trailing spaces do not affect the hash.
        /// </summary>
        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            //must change if the variables change
            byte[] bytes;

            bytes = System.Text.Encoding.UTF8.GetBytes(Name.Trim());
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            bytes = System.Text.Encoding.UTF8.GetBytes(Server.Trim());
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            bytes = BitConverter.GetBytes(Enabled);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            bytes = BitConverter.GetBytes((int)Action);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            bytes = System.Text.Encoding.UTF8.GetBytes(Destination.Trim());
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            bytes = BitConverter.GetBytes((int)Format);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            if (Repeat != null && Repeat.Data != null)
                sha.TransformBlock(Repeat.Data, 0, Repeat.Data.Length, null, 0);

            if (parameters != null)
                sha.TransformBlock(parameters, 0, parameters.Length, null, 0);

            if (Report != null)
                sha.TransformBlock(Report, 0, Report.Length, null, 0);

            // bytes is fed even when LastRun is null. It then still holds the Format bytes from
            // above, since Repeat, parameters and Report use their own arrays, so these statements
            // must stay in this order to keep the same hash.
            if (LastRun.HasValue)
                bytes = DateBytes(LastRun.Value);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            bytes = System.Text.Encoding.UTF8.GetBytes(LastResult.Trim());
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            // In the same way, a null NextRun feeds the LastResult bytes a second time.
            if (NextRun.HasValue)
                bytes = DateBytes(NextRun.Value);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        /// <summary>
        /// Reads pairs of a two-byte length, in the machine's byte order, followed by that many
        /// UTF-8 bytes, key then value, until the array ends. A null array gives an empty
        /// dictionary, and a repeated key keeps its first value. Example on little-endian hardware:
        /// 01 00 41 02 00 42 43 gives key "A" with value "BC".
        /// </summary>
        private static Dictionary<string, string> bytes2Dictionary(byte[] bytes)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (bytes != null)
            {
                int index = 0;
                while (index < bytes.Length)
                {
                    ushort length = BitConverter.ToUInt16(bytes, index);
                    index += 2;
                    string key = System.Text.Encoding.UTF8.GetString(bytes, index, length);
                    index += length;

                    length = BitConverter.ToUInt16(bytes, index);
                    index += 2;
                    string val = System.Text.Encoding.UTF8.GetString(bytes, index, length);
                    index += length;
                    if (!dict.ContainsKey(key))
                        dict.Add(key, val);
                }
            }
            return dict;
        }

        /// <summary>
        /// Writes the layout that bytes2Dictionary reads, using the byte count of each UTF-8 string
        /// rather than its character count so that non-ASCII text decodes correctly.
        /// </summary>
        private static byte[] dictionary2Bytes(Dictionary<string, string> dictionary)
        {
            List<byte> bytes = new List<byte>();
            foreach (KeyValuePair<string, string> kvp in dictionary)
            {
                byte[] key = System.Text.Encoding.UTF8.GetBytes(kvp.Key);
                bytes.AddRange(BitConverter.GetBytes((ushort)key.Length));
                bytes.AddRange(key);

                byte[] val = System.Text.Encoding.UTF8.GetBytes(kvp.Value);
                bytes.AddRange(BitConverter.GetBytes((ushort)val.Length));
                bytes.AddRange(val);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Get repeat type based on Repeat object (or NONE if Repeat is null)
        /// </summary>
        public ALARM_SHIFT.TYPE RepeatType
        {
            // REPEAT_DAY maps to NONE. Get turns NONE together with non-null JREPEAT bytes back
            // into REPEAT_DAY, so a daily repeat survives the trip through the database.
            get
            {
                if (Repeat == null)
                    return ALARM_SHIFT.TYPE.NONE;
                switch (Repeat)
                {
                    case SHIFT.REPEAT_DAY _:
                        return ALARM_SHIFT.TYPE.NONE;
                    case SHIFT.REPEAT_MONTH_DAY _:
                        return ALARM_SHIFT.TYPE.MONTH_DAY;
                    case SHIFT.REPEAT_MONTH_DAYS _:
                        return ALARM_SHIFT.TYPE.MONTH_DAYS;
                    case SHIFT.REPEAT_WEEK _:
                        return ALARM_SHIFT.TYPE.WEEK;
                    case SHIFT.REPEAT_YEAR_DAY _:
                        return ALARM_SHIFT.TYPE.YEAR_DAY;
                    case SHIFT.REPEAT_YEAR_DATE _:
                        return ALARM_SHIFT.TYPE.YEAR_DATE;
                    default:
                        return ALARM_SHIFT.TYPE.NONE;
                }
            }
        }

        /// <summary>
        /// Every J column named here must exist. JPARAMETERS, JREPORT, JLASTRUN, JNEXTRUN,
        /// JREPEATTYPE and JREPEAT may be null; the others are read without a null check.
        /// LastResult goes through its property, so a longer stored text is cut to 128 characters.
        /// </summary>
        public static JOB Get(System.Data.IDataReader r)
        {
            JOB job = new JOB
            {
                Id = r.GetInt32(r.GetOrdinal("JID")),
                Name = r.GetString(r.GetOrdinal("JNAME")),
                Server = r.GetString(r.GetOrdinal("JSERVER")),
                Enabled = r.GetBoolean(r.GetOrdinal("JENABLED")),
                Action = (ACTION)r.GetInt16(r.GetOrdinal("JACTION")),
                Destination = r.GetString(r.GetOrdinal("JDESTINATION")),
                Format = (FORMAT)r.GetInt16(r.GetOrdinal("JFORMAT")),

                parameters = r.IsDBNull(r.GetOrdinal("JPARAMETERS")) ? null : (byte[])r.GetValue(r.GetOrdinal("JPARAMETERS")),
                Report = r.IsDBNull(r.GetOrdinal("JREPORT")) ? null : (byte[])r.GetValue(r.GetOrdinal("JREPORT")),

                LastResult = r.GetString(r.GetOrdinal("JLASTRESULT")),
                Hash = r.GetString(r.GetOrdinal("JHASH"))
            };
            if (r.IsDBNull(r.GetOrdinal("JLASTRUN")))
                job.LastRun = null;
            else
                job.LastRun = r.GetDateTime(r.GetOrdinal("JLASTRUN"));

            if (r.IsDBNull(r.GetOrdinal("JNEXTRUN")))
                job.NextRun = null;
            else
                job.NextRun = r.GetDateTime(r.GetOrdinal("JNEXTRUN"));

            ALARM_SHIFT.TYPE type = ALARM_SHIFT.TYPE.NONE;
            // The code is read as Int16 and passed through ushort before the enum cast; a null
            // column counts as NONE.
            if (!r.IsDBNull(r.GetOrdinal("JREPEATTYPE")))
                type = (ALARM_SHIFT.TYPE)(ushort)r.GetInt16(r.GetOrdinal("JREPEATTYPE"));

            SHIFT.REPEAT repeat = null;
            if (!r.IsDBNull(r.GetOrdinal("JREPEAT")))
            {
                byte[] bytes = (byte[])r.GetValue(r.GetOrdinal("JREPEAT"));
                // The repeat type decides which SHIFT.REPEAT subclass parses the JREPEAT bytes. A
                // type not listed leaves Repeat null, and null bytes give a null Repeat whatever
                // the type.
                switch (type)
                {
                    case ALARM_SHIFT.TYPE.NONE:
                        repeat = new SHIFT.REPEAT_DAY(bytes);
                        break;

                    case ALARM_SHIFT.TYPE.WEEK:
                        repeat = new SHIFT.REPEAT_WEEK(bytes);
                        break;

                    case ALARM_SHIFT.TYPE.MONTH_DAY:
                        repeat = new SHIFT.REPEAT_MONTH_DAY(bytes);
                        break;

                    case ALARM_SHIFT.TYPE.MONTH_DAYS:
                        repeat = new SHIFT.REPEAT_MONTH_DAYS(bytes);
                        break;

                    case ALARM_SHIFT.TYPE.YEAR_DATE:
                        repeat = new SHIFT.REPEAT_YEAR_DATE(bytes);
                        break;

                    case ALARM_SHIFT.TYPE.YEAR_DAY:
                        repeat = new SHIFT.REPEAT_YEAR_DAY(bytes);
                        break;

                    default:
                        break;
                }
            }
            job.Repeat = repeat;

            return job;
        }

        public override string ToString()
        {
            // Trim drops the spaces left over when Server or Name is empty.
            return (Server + " " + Name + " " + Action.ToString()).Trim();
        }


    }
}
