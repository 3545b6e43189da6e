/*
 * Holds a storage unit row: Name, BId, PId, Label, Unit, Note, the Temperature and Humidity flags,
 * DId, a Deleted flag and the DeltaPressure flag. Get reads it from the F-prefixed columns and
 * reads FDELTAPRESSURE only when the reader has that column. Hashing chooses the V1 or V2 byte
 * layout from the version passed in. ToString prefers the label.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    /// <summary>
    /// A storage unit record. DeltaPressure was added later and joins the fingerprint from
    /// version V_2 on.
    /// </summary>
    public class FRIDGE : ITEM
    {
        #region Properties

        public string Name;
        public int BId;
        public int PId;
        public string Label;
        public string Unit;
        public string Note;
        public bool Temperature;
        public bool Humidity;
        public int DId;
        public bool Deleted;
        public bool DeltaPressure;

        #endregion Properties

        private void Init()
        {
            Name = string.Empty;
            BId = 0;
            PId = 0;
            Label = string.Empty;
            Unit = string.Empty;
            Note = string.Empty;
            // A new unit starts with Temperature on and with Humidity and DeltaPressure off.
            Temperature = true;
            Humidity = false;
            DeltaPressure = false;
            DId = 0;
            Deleted = false;
        }

        /// <summary>
        /// Fixed layout: strings as trimmed UTF-8, ints as four bytes and bools as one byte each,
        /// in this order. V2 begins with these same bytes, so changing the order or adding a field
        /// here alters both V1 and V2 fingerprints.
        /// </summary>
        private void HashingV1(System.Security.Cryptography.SHA256 sha)
        {
            byte[] b = Encoding.UTF8.GetBytes(Name.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(BId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(PId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Label.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Unit.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Note.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(Temperature);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(Humidity);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(DId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(Deleted);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        private void HashingV2(System.Security.Cryptography.SHA256 sha)
        {
            // Appends one byte after the V1 bytes. A unit with DeltaPressure false still gets a V2
            // fingerprint different from its V1 one, because of that trailing zero byte.
            HashingV1(sha);
            byte[] b = BitConverter.GetBytes(DeltaPressure);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        /// <summary>
        /// V_2 and every later version use the V_2 rule; older versions use V_1.
        /// </summary>
        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            switch (version)
            {
                // Only these three values select V1. The default branch catches every other value,
                // so a newly added enum member gets V2 unless it is listed here.
                case VERSION.VERSIONS.V_NONE: case VERSION.VERSIONS.V_0: case VERSION.VERSIONS.V_1: HashingV1(sha); break;
                default: HashingV2(sha); break;
            }
        }

        public FRIDGE()
        {
            Init();
        }

        public static FRIDGE Get(IDataReader r)
        {
            // Every column except FDELTAPRESSURE must be present and non-NULL. FHASH is copied as
            // stored.
            FRIDGE f = new FRIDGE
            {
                Id = r.GetInt32(r.GetOrdinal("FID")),
                Name = r.GetString(r.GetOrdinal("FNAME")),
                BId = r.GetInt32(r.GetOrdinal("FBID")),
                PId = r.GetInt32(r.GetOrdinal("FPID")),
                Label = r.GetString(r.GetOrdinal("FLABEL")),
                Unit = r.GetString(r.GetOrdinal("FUNIT")),
                Note = r.GetString(r.GetOrdinal("FNOTE")),
                Temperature = r.GetBoolean(r.GetOrdinal("FTEMPERATURE")),
                Humidity = r.GetBoolean(r.GetOrdinal("FHUMIDITY")),
                DId = r.GetInt32(r.GetOrdinal("FDID")),
                Deleted = r.GetBoolean(r.GetOrdinal("FDELETED")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("FHASH")),
                #endregion Propriety
            };
            // Without an FDELTAPRESSURE column, DeltaPressure keeps the false that Init set during
            // construction.
            if (ColumnExists(r, "FDELTAPRESSURE"))
                f.DeltaPressure = r.GetBoolean(r.GetOrdinal("FDELTAPRESSURE"));
            return f;
        }

        public override string ToString()
        {
            // An empty Label falls back to Name, so Label "" with Name "Cold room 2" gives "Cold
            // room 2".
            return string.Empty.Equals(Label) ? Name : Label;
        }
    }
}
