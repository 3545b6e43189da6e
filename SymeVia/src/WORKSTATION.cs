/*
 * Holds two record types. WORKSTATION is a named, typed entry with a creation time, an optional
 * last time, and Enabled and Deleted flags; Get reads it from a row and Hashing hashes it field by
 * field. PERMISSION pairs a UId with a binary Data block that the row keeps as hex text. Get
 * parses that text into bytes, SData turns the bytes back into upper-case hex, and Encode builds
 * Data as a SHA-1 digest of the salts and three strings.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class WORKSTATION : ITEM
    {
        public enum TYPE : int
        {
            DEFAULT = 0,
            VIEWONLY = 1,
            SYSTEM = 2,
        }

        public string Name;
        public string Description;
        public DateTime When;
        public TYPE Type;
        public bool Enabled;
        public DateTime Last;
        public bool Deleted;

        private void Init()
        {
            Name = string.Empty;
            Description = string.Empty;
            When = DateTime.Now;
            Type = TYPE.DEFAULT;
            // Enabled defaults to true, unlike the other flagged records. Last starts at MinValue
            // to mean not set.
            Enabled = true;     
            Last = DateTime.MinValue;
            Deleted = false;
        }
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes;
            Bytes = System.Text.Encoding.UTF8.GetBytes(Name.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = System.Text.Encoding.UTF8.GetBytes(Description.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DateBytes(When); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes((int)Type); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(Enabled); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            // A MinValue Last adds no bytes. Get also maps a null WLAST to MinValue, so an unset
            // time and a null column give the same hash.
            if (Last.Ticks != DateTime.MinValue.Ticks)
            {
                Bytes = DateBytes(Last); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            }
            Bytes = BitConverter.GetBytes(Deleted); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }
        public WORKSTATION() { Init(); }

        static public WORKSTATION Get(IDataReader r)
        {
            // WTYPE is read as a 16-bit value and widened into the int-backed TYPE.
            WORKSTATION w = new WORKSTATION()
            {
                Id = r.GetInt32(r.GetOrdinal("WID")),
                Name = r.GetString(r.GetOrdinal("WNAME")),
                Description = r.GetString(r.GetOrdinal("WDESCRIPTION")),
                When = r.GetDateTime(r.GetOrdinal("WWHEN")),
                Type = (TYPE)r.GetInt16(r.GetOrdinal("WTYPE")),
                Enabled = r.GetBoolean(r.GetOrdinal("WENABLED")),
                Last = r.IsDBNull(r.GetOrdinal("WLAST")) ? DateTime.MinValue : r.GetDateTime(r.GetOrdinal("WLAST")), 
                Deleted = r.GetBoolean(r.GetOrdinal("WDELETED")),
                Hash = r.GetString(r.GetOrdinal("WHASH"))
            };

            return w;
        }

        public override string ToString()
        {
            return Name == null ? string.Empty: Name;
        }
    }

    public class PERMISSION : ITEM
    {
        public int UId;
        public Byte[] Data;

        private void Init()
        {
            UId = 0;
            Data = null;
        }

        /// <summary>
        /// A null Data adds nothing, so it hashes the same as an empty array.
        /// </summary>
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes;
            Bytes = BitConverter.GetBytes(UId); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            if (Data != null) sha.TransformBlock(Data, 0, Data.Length, null, 0);
        }
        public PERMISSION() { Init(); }

        /// <summary>
        /// Reads two hex digits per byte, so "0aFF" gives 0x0A then 0xFF. Any failure, such as a
        /// non-hex pair or an odd length that runs past the end, returns null instead of throwing.
        /// </summary>
        private Byte[] StringToByteArray(string hex)
        {
            try
            {
                int NumberChars = hex.Length;
                byte[] bytes = new byte[NumberChars / 2];
                for (int i = 0; i < NumberChars; i += 2)
                    bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                return bytes;
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Writes two lower-case hex digits per byte, whereas the SData getter uses
        /// ByteArray2String, which writes upper case.
        /// </summary>
        public string ByteArrayToString(byte[] ba)
        {
          StringBuilder hex = new StringBuilder(ba.Length * 2);
          foreach (byte b in ba)
            hex.AppendFormat("{0:x2}", b);
          return hex.ToString();
        }

        /// <summary>
        /// The private setter lets Get assign the PDATA text inside its initializer. It stores
        /// whatever StringToByteArray returns, null included.
        /// </summary>
        public string SData { 
            get { return ByteArray2String(Data); }
            private set { Data = StringToByteArray(value); }
        }

        static public PERMISSION Get(IDataReader r)
        {
            PERMISSION p = new PERMISSION()
            {
                Id = r.GetInt32(r.GetOrdinal("PID")),
                UId = r.GetInt32(r.GetOrdinal("PUID")),
                SData = r.GetString(r.GetOrdinal("PDATA")),
                Hash = r.GetString(r.GetOrdinal("PHASH"))
            };

            return p;
        }

        /// <summary>
        /// Starts SHA-1 with the SALTS bytes, then adds B followed by F, and finally the trimmed L,
        /// each encoded as UTF-16 little-endian. B and F are not trimmed, so spaces in them change
        /// the digest. The 20-byte result becomes Data. Only Data is set, so Id stays 0 and Hash
        /// stays empty.
        /// </summary>
        static public PERMISSION Encode(string L, string B, string F)
        {
            SHA1 sha = new SHA1CryptoServiceProvider();
            sha.Initialize();
            sha.TransformBlock(SALTS.salts, 0, SALTS.salts.Length, null, 0);
            UnicodeEncoding encoding = new UnicodeEncoding();
            Byte[] Bytes = encoding.GetBytes(B + F); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = encoding.GetBytes(L.Trim());
            sha.TransformFinalBlock(Bytes, 0, Bytes.Length);
            
            byte[] hash = sha.Hash;
            PERMISSION p = new PERMISSION();
            p.Data = hash;
            return p;
        }

    }
}
