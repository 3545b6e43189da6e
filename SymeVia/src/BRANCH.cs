/*
 * Holds one branch row. Get builds it from the B-prefixed columns of a data reader row, Hashing
 * feeds its fields into a SHA-256 fingerprint in a fixed order, and ToString picks the text to
 * display.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    public class BRANCH : ITEM
    {
        #region Properties

        public string Name;
        public string Label;
        public string Reference;
        public bool Deleted;

        #endregion Properties

        private void Init()
        {
            Name = string.Empty;
            Label = string.Empty;
            Reference = string.Empty;
            Deleted = false;
        }

        /// <summary>
        /// Feeds Name, Label and Reference as trimmed UTF-8, then Deleted as one byte, and ignores
        /// the version argument. Because of the trimming, " Main " and "Main" hash alike. The
        /// digest is completed by the caller, since only TransformBlock is used here.
        /// </summary>
        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = Encoding.UTF8.GetBytes(Name.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Label.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Reference.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(Deleted);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        public BRANCH()
        {
            Init();
        }

        public static BRANCH Get(IDataReader r)
        {
            // The initializer runs the constructor first, so each column overwrites a default from
            // Init. No column is checked for NULL, and BHASH is copied as stored rather than
            // recomputed.
            BRANCH b = new BRANCH
            {
                Id = r.GetInt32(r.GetOrdinal("BID")),
                Name = r.GetString(r.GetOrdinal("BNAME")),
                Label = r.GetString(r.GetOrdinal("BLABEL")),
                Reference = r.GetString(r.GetOrdinal("BREFERENCE")),
                Deleted = r.GetBoolean(r.GetOrdinal("BDELETED")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("BHASH")),
                #endregion Propriety
            };
            return b;
        }

        public override string ToString()
        {
            // An empty Label falls back to Name, so Label "" with Name "North" gives "North". A
            // Label made only of spaces is not empty and is returned as it is.
            return string.Empty.Equals(Label) ? Name : Label;
        }
    }
}
