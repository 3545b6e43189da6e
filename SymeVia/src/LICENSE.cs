/*
 * Holds a license row: MID, the When time, a count and an expiry. Get loads it, Hashing
 * fingerprints MID, When, Count and Expiry in that order, and ToString shows MID.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    public class LICENSE : ITEM
    {
        #region Properties

        /// <summary>
        /// Loaded from the LMAC column, not from a column named after the field.
        /// </summary>
        public string MID;
        public DateTime When;
        public int Count;
        public DateTime Expiry;

        #endregion Properties

        private void Init()
        {
            MID = string.Empty;
            When = DateTime.Now;
            Count = 0;
            Expiry = DateTime.Now;
        }

        public LICENSE()
        {
            Init();
        }

        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = Encoding.UTF8.GetBytes(MID.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(When);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            // Count adds four bytes, so any change to it changes the fingerprint.
            b = BitConverter.GetBytes(Count);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(Expiry);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        public static LICENSE Get(IDataReader r)
        {
            // Every column must be non-NULL, and LHASH is copied as stored. The order in which
            // columns are read here does not affect the fingerprint, which follows the order in
            // Hashing.
            LICENSE l = new LICENSE
            {
                Id = r.GetInt32(r.GetOrdinal("LID")),
                When = r.GetDateTime(r.GetOrdinal("LWHEN")),
                MID = r.GetString(r.GetOrdinal("LMAC")),
                Count = r.GetInt32(r.GetOrdinal("LCOUNT")),
                Expiry = r.GetDateTime(r.GetOrdinal("LEXPIRY")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("LHASH")),
                #endregion Propriety
            };
            return l;
        }

        public override string ToString()
        {
            return MID.ToString();
        }
    }
}
