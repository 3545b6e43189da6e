/*
 * Links two integer ids, GId and UId, as one hashed record. Get fills both ids and the stored hash
 * from a row, and Hashing adds the two ids in that order after the base's Id. ToString joins them
 * as GId|UId, so 3 and 7 give "3|7".
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class ALARM_GROUP_USER : ITEM
    {
        public int GId;
        public int UId;


        private void Init()
        {
            GId = 0;
            UId = 0;
        }        
        public ALARM_GROUP_USER() { Init(); }
        /// <summary>
        /// Each id adds four bytes, so swapping GId and UId changes the hash.
        /// </summary>
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = BitConverter.GetBytes(GId); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(UId); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }

        static public ALARM_GROUP_USER Get(IDataReader r)
        {
            ALARM_GROUP_USER g = new ALARM_GROUP_USER()
            {
                Id = r.GetInt32(r.GetOrdinal("AGUID")),
                GId = r.GetInt32(r.GetOrdinal("AGUAGID")),
                UId = r.GetInt32(r.GetOrdinal("AGUAUID")),
                Hash = r.GetString(r.GetOrdinal("AGUHASH")),
            };

            return g;
        }

        public override string ToString()
        {
            return GId.ToString() + "|" + UId;
        }

    }
}
