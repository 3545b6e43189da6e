/*
 * Holds the alarm email sender address, SMTP server, port, credentials and MailKit
 * SecureSocketOptions, and converts them to and from a versioned byte form. Data writes a UInt16
 * version followed by the six fields, with the socket option stored as an int. Data2Object reads
 * them back in the same order into a new instance, reached through the C4D factories. Valid
 * requires the sender and server, and Changes lists each field that differs from another instance
 * of this class.
 */
using MailKit.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_ALARM_EMAIL_MK : CONFIGURATION_SETTINGS
    {
        /// <summary>
        /// Version prefix of the byte form; changing the field list needs a new constant and a
        /// matching case in Data2Object.
        /// </summary>
        private const UInt16 VERSION_1 = 1;
        private const UInt16 CURRENT_VERSION = VERSION_1;

        private string from;

        private string smtp;
        private UInt16 port;
        private string user;
        private string password;
        private SecureSocketOptions secureSocketOptions;

        public string From { get => from; set => from = value; }
        public string Smtp { get => smtp; set => smtp = value; }
        public UInt16 Port { get => port; set => port = value; }
        public string User { get => user; set => user = value; }
        public string Password { get => password; set => password = value; }
        public SecureSocketOptions SecureSocketOptions { get => secureSocketOptions; set => secureSocketOptions = value; }

        /// <summary>
        /// Defaults are empty strings, port 25 and SecureSocketOptions.Auto, which leaves the
        /// choice of SSL/TLS handling to MailKit.
        /// </summary>
        private void Init()
        {
            from = string.Empty;

            smtp = string.Empty;
            port = 25;
            user = string.Empty;
            password = string.Empty;
            secureSocketOptions = SecureSocketOptions.Auto;
        }

        public override byte[] Data
        {
            get
            {
                // The byte form carries no field names, so the write order must match the reads in
                // Data2Object.
                List<byte> data = new List<byte>();
                ByteConverter.Add(data, CURRENT_VERSION);
                ByteConverter.Add(data, from);
                ByteConverter.Add(data, smtp);
                ByteConverter.Add(data, port);
                ByteConverter.Add(data, user);
                ByteConverter.Add(data, password);
                // The enum is stored as its int value and cast back on decoding, so the numeric
                // values of the SecureSocketOptions members define the stored form.
                ByteConverter.Add(data, (int)secureSocketOptions);
                return data.ToArray();
            }
        }

        protected override object Data2Object(DateTime when, List<byte> data)
        {
            // Returns null for null or empty input and for any version other than VERSION_1.
            if (data == null || data.Count <= 0)
                return null;
            CONFIGURATION_SETTINGS_ALARM_EMAIL_MK fld = new CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(when);
            switch (ByteConverter.GetUint16(data))
            {
                case VERSION_1:
                    // A read failure is written to the console and fld is still returned, holding
                    // the fields read before the failure and Init defaults for the rest, such as
                    // Auto for the socket option.
                    try
                    {
                        fld.from = ByteConverter.GetString(data);
                        fld.smtp = ByteConverter.GetString(data);
                        fld.port = ByteConverter.GetUint16(data);
                        fld.user = ByteConverter.GetString(data);
                        fld.password = ByteConverter.GetString(data);
                        fld.secureSocketOptions = (SecureSocketOptions)ByteConverter.GetInt(data);                      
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
                // Only sender and server are required; user and password may stay empty.
                if (from.Equals(string.Empty))
                    return false;
                if (smtp.Equals(string.Empty))
                    return false;
                return true;
            }
        }

        public CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(DateTime when) : base(when)
        {
            Init();
        }
        /// <summary>
        /// The instance built here only gives access to Data2Object, which returns its own new
        /// instance or null.
        /// </summary>
        public static CONFIGURATION_SETTINGS_ALARM_EMAIL_MK C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_ALARM_EMAIL_MK)new CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(when).Data2Object(when, data);
        }
        public static CONFIGURATION_SETTINGS_ALARM_EMAIL_MK C4D(CONFIGURATION configuration)
        {
            // Checks for ALARM_SENDER_EMAIL_MK, a different type from the one
            // CONFIGURATION_SETTINGS_ALARM_EMAIL accepts, and returns null on a mismatch or a null
            // configuration.
            if (configuration == null || configuration.Type != CONFIGURATION.TYPE.ALARM_SENDER_EMAIL_MK)
                return null;
            else
                return (CONFIGURATION_SETTINGS_ALARM_EMAIL_MK)new CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(configuration.When).Data2Object(configuration);
        }
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            List<CHANGE> lst = base.Changes(settings);
            // Each CHANGE gets the field name, then the other instance's value, then this one's;
            // port and the socket option are compared by value and shown as text.
            if ((settings != null) && (settings is CONFIGURATION_SETTINGS_ALARM_EMAIL_MK))
            {
                CONFIGURATION_SETTINGS_ALARM_EMAIL_MK fld = (CONFIGURATION_SETTINGS_ALARM_EMAIL_MK)settings;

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
                if (!fld.secureSocketOptions.Equals(secureSocketOptions))
                    lst.Add(new CHANGE("secureSocketOptions", fld.secureSocketOptions.ToString(), secureSocketOptions.ToString()));
            }
            return lst;
        }


    }   
}
