/*
 * Serialises values into a growing List<byte> and reads them back from the front of such a list. A
 * record is built by a series of Add calls and parsed by the matching Get calls in the same order.
 * Every Get removes the bytes it consumes, so the list works as a cursor that each read moves
 * forward. Numbers go through BitConverter and so use the machine's byte order. Byte arrays and
 * strings carry a two-byte length prefix. CHANGE is a separate small record of one edited value
 * and the local time it was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SymeVia
{

    /// <summary>
    /// One recorded edit: the name of the changed item with its old and new text, stamped when it
    /// is constructed.
    /// </summary>
    public class CHANGE
    {
        public DateTime When;
        public string What;
        public string OldValue;
        public string NewValue;
        public CHANGE(string what, string oldValue, string newValue)
        {
            // Local clock time at construction, not a time passed in by the caller.
            When = DateTime.Now;
            What = what;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    /* Metodi statici di conversione in formato byte */
    public class ByteConverter
    {
        /// <summary>
        /// Writes a two-byte length and then the raw bytes. A null array is written as length 0
        /// with no body, the same as an empty one. Unlike the other Add overloads, this one does
        /// not check data for null.
        /// </summary>
        public static void Add(List<byte> data, byte[] bytes)
        {
            foreach (byte b in BitConverter.GetBytes((ushort)(bytes != null ? bytes.Length : 0)))
                data.Add(b);
            if (bytes != null)
            { 
                foreach (byte b in bytes)
                    data.Add(b);
            }
        }
        /// <summary>
        /// The prefix is the UTF-8 byte count, not the character count: "è" takes two bytes, so a
        /// one-letter string writes a length of 2 followed by two bytes. Exceptions are written to
        /// the console rather than thrown.
        /// </summary>
        public static void Add(List<byte> data, string v)
        {
            if (data == null)
                return;
            try
            {
                // A null string is written as an empty one.
                byte[] bytes = Encoding.UTF8.GetBytes(v ?? string.Empty);
                ushort len = bytes.Length < 65535 ? (ushort)bytes.Length : (ushort)65534;
                byte[] uint16bs = BitConverter.GetBytes(len);
                foreach (byte b in uint16bs)
                    data.Add(b);
                foreach (byte b in bytes)
                    data.Add(b);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Two bytes in machine byte order, with no length prefix.
        /// </summary>
        public static void Add(List<byte> data, ushort v)
        {
            if (data == null)
                return;
            try
            {
                byte[] bytes = BitConverter.GetBytes(v);
                foreach (byte t in bytes)
                    data.Add(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Four bytes. The int and uint overloads take the same space, so the reader must use the
        /// type the writer used to get the sign right.
        /// </summary>
        public static void Add(List<byte> data, int v)
        {
            if (data == null)
                return;
            try
            {
                byte[] bytes = BitConverter.GetBytes(v);
                foreach (byte t in bytes)
                    data.Add(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        public static void Add(List<byte> data, uint v)
        {
            if (data == null)
                return;
            try
            {
                byte[] bytes = BitConverter.GetBytes(v);
                foreach (byte t in bytes)
                    data.Add(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// One byte: 1 for true and 0 for false.
        /// </summary>
        public static void Add(List<byte> data, bool v)
        {
            if (data == null)
                return;
            try
            {
                byte[] bytes = BitConverter.GetBytes(v);
                foreach (byte t in bytes)
                    data.Add(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Stored as the 8-byte tick count, so the full TimeSpan, including sub-millisecond
        /// precision, round-trips.
        /// </summary>
        public static void Add(List<byte> data, TimeSpan v)
        {
            if (data == null)
                return;
            try
            {
                byte[] bytes = BitConverter.GetBytes(v.Ticks);
                foreach (byte t in bytes)
                    data.Add(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Only the ticks are stored, so the DateTimeKind is lost and GetDateTime returns an
        /// Unspecified value.
        /// </summary>
        public static void Add(List<byte> data, DateTime v)
        {
            if (data == null)
                return;
            try
            {
                byte[] bytes = BitConverter.GetBytes(v.Ticks);
                foreach (byte t in bytes)
                    data.Add(t);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Reads a two-byte length and then that many bytes. Returns null without touching data
        /// when fewer than two bytes remain. Once the prefix is read it stays consumed even if the
        /// body is missing. A length of 0, which Add writes for null or empty arrays, reads back as
        /// null rather than an empty array.
        /// </summary>
        public static byte[] GetBytes(List<byte> data)
        {
            // The zero only serves to get a buffer the size of a ushort, which is two bytes.
            ushort len = 0;
            byte[] uint16bs = BitConverter.GetBytes(len);
            if (data == null || data.Count < uint16bs.Length)
                return null;
            for (int i = 0; i < uint16bs.Length; i++)
                uint16bs[i] = data[i];
            data.RemoveRange(0, uint16bs.Length);
            len = BitConverter.ToUInt16(uint16bs, 0);
            // On this path the prefix has already been removed, so a short body leaves the list
            // two bytes shorter.
            if (len == 0 || data.Count < len)
                return null;
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < len; i++)
                bytes.Add(data[i]);
            data.RemoveRange(0, len);
            return bytes.ToArray();
        }
        /// <summary>
        /// Reads the prefix and UTF-8 body written by Add(List&lt;byte&gt;, string). Any shortage
        /// gives an empty string, so the caller cannot tell an empty value from a missing one.
        /// </summary>
        public static string GetString(List<byte> data)
        {
            ushort len = 0;
            byte[] uint16bs = BitConverter.GetBytes(len);
            if (data == null || data.Count < uint16bs.Length)
                return string.Empty;
            try
            {
                for (int i = 0; i < uint16bs.Length; i++)
                    uint16bs[i] = data[i];
                data.RemoveRange(0, uint16bs.Length);
                len = BitConverter.ToUInt16(uint16bs, 0);
                // A zero length passes through here and yields an empty string, with only the
                // prefix consumed.
                if (data.Count < len)
                    return string.Empty;
                byte[] bytes = new byte[len];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = data[i];
                data.RemoveRange(0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns 0 and consumes nothing when fewer than two bytes remain, which looks the same as
        /// a stored 0.
        /// </summary>
        public static ushort GetUint16(List<byte> data)
        {
            ushort len = 0;
            byte[] uint16bs = BitConverter.GetBytes(len);
            if (data == null || data.Count < uint16bs.Length)
                return len;
            try
            {
                for (int i = 0; i < uint16bs.Length; i++)
                    uint16bs[i] = data[i];
                data.RemoveRange(0, uint16bs.Length);
                return BitConverter.ToUInt16(uint16bs, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return len;
            }
        }
        /// <summary>
        /// Copies four bytes from the front, removes them and converts. Too few bytes gives 0 with
        /// data untouched.
        /// </summary>
        public static int GetInt(List<byte> data)
        {
            int value = 0;
            byte[] bytes = BitConverter.GetBytes(value);
            if (data == null || data.Count < bytes.Length)
                return value;
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = data[i];
                data.RemoveRange(0, bytes.Length);
                return BitConverter.ToInt32(bytes, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return value;
            }
        }
        public static uint GetUInt(List<byte> data)
        {
            uint value = 0;
            byte[] bytes = BitConverter.GetBytes(value);
            if (data == null || data.Count < bytes.Length)
                return value;
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = data[i];
                data.RemoveRange(0, bytes.Length);
                return BitConverter.ToUInt32(bytes, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return value;
            }
        }
        /// <summary>
        /// BitConverter.ToBoolean reads any nonzero byte as true.
        /// </summary>
        public static bool GetBool(List<byte> data)
        {
            bool value = false;
            byte[] bytes = BitConverter.GetBytes(value);
            if (data == null || data.Count < bytes.Length)
                return value;
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = data[i];
                data.RemoveRange(0, bytes.Length);
                return BitConverter.ToBoolean(bytes, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return value;
            }
        }
        /// <summary>
        /// Returns TimeSpan.Zero, leaving data untouched, when fewer than eight bytes remain.
        /// </summary>
        public static TimeSpan GetTimeSpan(List<byte> data)
        {
            TimeSpan value = new TimeSpan();
            byte[] bytes = BitConverter.GetBytes(value.Ticks);
            if (data == null || data.Count < bytes.Length)
                return value;
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = data[i];
                data.RemoveRange(0, bytes.Length);
                value = new TimeSpan(BitConverter.ToInt64(bytes, 0));
                return value;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return value;
            }
        }
        /// <summary>
        /// Returns the zero-tick DateTime when fewer than eight bytes remain. The ticks go through
        /// the DateTime constructor, so an out-of-range value throws and is printed. The zero-tick
        /// value is then returned with the eight bytes already removed.
        /// </summary>
        public static DateTime GetDateTime(List<byte> data)
        {
            DateTime datetime = new DateTime();
            byte[] bytes = BitConverter.GetBytes(datetime.Ticks);
            if (data == null || data.Count < bytes.Length)
                return datetime;
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = data[i];
                data.RemoveRange(0, bytes.Length);
                datetime = new DateTime(BitConverter.ToInt64(bytes, 0));
                return datetime;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return datetime;
            }
        }
    }
}
