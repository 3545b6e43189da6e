/*
 * Holds a record with a name, a description and Enabled and Deleted flags, checked against a
 * stored hash through the ITEM base. Get builds one instance from a data-reader row and copies the
 * stored hash as it is. The base DoHash or IsValid then recomputes that hash by running the Id,
 * this class's Hashing fields and the salt bytes through SHA-256. ToString returns the name alone.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class ALARM_GROUP : ITEM
    {
        public string Name;
        public string Description;
        public Boolean Enabled;
        public bool Deleted;
        private void Init()
        {
            Name = string.Empty;
            Description = String.Empty;
            Enabled = false;
            Deleted = false;
        }
        /// <summary>
        /// Field order is part of the hash. Name and description are trimmed before UTF-8 encoding,
        /// so "Alarm " and "Alarm" hash alike, and each bool adds one byte.
        /// </summary>
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = System.Text.Encoding.UTF8.GetBytes(Name.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = System.Text.Encoding.UTF8.GetBytes(Description.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(Enabled); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(Deleted); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }

        public ALARM_GROUP() { Init(); }

        static public ALARM_GROUP Get(IDataReader r)
        {
            ALARM_GROUP a = new ALARM_GROUP() 
            {
                Id = r.GetInt32(r.GetOrdinal("AGID")),
                Name = r.GetString(r.GetOrdinal("AGNAME")),
                Description = r.IsDBNull(r.GetOrdinal("AGDESCRIPTION")) ? string.Empty : r.GetString(r.GetOrdinal("AGDESCRIPTION")),
                Enabled = r.GetBoolean(r.GetOrdinal("AGENABLED")),
                Deleted = r.GetBoolean(r.GetOrdinal("AGDELETED")),
                Hash = r.GetString(r.GetOrdinal("AGHASH")) 
            };

            return a;
        }

        public override string ToString()
        {
            return Name;
        }


    }
}
