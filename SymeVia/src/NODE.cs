/*
 * Holds a typed record identified by a string UId and a sensor number. It also carries an optional
 * binary payload, pending and updated times, an FId and a Deleted flag. Get reads it from a row
 * and turns null times into DateTime.MinValue. Hashing feeds every field after the base's Id, and
 * ToString and Key give text forms of the identity.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class NODE : ITEM
    {
        public enum TYPE : ushort
        {
            NONE = 0,
            ZED = 1,
            LORA = 2,
            M100 = 3,
        }
        public string UId;
        public int Sensor;
        public TYPE Type;
        public Byte[] Data;
        public DateTime Pending;
        public DateTime Updated;
        public int FId;
        public bool Deleted;

        private void Init()
        {
            UId = String.Empty;
            Sensor = 0;
            Type = TYPE.NONE;
            Data = null;
            // New nodes start with both times at the current clock and FId at -1; Get replaces all
            // three from the row.
            Pending = DateTime.Now;
            Updated = DateTime.Now;
            FId = -1;
            Deleted = false;
        }
        /// <summary>
        /// Each DebugHash call returns its input unchanged, so the bytes hashed are the plain
        /// encodings. Data, when present, sits between Type and Pending.
        /// </summary>
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = DebugHash(System.Text.Encoding.UTF8.GetBytes(UId.Trim())); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DebugHash(BitConverter.GetBytes(Sensor)); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DebugHash(BitConverter.GetBytes((int)Type)); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            if (Data != null) sha.TransformBlock(DebugHash(Data), 0, Data.Length, null, 0);
            Bytes = DebugHash(DateBytes(Pending)); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DebugHash(DateBytes(Updated)); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DebugHash(BitConverter.GetBytes(FId)); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DebugHash(BitConverter.GetBytes(Deleted)); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }
        public NODE() { Init(); }
        /// <summary>
        /// Sets only the identity fields; Id stays at the base's 0 until assigned.
        /// </summary>
        public NODE(TYPE type, string uid, int sensor)
        {
            Init();
            Type = type;
            UId = uid;
            Sensor = sensor;
        }

        static public NODE Get(IDataReader r)
        {
            // NTYPE passes through UInt16 to fit the ushort enum, with no range check.
            NODE n = new NODE()
            {
                Id = r.GetInt32(r.GetOrdinal("NID")),
                UId = r.GetString(r.GetOrdinal("NUID")),
                Sensor = r.GetInt32(r.GetOrdinal("NSENSOR")),
                Type = (TYPE)(UInt16)r.GetInt16(r.GetOrdinal("NTYPE")),
                Data = r.IsDBNull(r.GetOrdinal("NDATA")) ? null : (Byte[])r.GetValue(r.GetOrdinal("NDATA")),
                Pending = r.IsDBNull(r.GetOrdinal("NPENDING")) ? DateTime.MinValue : r.GetDateTime(r.GetOrdinal("NPENDING")),
                Updated = r.IsDBNull(r.GetOrdinal("NUPDATED")) ? DateTime.MinValue : r.GetDateTime(r.GetOrdinal("NUPDATED")),
                FId = r.GetInt32(r.GetOrdinal("NFID")),
                Deleted = r.GetBoolean(r.GetOrdinal("NDELETED")),
                Hash = r.GetString(r.GetOrdinal("NHASH"))
            };

            return n;
        }

        public override string ToString()
        {
            string sType = string.Empty;
            // NONE and any unlisted value leave sType empty, so the text then starts with a space,
            // e.g. " AB12 [3]".
            switch (Type)
            {
                case TYPE.ZED: sType = "ZED"; break;
                case TYPE.LORA: sType = "LORA"; break;
                case TYPE.M100: sType = "M100"; break;
            }
            return sType + " " + UId + " [" + Sensor.ToString() + "]";
        }

        /// <summary>
        /// Joins UId and Sensor without a separator: UId "AB1" with sensor 23 gives "AB123".
        /// </summary>
        public string Key { get { return UId + Sensor.ToString(); } }
    }
}
