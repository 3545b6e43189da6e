/*
 * Sends an alarm text as an SMS through Twilio's REST API. Send checks the inherited
 * configuration, derives the SMS settings from it with C4D, points the static Twilio client at the
 * account from those settings, and creates a message from the configured sender number to the
 * given address. Every outcome comes back as a string: the message Sid on success, otherwise an
 * error text, with nothing thrown to the caller.
 */
using log4net;
using log4net.Core;
using System;
using System.IO;
using Twilio;
using Twilio.Http;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Rest.Api.V2010.Account.AvailablePhoneNumberCountry;
using Twilio.Types;

namespace RalroTor
{
    public class ALARM_SENDER_SMS_TWILIO : ALARM_SENDER
    {
        private void Init()
        {
        }

        public ALARM_SENDER_SMS_TWILIO(ILog logger, SymeVia.CONFIGURATION configuration) : base(logger, configuration)
        {
            Init();
        }

        public override string Send(string address, string message, string subject = "")
        {
            try
            {
                if (configuration == null)
                {
                    string error = "SMS TWILIO configuration not valid";
                    Log(Level.Error, error);
                    return error;
                }

                SymeVia.CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO settings = SymeVia.CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO.C4D(configuration);

                if (settings == null || !settings.Valid)
                {
                    string error = "SMS TWILIO settings not valid";
                    Log(Level.Error, error);
                    return error;
                }

                Log(Level.Info, "Sending sms to:" + address);
                Log(Level.Debug, " Text:" + message);

                // Initialize the client
                TwilioClient.Init(settings.Account_sid, settings.Auth_token);

                // MessageResource.Create sends the request synchronously and returns the created
                // resource, whose Sid becomes the result; a rejected request throws and lands in
                // the catch below.
                var messageResource = MessageResource.Create(
                    to: new Twilio.Types.PhoneNumber(address),
                    from: new Twilio.Types.PhoneNumber(settings.From),
                body: message);

                return messageResource.Sid;
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "TWILIO SMS Sending sms", ex);
                return ex.Message;
            }
        }
    }
}
