/*
 * Links FId to PId as one row. Get reads the pair and the row's own id from the FP-prefixed
 * columns, Hashing fingerprints FId then PId as four bytes each, and ToString prints both numbers.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    public class FRIDGEPROFILE : ITEM
    {
        #region Properties

        public int FId;
        public int PId;

        #endregion Properties

        private void Init()
        {
            FId = 0;
            PId = 0;
        }

        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = BitConverter.GetBytes(FId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(PId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        public FRIDGEPROFILE()
        {
            Init();
        }

        public static FRIDGEPROFILE Get(IDataReader r)
        {
            // Id comes from FPID, FId from FPFID and PId from FPPID. FPHASH is copied as stored.
            FRIDGEPROFILE f = new FRIDGEPROFILE
            {
                Id = r.GetInt32(r.GetOrdinal("FPID")),
                FId = r.GetInt32(r.GetOrdinal("FPFID")),
                PId = r.GetInt32(r.GetOrdinal("FPPID")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("FPHASH")),
                #endregion Propriety
            };
            return f;
        }

        public override string ToString()
        {
            // FId 3 and PId 7 give "3 7".
            return FId.ToString() + " " + PId.ToString();
        }
    }
}
