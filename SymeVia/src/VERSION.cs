/*
 * Holds a named version mark with a start time, and lists the known versions in the VERSIONS enum.
 * Last and Next walk that enum in value order. The Versions property maps the stored Name back to
 * an enum value. Get reads a row, and Hashing covers the trimmed name and the start time.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class VERSION : ITEM
    {
        public enum VERSIONS
        {
            V_NONE = 0,
            V_0 = 1,
            V_1 = 2,
            V_2 = 3,
            V_3 = 4,
            V_4 = 5,
        }

        /// <summary>
        /// Enum.GetValues sorts by value, so the last entry is the highest, currently V_4.
        /// </summary>
        static public VERSIONS Last ()
        {
            Array values = Enum.GetValues(typeof(VERSIONS));
            return (VERSIONS)values.GetValue(values.Length - 1);
        }
        /// <summary>
        /// Returns the value after the given one, so V_1 gives V_2. The last value, or a value not
        /// in the enum, gives Last().
        /// </summary>
        static public VERSIONS Next(VERSIONS version)
        {
            Array values = Enum.GetValues(typeof(VERSIONS));

            for (int i = 0; i < values.Length - 1; i++)
            {
                if (version == (VERSIONS)values.GetValue(i)) return (VERSIONS)values.GetValue(i + 1);
            }


            return Last();
        }


        public string Name;
        public DateTime From;

        private void Init()
        {
            Name = String.Empty;
            From = DateTime.Now;
        }
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = System.Text.Encoding.UTF8.GetBytes(Name.Trim()); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = DateBytes(From); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }
        public VERSION() { Init(); }

        public VERSIONS Versions
        {
            get 
            {
                // Name must equal an enum name exactly, case included: "V_2" yields V_2, but "v_2"
                // falls back to V_0.
                foreach (VERSIONS value in Enum.GetValues(typeof(VERSIONS)))
                    if (Name.Equals(value.ToString())) return value;

                return VERSIONS.V_0;
            }
        }

        static public VERSION Get(IDataReader r)
        {
            VERSION o = new VERSION()
            {
                Id = r.GetInt32(r.GetOrdinal("VID")),
                Name = r.GetString(r.GetOrdinal("VNAME")),
                From = r.GetDateTime(r.GetOrdinal("VFROM")),
                Hash = r.GetString(r.GetOrdinal("VHASH")),
            };

            return o;
        }
    }

}
