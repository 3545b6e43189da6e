/*
 * Delivers alarm text by email through two senders that read SMTP settings from the configuration.
 * ALARM_SENDER_EMAIL_MK builds a MIME message with MimeKit, can attach in-memory files, and sends
 * it with the MailKit SMTP client. ALARM_SENDER_EMAIL sends an HTML body with System.Net.Mail.
 * Both check the configuration and its decoded settings before any network use, log the exception
 * and return its message on failure, and return a confirmation text on success. Credentials are
 * used only when both user and password are non-blank.
 */
using System;

using log4net;
using log4net.Core;

using System.Net.Mail;
using System.Net;
using SymeVia;

namespace RalroTor
{
    public class ALARM_SENDER_EMAIL_MK : ALARM_SENDER
    {

        private void Init()
        {

        }

        public ALARM_SENDER_EMAIL_MK(ILog logger, CONFIGURATION configuration) : base(logger, configuration)
        {
            Init();
        }

        /// <summary>
        /// Pairs a file name with its bytes; the bytes go straight to the MIME body builder, so
        /// nothing is read from disk.
        /// </summary>
        public class ATTACHMENT
        {
            public string Name;
            public byte[] Data;
            public ATTACHMENT(string name, byte[] data)
            {
                Name = name;
                Data = data;
            }
        }
        /// <summary>
        /// Returns an error text for a missing configuration or invalid settings, the exception
        /// message if building or sending fails, or "Message sent to" followed by the address.
        /// </summary>
        public string Send(string address, string message, string subject, ATTACHMENT [] attachments)
        {
            try
            {
                if (configuration == null)
                {
                    string not_valid = "MK EMAIL configuration not valid";
                    Log(Level.Error, not_valid);
                    return not_valid;
                }

                CONFIGURATION_SETTINGS_ALARM_EMAIL_MK settings = CONFIGURATION_SETTINGS_ALARM_EMAIL_MK.C4D(configuration);

                if (settings == null || !settings.Valid)
                {
                    string not_valid = "MK EMAIL settings not valid";
                    Log(Level.Error, not_valid);
                    return not_valid;
                }

                Log(Level.Info, "Sending email to:" + address);
                Log(Level.Debug, " Subject:" + subject + " Text:" + message);

                MimeKit.MimeMessage message_mime = new MimeKit.MimeMessage();

                // The sender display name is fixed; only the sender address comes from the
                // settings.
                message_mime.From.Add(new MimeKit.MailboxAddress("TSLog21", settings.From));
                // The recipient address is also used as its display name.
                message_mime.To.Add(new MimeKit.MailboxAddress(address, address));
                // Only an exactly empty subject is replaced with the default, so a subject made of
                // spaces is kept as it is.
                message_mime.Subject = subject == string.Empty ? "ALARM MESSAGE" : subject;

                var bodyBuilder = new MimeKit.BodyBuilder();
                bodyBuilder.TextBody = message;

                // A null or empty array leaves a body with text only.
                if (attachments != null && attachments.Length > 0)
                {
                    foreach (ATTACHMENT a in attachments)
                    {
                        bodyBuilder.Attachments.Add(a.Name, a.Data);
                    }
                }

                message_mime.Body = bodyBuilder.ToMessageBody();
                // The using block disposes the client even when Connect, Authenticate or Send
                // throws; that exception then reaches the outer catch.
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                {
                    // The settings supply the host, the port (cast to int) and the TLS negotiation
                    // mode.
                    client.Connect(settings.Smtp, (int)settings.Port, settings.SecureSocketOptions);

                    // If the user or the password is null or whitespace, authentication is skipped
                    // and the message is sent without logging in.
                    if (settings.User != null && !settings.User.Trim().Equals("") && settings.Password != null && !settings.Password.Trim().Equals(""))
                    {
                        client.Authenticate(settings.User, settings.Password);
                    }

              
                    client.Send(message_mime);
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "MK Sending email", ex);
                return ex.Message;
            }

            return "Message sent to " + address;
        }
        /// <summary>
        /// The base overload delegates here with no attachments.
        /// </summary>
        public override string Send(string address, string message, string subject = "")
        {
            return Send(address, message, subject, null);
        }

    }
    public class ALARM_SENDER_EMAIL : ALARM_SENDER
    {

        private void Init()
        {

        }

        public ALARM_SENDER_EMAIL(ILog logger, CONFIGURATION configuration) : base(logger, configuration)
        {
            Init();
        }

        /// <summary>
        /// Uses the same validation and error return as the MailKit sender, but the success text
        /// does not include the address.
        /// </summary>
        public override string Send(string address, string message, string subject = "")
        {
            try
            {
                if (configuration == null)
                {
                    string not_valid = "EMAIL configuration not valid";
                    Log(Level.Error, not_valid);
                    return not_valid;
                }

                CONFIGURATION_SETTINGS_ALARM_EMAIL settings = CONFIGURATION_SETTINGS_ALARM_EMAIL.C4D(configuration);

                if (settings == null || !settings.Valid)
                {
                    string not_valid = "EMAIL settings not valid";
                    Log(Level.Error, not_valid);
                    return not_valid;
                }

                Log(Level.Info, "Sending email to:" + address);
                Log(Level.Debug, " Subject:" + subject + " Text:" + message);

                using MailMessage mm = new MailMessage();
                mm.From = new MailAddress(settings.From);
                mm.To.Add(new MailAddress(address));

                mm.Subject = subject == string.Empty? "ALARM MESSAGE" : subject;
                mm.Body = message;
                // The body is marked as HTML, so mail clients render the message text as markup.
                mm.IsBodyHtml = true;

                using SmtpClient client = new SmtpClient(settings.Smtp, settings.Port);

                client.DeliveryMethod = SmtpDeliveryMethod.Network;

                if (settings.User != null && !settings.User.Trim().Equals("") && settings.Password != null && !settings.Password.Trim().Equals(""))
                {
                    NetworkCredential cred = new NetworkCredential(settings.User, settings.Password);
                    client.UseDefaultCredentials = false;
                    client.Credentials = cred;
                }
                else
                {
                    // Without both a user and a password, the client sends the default credentials
                    // of the process account.
                    client.UseDefaultCredentials = true;
                }
                
                // SSL is set from the settings whether or not credentials are used.
                client.EnableSsl = settings.UseSSL;

                client.Send(mm);
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "Sending email", ex);
                return ex.Message;
            }

            return "Message sent";
        }

    }
}
