/*
 * Keeps a dated record for FId that covers From to To, with a name, an expiry and a battery value.
 * An open period is held as To = DateTime.MaxValue: Init sets it, Get maps a NULL HTO to it, and
 * ToString leaves the end blank for it. Hashing fingerprints the fields in the order they are
 * declared.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SymeVia
{
    public class HISTORY : ITEM
    {
        #region Properties

        public int FId;
        public DateTime From;
        public DateTime To;
        public string Name;
        public DateTime Expiry;
        public double BatteryValue;

        #endregion Properties

        private void Init()
        {
            FId = 0;
            From = DateTime.Now;
            // MaxValue marks a period that has no end yet.
            To = DateTime.MaxValue;
            Name = string.Empty;
            Expiry = DateTime.Now;
            BatteryValue = double.NaN;
        }

        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = BitConverter.GetBytes(FId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(From);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(To);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Name.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = DateBytes(Expiry);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(BatteryValue);
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        public HISTORY()
        {
            Init();
        }

        public static HISTORY Get(IDataReader r)
        {
            // HTO is the only column checked for NULL, and a NULL becomes MaxValue, so the record
            // reads as still open. HHASH is copied as stored.
            HISTORY h = new HISTORY
            {
                Id = r.GetInt32(r.GetOrdinal("HID")),
                FId = r.GetInt32(r.GetOrdinal("HFID")),
                From = r.GetDateTime(r.GetOrdinal("HFROM")),
                Name = r.GetString(r.GetOrdinal("HNAME")),
                Expiry = r.GetDateTime(r.GetOrdinal("HEXPIRY")),
                BatteryValue = r.GetDouble(r.GetOrdinal("HBATTERYVALUE")),
                To = r.IsDBNull(r.GetOrdinal("HTO")) ? DateTime.MaxValue : r.GetDateTime(r.GetOrdinal("HTO")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("HHASH")),
                #endregion Propriety
            };
            return h;
        }

        public override string ToString()
        {
            // An open period prints no end, for example "<From> -  | Logger A" with two spaces
            // between the dash and the bar.
            return From.ToString() + " - " + (To == DateTime.MaxValue ? string.Empty : To.ToString()) + " | " + Name;
        }
    }
}
