/*
 * Records a serial together with a time. It is built directly or by Get from the RN-prefixed
 * columns, and fingerprinted over When followed by the trimmed serial.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    public class RECEIVED_NODE : ITEM
    {
        #region Properties

        public DateTime When;
        public string Serial;

        #endregion Properties

        private void Init()
        {
            When = DateTime.Now;
            Serial = string.Empty;
        }

        public RECEIVED_NODE()
        {
            Init();
        }

        /// <summary>
        /// Skips Init and stores the arguments as given. Serial must not be null, because Hashing
        /// calls Trim on it.
        /// </summary>
        public RECEIVED_NODE(DateTime When, string Serial)
        {
            this.When = When;
            this.Serial = Serial;
        }

        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = DateBytes(When);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Serial.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        public static RECEIVED_NODE Get(IDataReader r)
        {
            // Both columns must be non-NULL. RNHASH is copied as stored.
            RECEIVED_NODE rn = new RECEIVED_NODE
            {
                Id = r.GetInt32(r.GetOrdinal("RNID")),
                When = r.GetDateTime(r.GetOrdinal("RNWHEN")),
                Serial = r.GetString(r.GetOrdinal("RNSERIAL")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("RNHASH")),
                #endregion Propriety
            };
            return rn;
        }

        public override string ToString()
        {
            return Serial;
        }
    }
}
