/*
 * Places an alarm as a Twilio phone call that reads the message aloud. Send runs the same
 * configuration and settings checks as the SMS sender, escapes the message, wraps it in an inline
 * TwiML document with the configured voice and language, and asks Twilio to call the address from
 * the configured number. It returns the call Sid on success or an error text, logging failures
 * instead of throwing them.
 */
using log4net;
using log4net.Core;
using System;
using System.IO;
using System.Security;
using System.Text;
using Twilio;
using Twilio.Http;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace RalroTor
{
    public class ALARM_SENDER_VOICE_TWILIO : ALARM_SENDER
    {
        public static String PREFIX = "VOICE:";

        private void Init()
        {
        }

        public ALARM_SENDER_VOICE_TWILIO(ILog logger, SymeVia.CONFIGURATION configuration) : base(logger, configuration)
        {
            Init();
        }


        public override string Send(string address, string message, string subject = "")
        {
            try
            {
                if (configuration == null)
                {
                    string error = "VOICE TWILIO configuration not valid";
                    Log(Level.Error, error);
                    return error;
                }

                // C4D derives the voice-specific settings, including Voice and Language, from the
                // generic configuration; a null or invalid result stops the send before any Twilio
                // call.
                SymeVia.CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO settings = SymeVia.CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO.C4D(configuration);

                if (settings == null || !settings.Valid)
                {
                    string error = "VOICE TWILIO Invalid configuration settings";
                    Log(Level.Error, error);
                    return error;
                }

                // The message is XML-escaped because it is embedded in TwiML; e.g. "A<B & C"
                // becomes "A&lt;B &amp; C".
                string xmlFreeMessage = SecurityElement.Escape(message);

                Log(Level.Info, "Sending voice call to:" + address);
                Log(Level.Debug, " Text:" + xmlFreeMessage);
                Log(Level.Debug, " Voice:" + settings.Voice);
                Log(Level.Debug, " Language:" + settings.Language);

                // Initialize the client
                TwilioClient.Init(settings.Account_sid, settings.Auth_token);

                // For Voice V, Language L and message "Tank full" the built document is
                // <Response><Say voice="V" language="L">Tank full</Say></Response>, and Twilio
                // speaks the Say text when the call is answered.
                StringBuilder sb = new StringBuilder();
                sb.Append("<Response>");
                sb.Append("<Say voice=\"");
                sb.Append(settings.Voice);
                sb.Append("\" language=\"");
                sb.Append(settings.Language);
                sb.Append("\">");
                sb.Append(xmlFreeMessage);
                sb.Append("</Say>");
                sb.Append("</Response>");
                var twiml = new Twilio.Types.Twiml(sb.ToString());

                // The TwiML is sent inline with the create request, so Twilio needs no URL to
                // fetch call instructions from; the returned resource's Sid becomes the result.
                var callResource = CallResource.Create(
                    to: new Twilio.Types.PhoneNumber(address),
                    from: new Twilio.Types.PhoneNumber(settings.From),
                    twiml: twiml);

                return callResource.Sid;
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "Error sending alarm voice call", ex);
                return ex.Message;
            }
        }
    }
}
