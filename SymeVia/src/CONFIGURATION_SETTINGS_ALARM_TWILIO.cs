/*
 * Shares the from, account_sid and auth_token strings between the SMS and voice alarm senders,
 * which serialize these protected fields themselves. It sets them to empty on construction and
 * requires all three to be non-empty in Valid. In Changes it reports each of them that differs
 * from any other instance of a class derived from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SymeVia
{
    public abstract class CONFIGURATION_SETTINGS_ALARM_TWILIO : CONFIGURATION_SETTINGS
    {
        protected string from;
        protected string account_sid;
        protected string auth_token;

        public string From { get => from; set => from = value; }
        public string Account_sid { get => account_sid; set => account_sid = value; }
        public string Auth_token { get => auth_token; set => auth_token = value; }

        private void Init()
        {
            from = string.Empty;
            account_sid = string.Empty;
            auth_token = string.Empty;
        }
        /// <summary>
        /// Runs before any derived constructor body, so the three strings are already empty when
        /// the derived Init runs.
        /// </summary>
        protected CONFIGURATION_SETTINGS_ALARM_TWILIO(DateTime when) : base(when)
        {
            Init();
        }
        public override bool Valid
        {
            get
            {
                if (!base.Valid)
                    return false;
                if (from.Equals(string.Empty))
                    return false;
                if (account_sid.Equals(string.Empty))
                    return false;
                if (auth_token.Equals(string.Empty))
                    return false;
                return true;
            }
        }
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            List<CHANGE> lst = base.Changes(settings);
            // The check accepts any derived class, so comparing an SMS setting with a voice
            // setting still compares these three fields.
            if ((settings != null) && (settings is CONFIGURATION_SETTINGS_ALARM_TWILIO))
            {
                CONFIGURATION_SETTINGS_ALARM_TWILIO fld = (CONFIGURATION_SETTINGS_ALARM_TWILIO)settings;

                if (!fld.from.Equals(from))
                    lst.Add(new CHANGE("from", fld.from, from));
                if (!fld.account_sid.Equals(account_sid))
                    lst.Add(new CHANGE("account_sid", fld.account_sid, account_sid));
                if (!fld.auth_token.Equals(auth_token))
                    lst.Add(new CHANGE("auth_token", fld.auth_token, auth_token));
            }
            return lst;
        }

   }   
}
