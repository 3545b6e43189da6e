/*
 * Describes a rule that links a source (kind, id, channel) to a destination (kind, id) for one
 * alarm type. Get reads the rule from a row and casts its small-integer codes to the enums.
 * Hashing adds all six values as four-byte ints after the base's Id. ToString renders the rule as
 * one line of text.
 */
using System;
using System.Text;
using System.Data;
using System.Security.Cryptography;

namespace SymeVia
{
    public class ALARM_MUSK : ITEM
    {
        public enum SOURCE
        {
            NONE = 0,
            SYSTEM = 1,
            CENTRE = 2,
            FRIDGE = 3,
            GATEWAY = 4,
            NODE = 5,
            SENSOR = 6,
        }

        public enum DESTINATION
        {
            NONE = 0, 
            GROUP = 1,
            USER = 2,
        }


        public ALARM_STATUS.ALARM_TYPE Type;
        public SOURCE Source;
        public int SourceId;
        public int SourceChannel;
        public DESTINATION Destination;
        public int DestinationId;

        private void Init()
        {
            // The ITEM constructor has already set Id to 0; this replaces it with -1, so a fresh
            // instance carries -1 until Get or a caller assigns an id.
            Id = -1;
            Type = ALARM_STATUS.ALARM_TYPE.NONE;
            Source = SOURCE.NONE;
            SourceId = -1;
            SourceChannel = -1;
            Destination = DESTINATION.NONE;
            DestinationId = -1;
        }
        public ALARM_MUSK() { Init(); }
        /// <summary>
        /// BitConverter has no enum overload, so each enum is cast to int. Each of the six values
        /// adds four bytes in this fixed order.
        /// </summary>
        protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
        {
            Byte[] Bytes = BitConverter.GetBytes((int)Type); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes((int)Source); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(SourceId); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(SourceChannel); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes((int)Destination); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
            Bytes = BitConverter.GetBytes(DestinationId); sha.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
        }
        
        static public ALARM_MUSK Get(IDataReader r)
        {
            // All columns except the two ids and the hash are read as 16-bit values. SourceChannel
            // widens to int, and the others are cast to their enums without a range check, so an
            // unknown code keeps its number.
            ALARM_MUSK m = new ALARM_MUSK() 
            {
                Id = r.GetInt32(r.GetOrdinal("AMID")),
                Type = (ALARM_STATUS.ALARM_TYPE)r.GetInt16(r.GetOrdinal("AMALARMTYPE")),
                Source = (SOURCE)r.GetInt16(r.GetOrdinal("AMSOURCE")),
                SourceId = r.GetInt32(r.GetOrdinal("AMSOURCEID")),
                SourceChannel = r.GetInt16(r.GetOrdinal("AMSOURCECHANNEL")),
                Destination = (DESTINATION)r.GetInt16(r.GetOrdinal("AMDESTINATION")),
                DestinationId = r.GetInt32(r.GetOrdinal("AMDESTINATIONID")),
                Hash = r.GetString(r.GetOrdinal("AMHASH"))
            };

            return m;
        }

        public override string ToString()
        {
            string sAlarmType = Type.ToString();
            string sSource = Source.ToString();
            string sDestination = Destination.ToString();

            // With Type NONE, Source SENSOR, SourceId 12, SourceChannel 3, Destination GROUP and
            // DestinationId 4, this gives "NONE From SENSOR (12 [3]) Destination GROUP (4)". An
            // undefined enum value prints as its number.
            return sAlarmType + " From " + sSource + " (" + SourceId + " [" + SourceChannel + "]) Destination " + sDestination + " (" + DestinationId + ")";
        }
    }
}
