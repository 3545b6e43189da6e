/*
 * Holds a data logger's name, expiry and battery reading. Get fills it from the D-prefixed
 * columns, Hashing fingerprints the three values in order, and ToString shows the name.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    public class DATALOGGER : ITEM
    {
        #region Properties

        public string Name;
        public DateTime Expiry;
        public double BatteryValue;

        #endregion Properties

        private void Init()
        {
            Name = string.Empty;
            Expiry = DateTime.Now;
            // NaN marks a battery value that has not been read. Hashing still adds its eight
            // bytes.
            BatteryValue = double.NaN;
        }

        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = Encoding.UTF8.GetBytes(Name.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(Expiry);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(BatteryValue);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        public DATALOGGER()
        {
            Init();
        }

        public static DATALOGGER Get(IDataReader r)
        {
            // Every column must be non-NULL. DHASH is copied as stored and not recomputed.
            DATALOGGER d = new DATALOGGER
            {
                Id = r.GetInt32(r.GetOrdinal("DID")),
                Name = r.GetString(r.GetOrdinal("DNAME")),
                Expiry = r.GetDateTime(r.GetOrdinal("DEXPIRY")),
                BatteryValue = r.GetDouble(r.GetOrdinal("DBATTERYVALUE")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("DHASH")),
                #endregion Propriety
            };
            return d;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
