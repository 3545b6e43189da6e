/*
 * Provides the Id and Hash that every record type shares, plus the SHA-256 check built on them.
 * DoHash and IsValid both run the same steps: StartHash feeds the Id, the subclass's Hashing adds
 * its fields, and EndHash finishes with the SALTS bytes. The digest becomes a 64-character
 * upper-case hex string. DoHash stores it in Hash, while IsValid compares it with the stored
 * value.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    internal class SALTS
    {
        public SALTS() { return; }
        public static Byte[] salts = { 0x00, 0x00, 0x00, 0x00 };
    }

    [System.Serializable]
    public abstract class ITEM
    {
        public int Id;
        public string Hash;

        protected abstract void Hashing(SHA256 sha, VERSION.VERSIONS version);
        /// <summary>
        /// Matches the schema table's ColumnName exactly, whereas ColumnExists below ignores case.
        /// </summary>
        protected static bool HasColumn(IDataReader Reader, string ColumnName) 
        {
            foreach (DataRow Row in Reader.GetSchemaTable().Rows)
            {
                if (Row["ColumnName"].ToString() == ColumnName) return true;
            }
            return false;
        }
        private void Init()
        {
            Id = 0;
            Hash = String.Empty;    
        }
        public ITEM() { Init(); }

        protected static string ByteArray2String(byte[] array)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < array.Length; i++)
            {
                builder.Append(String.Format("{0:X2}", array[i]));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns the array it is given unchanged, so wrapping a value in it never alters the
        /// hash.
        /// </summary>
        protected byte[] DebugHash(byte[] data) { return data; }
        private SHA256 StartHash()
        {
            SHA256 sha = SHA256.Create();
            byte[] Bytes = DebugHash(BitConverter.GetBytes(Id));
            sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            return sha;
        }
        private byte[] EndHash(SHA256 sha)
        {
            byte[] Bytes = DebugHash(SALTS.salts ?? new byte[0]);
            sha.TransformFinalBlock(Bytes, 0, Bytes.Length);
            return sha.Hash;
        }

        /// <summary>
        /// Keeps whole milliseconds only: 10,000 ticks make one, so 25,000 ticks become 2, written
        /// as eight bytes.
        /// </summary>
        protected byte[] DateBytes(DateTime date)
        {
            Int64 milliseconds = date.Ticks / TimeSpan.TicksPerMillisecond;
            return BitConverter.GetBytes( milliseconds );
        }


        public void DoHash(VERSION.VERSIONS version)
        {
            SHA256 sha = StartHash();
            Hashing(sha, version);
            Hash = ByteArray2String(EndHash(sha));
        }
        public bool IsValid(VERSION.VERSIONS version)
        {
            SHA256 sha = StartHash();
            Hashing(sha, version);
            string calc = ByteArray2String(EndHash(sha));
            // The comparison is case-sensitive, so a stored hash must be in the upper-case hex
            // that ByteArray2String produces.
            return calc.Equals(Hash);
        }

        protected static bool ColumnExists(System.Data.IDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

}
