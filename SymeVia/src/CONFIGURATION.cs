/*
 * Stores one typed, versioned binary configuration blob with a timestamp and an optional level.
 * The constructors set the type, and optionally the level, on top of Init's defaults. Get reads
 * every field from a row. Hashing covers type, version, time and level, then the raw Data bytes.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class CONFIGURATION : ITEM
    {
        public enum TYPE
        {
            NONE = 0,
            ALARM_SENDER_EMAIL = 1,
	        ALARM_SENDER_SMS_SKEBBY = 2,
	        ALARM_GENERAL = 3,
	        TSLOG21 = 4,
	        WORSTATION = 5,
	        USER = 6,
	        ALARM_SENDER_SMS_TWILIO = 7,
	        ALARM_SENDER_BRAINBOXES_ED038 = 8,
	        GATEWAY = 9,
	        ALARM_SENDER_EMAIL_MK = 10,
	        ALARM_SENDER_VOICE_TWILIO = 11,
    };
        public TYPE Type;
        /// <summary>
        /// New instances take this as their Version; Get overwrites it with the stored CVERSION.
        /// </summary>
        private const int VERSION = 1;
 
        public int Version;
        public DateTime When;
        public Byte[] Data;
        public int Level;


        private void Init()
        {
            Type = TYPE.NONE;
            When = DateTime.Now;
            Version = VERSION;
            Data = null;
            // Get also uses -1 when CLEVEL is null, so -1 marks an absent level.
            Level = -1;
        }
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = BitConverter.GetBytes((int)Type); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(Version); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            // When is reduced to whole milliseconds, so ticks 12,345 and 19,999 both hash as 1.
            Bytes = DateBytes(When); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(Level); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            // Data goes last and is skipped when null, so null and an empty array give the same
            // hash.
            if (Data != null) sha.TransformBlock(Data, 0, Data.Length, null, 0);
        }

        public CONFIGURATION() { Init(); }

        public CONFIGURATION(TYPE Type)
        {
            Init();
            this.Type = Type;
        }

        public CONFIGURATION(TYPE Type, int Level)
        {
            Init();
            this.Type = Type;
            this.Level = Level;
        }

        public override string ToString()
        {
            return Type.ToString();
        }

        static public CONFIGURATION Get(IDataReader r)
        {
            // CTYPE is read as a 32-bit int here, unlike the 16-bit type columns of the other
            // records.
            CONFIGURATION c = new CONFIGURATION()
            {
                Id = r.GetInt32(r.GetOrdinal("CID")),
                Type = (TYPE)r.GetInt32(r.GetOrdinal("CTYPE")),
                When = r.GetDateTime(r.GetOrdinal("CWHEN")),
                Version = r.GetInt32(r.GetOrdinal("CVERSION")),
                Data = r.IsDBNull(r.GetOrdinal("CDATA")) ? null : (Byte[])r.GetValue(r.GetOrdinal("CDATA")),
                Level = r.IsDBNull(r.GetOrdinal("CLEVEL")) ? -1 : r.GetInt32(r.GetOrdinal("CLEVEL")),
                Hash = r.GetString(r.GetOrdinal("CHASH")),
            };

            return c;
        }

    }
}
