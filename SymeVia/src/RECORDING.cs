/*
 * Represents one stored reading with up to ten channel values in What, where NaN marks a channel
 * without a value. Indices 0, 1 and 2 are exposed as Temperature, Humidity and DeltaPressure. Get
 * fills it from a database row with columns RVALUE0 to RVALUE9 and an optional RRECEIVED column.
 * Hashing feeds its fields into a SHA256, and ToString formats the known channels with their
 * units.
 */
using System;
using System.Data;
using System.Text;

namespace SymeVia
{
    [Serializable]
    public class RECORDING: ITEM
    {
        /// <summary>
        /// Indices into What used by Analysis and ToString; as static fields they apply to every
        /// instance.
        /// </summary>
        public static int CHANNEL_TEMPERATURE = 0;
        public static int CHANNEL_HUMIDITY = 1;
        public static int CHANNEL_DELTAPRESSURE = 2;
        public int FId;
        public DateTime? Received;
        public DateTime When;
        public double[] What;

        /// <summary>
        /// Sets the size of What, which Get and Hashing both loop over, so changing it changes the
        /// RVALUE columns read and the hash.
        /// </summary>
        private const int VALUES_COUNT = 10;

        private void Init()
        {
            FId = 0;
            Received = null;
            // When defaults to the current time until Get or the caller sets it.
            When = DateTime.Now;
            What = new double[VALUES_COUNT];
            for (int i = 0; i < What.Length; i++)
                What[i] = double.NaN;
        }

        /// <summary>
        /// Fields are fed in a fixed order: FId, When, then all ten values as 8-byte doubles. NaN
        /// is included, so an empty channel still adds bytes. The caller finishes the hash.
        /// </summary>
        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            //must change if the variables change
            byte[] bytes;

            bytes = BitConverter.GetBytes(FId);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            bytes = DateBytes(When);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);

            for (int i = 0; i < What.Length; i++)
            {
                bytes = BitConverter.GetBytes(What[i]);
                sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
            }

            // Received only takes part from V_4 on so that hashes of older rows stay valid.
            if (version >= VERSION.VERSIONS.V_4)
            {
                if (Received.HasValue)
                {
                    bytes = DateBytes(Received.Value);
                    sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
            }
        }

        public RECORDING()
        {
            Init();
        }

        public static RECORDING Get(IDataReader r)
        {
            RECORDING recording = new RECORDING
            {
                Id = r.GetInt32(r.GetOrdinal("RID")),
                FId = r.GetInt32(r.GetOrdinal("RFID")),
                When = r.GetDateTime(r.GetOrdinal("RWHEN")),
                Hash = r.GetString(r.GetOrdinal("RHASH"))
            };

            for (int i = 0; i < recording.What.Length; i++)
            {
                // Columns RVALUE0 to RVALUE9 must all exist; a null column becomes NaN.
                int index = r.GetOrdinal("RVALUE" + i.ToString());
                if (r.IsDBNull(index))
                    recording.What[i] = double.NaN;
                else
                    recording.What[i] = r.GetDouble(index);
            }

            recording.Received = null;
            // A table without the column (older schema) leaves Received null.
            int idx = ColumnExists(r, "RRECEIVED") ? r.GetOrdinal("RRECEIVED") : -1;
            if (idx != -1 && !r.IsDBNull(idx))
            {
                recording.Received = r.GetDateTime(idx);
            }

            return recording;
        }

        public override string ToString()
        {
            // Only channels that have a value are written, each followed by a space. Temperature,
            // humidity and DeltaPressure get their value and unit text from their UNIT entry.
            StringBuilder sb = new StringBuilder(FId.ToString() + " " + When.ToString() + " ");
            for (int i = 0; i < What.Length; i++)
            {
                if (!double.IsNaN(What[i]))
                {
                    if (i == CHANNEL_TEMPERATURE)
                    {
                        sb.Append(UNIT.TEMPERATURE.GetValue(What[i]) + " " + UNIT.TEMPERATURE.Unit);
                    }
                    else if (i == CHANNEL_HUMIDITY)
                    {
                        sb.Append(UNIT.HUMIDITY.GetValue(What[i]) + " " + UNIT.HUMIDITY.Unit);
                    }
                    else if (i == CHANNEL_DELTAPRESSURE)
                    {
                        sb.Append(UNIT.DELTA_PRESSURE.GetValue(What[i]) + " " + UNIT.DELTA_PRESSURE.Unit);
                    }
                    else
                    {
                        // The first value at an index beyond the three known channels is written
                        // raw and ends the text, so values after it are not shown.
                        sb.Append(What[i].ToString());
                        break;      // Not standard TSLog21 device.
                    }
                    sb.Append(" ");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Temperature for simplicity but uses What[0]
        /// </summary>
        public double Temperature 
        { 
            get
            {
                // The getters return NaN instead of failing when What is missing or too short. The
                // Temperature and Humidity setters write without that check.
                if (What == null || What.Length < 1)
                    return double.NaN;
                return What[CHANNEL_TEMPERATURE];
            }
            set 
            {
                What[CHANNEL_TEMPERATURE] = value;
            }
        }

        /// <summary>
        /// Humidity for simplicity but uses What[1]
        /// </summary>
        public double Humidity
        {
            get
            {
                if (What == null || What.Length < 2)
                    return double.NaN;
                return What[CHANNEL_HUMIDITY];
            }
            set
            {
                What[CHANNEL_HUMIDITY] = value;
            }
        }

        /// <summary>
        /// Pressure for simplicity but uses What[2]
        /// </summary>
        public double DeltaPressure
        {
            get
            {
                if (What == null || What.Length < 3)
                    return double.NaN;
                return What[CHANNEL_DELTAPRESSURE];
            }
            set
            {
                // With a missing or short What, the setter ignores the value.
                if (What == null || What.Length < 3)
                    return;
                What[CHANNEL_DELTAPRESSURE] = value;
            }
        }

    }
}
