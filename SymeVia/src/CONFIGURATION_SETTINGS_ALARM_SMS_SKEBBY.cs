/*
 * Keeps the sender, quality, user and password strings for the SMS alarm sender, and converts them
 * to and from a versioned byte form. Data writes a UInt16 version followed by the four strings.
 * Data2Object reads them back in the same order into a new instance, reached through the C4D
 * factories. Valid needs user and password, and Changes lists each string that differs from
 * another instance of this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY : CONFIGURATION_SETTINGS
    {
        /// <summary>
        /// Version prefix of the byte form; VERSION_1 data holds exactly four strings after it.
        /// </summary>
        private const UInt16 VERSION_1 = 1;
        private const UInt16 CURRENT_VERSION = VERSION_1;

        private string from;

        private string quality;
        private string user;
        private string password;

        public string From { get => from; set => from = value; }
        public string Quality { get => quality; set => quality = value; }
        public string User { get => user; set => user = value; }
        public string Password { get => password; set => password = value; }

        /// <summary>
        /// All four strings start empty rather than null, so Valid and Changes can call Equals on
        /// them.
        /// </summary>
        private void Init()
        {
            from = string.Empty;

            quality = string.Empty;
            user = string.Empty;
            password = string.Empty;
        }

        public override byte[] Data
        {
            get
            {
                // The byte form carries no field names, so this write order must match the reads
                // in Data2Object.
                List<byte> data = new List<byte>();
                ByteConverter.Add(data, CURRENT_VERSION);
                ByteConverter.Add(data, from);
                ByteConverter.Add(data, quality);
                ByteConverter.Add(data, user);
                ByteConverter.Add(data, password);
                return data.ToArray();
            }
        }

        protected override object Data2Object(DateTime when, List<byte> data)
        {
            // Returns null for null or empty input and for any version other than VERSION_1.
            if (data == null || data.Count <= 0)
                return null;
            CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY fld = new CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY(when);
            switch (ByteConverter.GetUint16(data))
            {
                case VERSION_1:
                    // A read failure is written to the console and fld is still returned, holding
                    // the strings read before the failure and empty strings for the rest.
                    try
                    {
                        fld.from = ByteConverter.GetString(data);
                        fld.quality = ByteConverter.GetString(data);
                        fld.user = ByteConverter.GetString(data);
                        fld.password = ByteConverter.GetString(data);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    return fld;
            }
            return null;
        }
        
        public CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY(DateTime when) : base(when)
        {
            Init();
        }

        public override bool Valid
        {
            get
            {
                if (!base.Valid)
                    return false;
                // Only user and password are checked; from and quality may be empty in a valid
                // setting.
                if (user.Equals(string.Empty))
                    return false;
                if (password.Equals(string.Empty))
                    return false;               
                return true;
            }
        }

        /// <summary>
        /// The instance built here only gives access to Data2Object, which returns its own new
        /// instance or null.
        /// </summary>
        public static CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY)new CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY(when).Data2Object(when, data);
        }
        public static CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY C4D(CONFIGURATION configuration)
        {
            // Returns null for a null configuration or one not of type ALARM_SENDER_SMS_SKEBBY;
            // otherwise the inherited Data2Object overload taking the configuration does the
            // decoding.
            if (configuration == null || configuration.Type != CONFIGURATION.TYPE.ALARM_SENDER_SMS_SKEBBY)
                return null;
            else
                return (CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY)new CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY(configuration.When).Data2Object(configuration);
        }
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            List<CHANGE> lst = base.Changes(settings);
            // Each CHANGE gets the field name, then the other instance's value, then this one's;
            // settings of any other type add nothing beyond the base list.
            if ((settings != null) && (settings is CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY))
            {
                CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY fld = (CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY)settings;

                if (!fld.from.Equals(from))
                    lst.Add(new CHANGE("from", fld.from, from));

                if (!fld.quality.Equals(quality))
                    lst.Add(new CHANGE("quality", fld.quality, quality));
                if (!fld.user.Equals(user))
                    lst.Add(new CHANGE("user", fld.user, user));
                if (!fld.password.Equals(password))
                    lst.Add(new CHANGE("password", fld.password, password));

            }
            return lst;
        }


    }   
}
