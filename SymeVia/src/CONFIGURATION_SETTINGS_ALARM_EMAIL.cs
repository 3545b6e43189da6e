/*
 * Stores the sender address, SMTP server, port, credentials and SSL flag used to send alarm
 * emails, and converts them to and from a versioned byte form. Data writes a UInt16 version
 * followed by the six fields in a fixed order. Data2Object reads them back in that same order into
 * a new instance, and the C4D factories are the public entry points for decoding. Valid requires
 * the sender and server to be set, and Changes reports each field that differs from another
 * instance of this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_ALARM_EMAIL : CONFIGURATION_SETTINGS
    {
        /// <summary>
        /// Version prefix of the byte form; VERSION_1 data carries exactly six fields, so adding
        /// one needs a new version constant and a new case in Data2Object.
        /// </summary>
        private const UInt16 VERSION_1 = 1;
        private const UInt16 CURRENT_VERSION = VERSION_1;

        private string from;

        private string smtp;
        private UInt16 port;
        private string user;
        private string password;
        private bool useSSL;

        public string From { get => from; set => from = value; }
        public string Smtp { get => smtp; set => smtp = value; }
        public UInt16 Port { get => port; set => port = value; }
        public string User { get => user; set => user = value; }
        public string Password { get => password; set => password = value; }
        public bool UseSSL { get => useSSL; set => useSSL = value; }

        /// <summary>
        /// Defaults are empty strings, port 25 (the standard SMTP port) and SSL off; while from and
        /// smtp stay empty, Valid returns false.
        /// </summary>
        private void Init()
        {
            from = string.Empty;

            smtp = string.Empty;
            port = 25;
            user = string.Empty;
            password = string.Empty;
            useSSL = false;
        }

        public override byte[] Data
        {
            get
            {
                // The byte form carries no field names, so the field order here must match the
                // reads in Data2Object exactly.
                List<byte> data = new List<byte>();
                ByteConverter.Add(data, CURRENT_VERSION);
                ByteConverter.Add(data, from);
                ByteConverter.Add(data, smtp);
                ByteConverter.Add(data, port);
                ByteConverter.Add(data, user);
                ByteConverter.Add(data, password);
                ByteConverter.Add(data, useSSL);
                return data.ToArray();
            }
        }

        protected override object Data2Object(DateTime when, List<byte> data)
        {
            // Returns null for null or empty input and for any version other than VERSION_1.
            if (data == null || data.Count <= 0)
                return null;
            CONFIGURATION_SETTINGS_ALARM_EMAIL fld = new CONFIGURATION_SETTINGS_ALARM_EMAIL(when);
            switch (ByteConverter.GetUint16(data))
            {
                case VERSION_1:
                    // A read failure is written to the console and fld is still returned, holding
                    // the fields read before the failure and Init defaults for the rest.
                    try
                    {
                        fld.from = ByteConverter.GetString(data);
                        fld.smtp = ByteConverter.GetString(data);
                        fld.port = ByteConverter.GetUint16(data);
                        fld.user = ByteConverter.GetString(data);
                        fld.password = ByteConverter.GetString(data);
                        fld.useSSL = ByteConverter.GetBool(data);                      
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    return fld;
            }
            return null;
        }
        public override bool Valid
        {
            get
            {
                if (!base.Valid)
                    return false;
                // User and password may stay empty, so a server used without login still counts as
                // valid.
                if (from.Equals(string.Empty))
                    return false;
                if (smtp.Equals(string.Empty))
                    return false;
                return true;
            }
        }

        public CONFIGURATION_SETTINGS_ALARM_EMAIL(DateTime when) : base(when)
        {
            Init();
        }
        /// <summary>
        /// The instance built here only gives access to Data2Object, which returns its own new
        /// instance or null.
        /// </summary>
        public static CONFIGURATION_SETTINGS_ALARM_EMAIL C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_ALARM_EMAIL)new CONFIGURATION_SETTINGS_ALARM_EMAIL(when).Data2Object(when, data);
        }
        public static CONFIGURATION_SETTINGS_ALARM_EMAIL C4D(CONFIGURATION configuration)
        {
            // Returns null for a null configuration or one not of type ALARM_SENDER_EMAIL;
            // otherwise the inherited Data2Object overload taking the configuration does the
            // decoding.
            if (configuration == null || configuration.Type != CONFIGURATION.TYPE.ALARM_SENDER_EMAIL)
                return null;
            else
                return (CONFIGURATION_SETTINGS_ALARM_EMAIL)new CONFIGURATION_SETTINGS_ALARM_EMAIL(configuration.When).Data2Object(configuration);
        }
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            List<CHANGE> lst = base.Changes(settings);
            // Each CHANGE gets the field name, then the other instance's value, then this one's;
            // port and useSSL are turned into text first. Settings of any other type add nothing
            // beyond the base list.
            if ((settings != null) && (settings is CONFIGURATION_SETTINGS_ALARM_EMAIL))
            {
                CONFIGURATION_SETTINGS_ALARM_EMAIL fld = (CONFIGURATION_SETTINGS_ALARM_EMAIL)settings;

                if (!fld.from.Equals(from))
                    lst.Add(new CHANGE("from", fld.from, from));

                if (!fld.smtp.Equals(smtp))
                    lst.Add(new CHANGE("smtp", fld.smtp, smtp));
                if (!fld.port.Equals(port))
                    lst.Add(new CHANGE("port", fld.port.ToString(), port.ToString()));
                if (!fld.user.Equals(user))
                    lst.Add(new CHANGE("user", fld.user, user));
                if (!fld.password.Equals(password))
                    lst.Add(new CHANGE("password", fld.password, password));
                if (!fld.useSSL.Equals(useSSL))
                    lst.Add(new CHANGE("useSSL", fld.useSSL.ToString(), useSSL.ToString()));

            }
            return lst;
        }


   }   
}
