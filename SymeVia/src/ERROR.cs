/*
 * Records one error tied to FId: when it happened, its description, its correction, when it was
 * closed, a note, and the measured quantity it concerns. Get loads it from the E-prefixed columns
 * and accepts a reader that has no EMODE column. Hashing fingerprints the fields in a fixed order.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    public class ERROR : ITEM
    {
        #region Properties

        /// <summary>
        /// Stored as a number. NONE is the default, and Get also uses it when the reader has no
        /// EMODE column.
        /// </summary>
        public enum MODE : ushort { NONE, TEMPERATURE, HUMIDITY, PRESSURE };

        public int FId;
        public DateTime When;
        public string Description;
        public string Correction;
        public DateTime Closed;
        public string Note;
        public MODE Mode;

        #endregion Properties

        private void Init()
        {
            FId = 0;
            When = DateTime.Now;
            // Closed starts equal to When, so a new record shows the same instant for both until
            // Closed is set.
            Closed = When;
            Description = string.Empty;
            Correction = string.Empty;
            Note = string.Empty;
            Mode = MODE.NONE;

        }

        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = BitConverter.GetBytes(FId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(When);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Description.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Correction.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(Closed);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Note.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            // A NONE mode adds no bytes, so a NONE record fingerprints exactly as if Mode were
            // absent. Any other mode appends two bytes.
            if (Mode != MODE.NONE)
            {
                b = BitConverter.GetBytes((ushort)Mode);
                sha.TransformBlock(b, 0, b.Length, null, 0);
            }
        }

        public ERROR()
        {
            Init();
        }

        public static ERROR Get(IDataReader r)
        {
            // EMODE is read only when ColumnExists reports it, as an int narrowed to UInt16. The
            // other columns must be non-NULL, and EHASH is copied as stored.
            ERROR e = new ERROR
            {
                Id = r.GetInt32(r.GetOrdinal("EID")),
                FId = r.GetInt32(r.GetOrdinal("EFID")),
                When = r.GetDateTime(r.GetOrdinal("EWHEN")),
                Description = r.GetString(r.GetOrdinal("EDESCRIPTION")),
                Correction = r.GetString(r.GetOrdinal("ECORRECTION")),
                Closed = r.GetDateTime(r.GetOrdinal("ECLOSED")),
                Note = r.GetString(r.GetOrdinal("ENOTE")),
                Mode = ColumnExists(r, "EMODE") ? (MODE)(UInt16)r.GetInt32(r.GetOrdinal("EMODE")) : MODE.NONE,
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("EHASH")),
                #endregion Propriety
            };
            return e;
        }

        public override string ToString()
        {
            return When.ToString() + " " + Description;
        }
    }
}
