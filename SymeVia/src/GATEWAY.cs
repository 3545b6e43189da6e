/*
 * Holds a named, typed record with an optional binary payload and a version string. Get reads it
 * from a row, mapping a null GDATA to null and a null GVERSION to an empty string. Hashing chains
 * name, type, payload and version into the ITEM hash. ToString returns the name.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class GATEWAY : ITEM
    {
        public enum TYPE
        {
            NONE = 0,
            EAPL = 1,
            LORA_GATEWAY = 2,
            LORA_RECEIVER = 3,
        }
        public string Name;
        public TYPE Type;
        public Byte[] Data;
        public string Version;
        
        private void Init()
        {
            Name = String.Empty;
            Type = TYPE.NONE;
            Data = null;
            Version = string.Empty;
        }
        public GATEWAY() { Init(); }
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = System.Text.Encoding.UTF8.GetBytes(Name.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes((int)Type); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            // A null payload adds no bytes, so it hashes the same as an empty one. The payload
            // sits between Type and Version in the chain.
            if (Data != null) sha.TransformBlock(Data, 0, Data.Length, null, 0);
            Bytes = System.Text.Encoding.UTF8.GetBytes(Version.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }
        
        static public GATEWAY Get(IDataReader r)
        {
            // GTYPE is read as a 16-bit value and cast to TYPE without a range check.
            GATEWAY G = new GATEWAY()
            {
                Id = r.GetInt32(r.GetOrdinal("GID")),
                Name = r.GetString(r.GetOrdinal("GNAME")),
                Type = (TYPE)r.GetInt16(r.GetOrdinal("GTYPE")),
                Data = r.IsDBNull(r.GetOrdinal("GDATA")) ? null : (Byte[])r.GetValue(r.GetOrdinal("GDATA")),
                Version = r.IsDBNull(r.GetOrdinal("GVERSION")) ? string.Empty : r.GetString(r.GetOrdinal("GVERSION")),
                Hash = r.GetString(r.GetOrdinal("GHASH")),
            };

            return G;
        }

        public override string ToString()
        {
            return Name;
        }

    }
}
