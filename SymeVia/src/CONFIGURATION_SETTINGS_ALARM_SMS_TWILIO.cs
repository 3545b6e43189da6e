/*
 * Provides the SMS alarm sender built on the from, account_sid and auth_token fields of
 * CONFIGURATION_SETTINGS_ALARM_TWILIO, adding only its own versioned byte form and its decoding.
 * Data writes a UInt16 version and the three inherited strings. Data2Object reads them back in
 * that order into a new instance. Validity and change listing come entirely from the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO : CONFIGURATION_SETTINGS_ALARM_TWILIO
    {
        private const UInt16 VERSION_1 = 1;
        private const UInt16 CURRENT_VERSION = VERSION_1;

        /// <summary>
        /// Empty because the base constructor already sets the three inherited strings to empty.
        /// </summary>
        private void Init()
        {
        }
        public override byte[] Data
        {
            get
            {
                // Writes the version, then from, account_sid and auth_token, the same prefix the
                // voice sender writes; nothing follows it here.
                List<byte> data = new List<byte>();
                ByteConverter.Add(data, CURRENT_VERSION);
                ByteConverter.Add(data, from);
                ByteConverter.Add(data, account_sid);
                ByteConverter.Add(data, auth_token);
              
                return data.ToArray();
            }
        }

        protected override object Data2Object(DateTime when, List<byte> data)
        {
            // Returns null for null or empty input and for any version other than VERSION_1.
            if (data == null || data.Count <= 0)
                return null;
            CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO fld = new CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO(when);
            switch (ByteConverter.GetUint16(data))
            {
                case VERSION_1:
                    // A read failure is written to the console and fld is still returned, holding
                    // the strings read before the failure and empty strings for the rest.
                    try
                    {
                        fld.from = ByteConverter.GetString(data); 
                        fld.account_sid = ByteConverter.GetString(data);
                        fld.auth_token = ByteConverter.GetString(data);                        
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    return fld;
            }
            return null;
        }

        public CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO(DateTime when) : base(when)
        {
            Init();
        }
     
        public override bool Valid
        {
            get
            {
                // Adds no rule of its own; the base requires all three strings to be non-empty.
                return base.Valid;
            }
        }

        public static CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO)new CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO(when).Data2Object(when, data);
        }
        public static CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO C4D(CONFIGURATION configuration)
        {
            // Returns null unless the configuration has type ALARM_SENDER_SMS_TWILIO; otherwise
            // the inherited Data2Object overload does the decoding.
            if (configuration == null || configuration.Type != CONFIGURATION.TYPE.ALARM_SENDER_SMS_TWILIO)
                return null;
            else
                return (CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO)new CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO(configuration.When).Data2Object(configuration);
        }
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            // The base comparison already covers every field this class holds.
            List<CHANGE> lst = base.Changes(settings);
            return lst;
        }

    }   
}
