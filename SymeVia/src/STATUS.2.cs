/*
 * Holds one status row for a sensor: its place (branch, fridge, node, sensor and channel), unit
 * and format texts, and the last value with its minimum and maximum. It also holds an alarm state,
 * battery and signal readings, and a unique text. Get reads it from an IDataReader, mapping null
 * numeric columns to NaN and a null SWHEN to null. Hashing feeds every field into a SHA256 in a
 * fixed order.
 */
using System;
using System.Data;

namespace SymeVia
{
    /// <summary>
    /// A status row for all active recorders
    /// </summary>
    public class STATUS : ITEM
    {
        /// <summary>
        /// Stored in SSTATUS as Int16 and hashed as an int; NONE (-1) is the value a new status has
        /// before a row sets it.
        /// </summary>
        public enum ALARM
        {
            NONE = -1,
            NORMAL = 0,
            NODATA = 1,
            ALARM_ABOVE = 2,
            ALARM_BELOW = 3,
            ERROR = 4
        };

        public string Node;
        public string Sensor;
        public int Channel;
        public string Branch;
        public string Fridge;
        public string Unit;
        public string Format;

        public DateTime? When;
        public double Value;
        public double Min;
        public double Max;
        public ALARM Alarm;
        public double Battery;
        public double Signal;
        public string Unique;

        private void Init()
        {
            Branch = string.Empty;
            Fridge = string.Empty;
            Node = string.Empty;
            Sensor = string.Empty;
            // -1 marks no channel until a row is read.
            Channel = -1;
            Unit = string.Empty;
            Format = string.Empty;
            
            // A new status starts dated one year before now; Get replaces this with the SWHEN
            // value or null.
            When = DateTime.Now.AddYears(-1);
            Min = double.NaN;
            Value = double.NaN;
            Max = double.NaN;
            Alarm = ALARM.NONE;
            Battery = double.NaN;
            Signal = double.NaN;
            Unique = string.Empty;
        }

        public STATUS()
        {
            Init();
        }

        /// <summary>
        /// The order of these steps and the trimming define the hash. Strings are trimmed and UTF-8
        /// encoded, and doubles are hashed as 8 bytes with NaN included. The caller finishes the
        /// hash.
        /// </summary>
        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            //must change if the variables change
            byte[] hash;

            hash = System.Text.Encoding.UTF8.GetBytes(Branch.Trim());
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = System.Text.Encoding.UTF8.GetBytes(Fridge.Trim());
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = System.Text.Encoding.UTF8.GetBytes(Node.Trim());
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = System.Text.Encoding.UTF8.GetBytes(Sensor.Trim());
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = BitConverter.GetBytes(Channel);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = System.Text.Encoding.UTF8.GetBytes(Unit.Trim());
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = System.Text.Encoding.UTF8.GetBytes(Format.Trim());
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            // When When is null, hash still holds the Format bytes and feeds them again, so this
            // step must stay directly after Format to keep the same hash.
            if (When.HasValue)
                hash = DateBytes(When.Value);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = BitConverter.GetBytes(Min);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = BitConverter.GetBytes(Value);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = BitConverter.GetBytes(Max);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = BitConverter.GetBytes((int)Alarm);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = BitConverter.GetBytes(Battery);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = BitConverter.GetBytes(Signal);
            sha.TransformBlock(hash, 0, hash.Length, null, 0);

            hash = System.Text.Encoding.UTF8.GetBytes(Unique.Trim());
            sha.TransformBlock(hash, 0, hash.Length, null, 0);
        }

        /// <summary>
        /// SID, SCHANNEL, SSTATUS and the text columns are read without null checks and must hold
        /// values. SWHEN, SMIN, SVALUE, SMAX, SBATTERY and SSIGNAL may be null.
        /// </summary>
        public static STATUS Get(IDataReader r)
        {
            STATUS status = new STATUS
            {
                Id = r.GetInt32(r.GetOrdinal("SID")),
                Branch = r.GetString(r.GetOrdinal("SBRANCH")),
                Fridge = r.GetString(r.GetOrdinal("SFRIDGE")),
                Node = r.GetString(r.GetOrdinal("SNODE")),
                Sensor = r.GetString(r.GetOrdinal("SSENSOR")),
                Channel = r.GetInt16(r.GetOrdinal("SCHANNEL")),
                Unit = r.GetString(r.GetOrdinal("SUNIT")),
                Format = r.GetString(r.GetOrdinal("SFORMAT")),
                Alarm = (ALARM)r.GetInt16(r.GetOrdinal("SSTATUS")),
                Unique = r.GetString(r.GetOrdinal("SUNIQUE")),
                Hash = r.GetString(r.GetOrdinal("SHASH"))
            };

            if (r.IsDBNull(r.GetOrdinal("SWHEN")))
                status.When = null;
            else
                status.When = r.GetDateTime(r.GetOrdinal("SWHEN"));

            // Null measurements become NaN, matching the defaults from Init, so callers must test
            // them with double.IsNaN rather than comparing with a number.
            if (r.IsDBNull(r.GetOrdinal("SMIN")))
                status.Min = double.NaN;
            else
                status.Min = r.GetDouble(r.GetOrdinal("SMIN"));

            if (r.IsDBNull(r.GetOrdinal("SVALUE")))
                status.Value = double.NaN;
            else
                status.Value = r.GetDouble(r.GetOrdinal("SVALUE"));

            if (r.IsDBNull(r.GetOrdinal("SMAX")))
                status.Max = double.NaN;
            else
                status.Max = r.GetDouble(r.GetOrdinal("SMAX"));

            if (r.IsDBNull(r.GetOrdinal("SBATTERY")))
                status.Battery = double.NaN;
            else
                status.Battery = r.GetDouble(r.GetOrdinal("SBATTERY"));

            if (r.IsDBNull(r.GetOrdinal("SSIGNAL")))
                status.Signal = double.NaN;
            else
                status.Signal = r.GetDouble(r.GetOrdinal("SSIGNAL"));

            return status;
        }

        public override string ToString()
        {
            // Trim removes the spaces left over when Branch or Fridge is empty.
            return (Branch + " " + Fridge + " " + Alarm.ToString()).Trim();
        }
    }
}
