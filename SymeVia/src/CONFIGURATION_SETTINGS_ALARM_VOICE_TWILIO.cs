/*
 * Adds a voice and a language string to the shared Twilio fields for the voice alarm sender, and
 * converts everything to and from a versioned byte form. Data writes a UInt16 version, the three
 * inherited strings and then voice and language. Data2Object reads them in the same order into a
 * new instance, reached through the C4D factories. Valid and Changes apply the base class rules
 * for the shared fields first and then check the two voice fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO : CONFIGURATION_SETTINGS_ALARM_TWILIO
    {
        /// <summary>
        /// Version prefix of the byte form; VERSION_1 data holds exactly five strings after it.
        /// </summary>
        private const UInt16 VERSION_1 = 1;
        private const UInt16 CURRENT_VERSION = VERSION_1;

        private string voice;
        private string language;

        public string Voice { get => voice; set => voice = value; }
        public string Language { get => language; set => language = value; }

        /// <summary>
        /// Runs after the base constructor, so a new instance has the voice "woman" and the
        /// language tag "it-IT", but its shared strings stay empty and Valid stays false until they
        /// are set.
        /// </summary>
        private void Init()
        {
            voice = "woman";
            language = "it-IT";
        }

        public override byte[] Data
        {
            get
            {
                // Inherited fields come first and the voice fields last; Data2Object reads in the
                // same order, so both sides must change together.
                List<byte> data = new List<byte>();
                ByteConverter.Add(data, CURRENT_VERSION);

                ByteConverter.Add(data, from);
                ByteConverter.Add(data, account_sid);
                ByteConverter.Add(data, auth_token);

                ByteConverter.Add(data, voice);
                ByteConverter.Add(data, language);
              
                return data.ToArray();
            }
        }

        protected override object Data2Object(DateTime when, List<byte> data)
        {
            // Returns null for null or empty input and for any version other than VERSION_1.
            if (data == null || data.Count <= 0)
                return null;
            CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO fld = new CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO(when);
            switch (ByteConverter.GetUint16(data))
            {
                case VERSION_1:
                    // A read failure is written to the console and fld is still returned, holding
                    // the strings read before the failure and Init defaults for the rest, such as
                    // "woman" and "it-IT" if only the voice fields fail.
                    try
                    {
                        fld.from = ByteConverter.GetString(data);
                        fld.account_sid = ByteConverter.GetString(data);
                        fld.auth_token = ByteConverter.GetString(data);

                        fld.voice = ByteConverter.GetString(data);
                        fld.language = ByteConverter.GetString(data);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    return fld;
            }
            return null;
        }

        public CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO(DateTime when) : base(when)
        {
            Init();
        }

        public override bool Valid
        {
            get
            {
                // The base check runs first and rejects any empty shared string before voice and
                // language are looked at.
                if (!base.Valid)
                    return false;
                if (voice.Equals(string.Empty))
                    return false;
                if (language.Equals(string.Empty))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// The instance built here only gives access to Data2Object, which returns its own new
        /// instance or null.
        /// </summary>
        public static CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO)new CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO(when).Data2Object(when, data);
        }
        public static CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO C4D(CONFIGURATION configuration)
        {
            // Returns null unless the configuration has type ALARM_SENDER_VOICE_TWILIO; otherwise
            // the inherited Data2Object overload does the decoding.
            if (configuration == null || configuration.Type != CONFIGURATION.TYPE.ALARM_SENDER_VOICE_TWILIO)
                return null;
            else
                return (CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO)new CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO(configuration.When).Data2Object(configuration);
        }
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            List<CHANGE> lst = base.Changes(settings);
            // The base has already added entries for the shared fields; here only voice and
            // language are compared, each CHANGE getting the other instance's value before this
            // one's.
            if ((settings != null) && (settings is CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO))
            {
                CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO fld = (CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO)settings;

                if (!fld.voice.Equals(voice))
                    lst.Add(new CHANGE("voice", fld.voice, voice));
                if (!fld.language.Equals(language))
                    lst.Add(new CHANGE("language", fld.language, language));
                
            }
            return lst;
        }
    }   
}
