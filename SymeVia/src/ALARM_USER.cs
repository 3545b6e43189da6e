/*
 * Holds a record of Name, Description, EMail, Phone and Enabled and Deleted flags. Get fills it
 * and its stored hash from one row. Hashing feeds the four trimmed strings and then the two flags
 * into the ITEM SHA-256 chain. ToString shows the name.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class ALARM_USER : ITEM
    {
        public string Name;
        public string Description;
        public string EMail;
        public string Phone;
        public bool Enabled;
        public bool Deleted;

        private void Init()
        {
            Name = string.Empty;
            Description = string.Empty;
            EMail = string.Empty;
            Phone = string.Empty;
            Enabled = false;
            Deleted = false;
        }

        /// <summary>
        /// Trimming means whitespace around any text field leaves the hash unchanged. The order of
        /// these fields must match the order that produced the stored hashes, or IsValid fails for
        /// existing rows.
        /// </summary>
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = System.Text.Encoding.UTF8.GetBytes(Name.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = System.Text.Encoding.UTF8.GetBytes(Description.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = System.Text.Encoding.UTF8.GetBytes(EMail.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = System.Text.Encoding.UTF8.GetBytes(Phone.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(Enabled); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(Deleted); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }
        public ALARM_USER() { Init(); }

        static public ALARM_USER Get(IDataReader r)
        {
            // Every text column here is read without a DBNull check, unlike the description in
            // ALARM_GROUP.
            ALARM_USER o = new ALARM_USER() 
            {
                Id = r.GetInt32(r.GetOrdinal("AUID")),
                Name = r.GetString(r.GetOrdinal("AUNAME")),
                Description = r.GetString(r.GetOrdinal("AUDESCRIPTION")),
                EMail = r.GetString(r.GetOrdinal("AUEMAIL")),
                Phone = r.GetString(r.GetOrdinal("AUPHONE")),
                Enabled = r.GetBoolean(r.GetOrdinal("AUENABLED")),
                Deleted = r.GetBoolean(r.GetOrdinal("AUDELETED")),
                Hash = r.GetString(r.GetOrdinal("AUHASH")) 
            };

            return o;
        }

        public override string ToString()
        {
            return Name;
        }


    }
}
