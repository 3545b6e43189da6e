using System.Net;
using System.Web;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using RalroTor;
using SymeVia;
using Twilio;
using Twilio.Clients;
using Twilio.Http;
using Xunit;

namespace Tests
{
    public class SenderTests
    {
        /// <summary>Stores the settings as a caller does and reads them back.</summary>
        static CONFIGURATION Stored(CONFIGURATION.TYPE type, CONFIGURATION_SETTINGS settings)
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            // The sender sees the settings only after a round trip through storage, so a field
            // that fails to serialize shows up here. The database is disposed after Configuration
            // returns the row.
            Assert.True(database.Insert(new CONFIGURATION(type) { Data = settings.Data }));
            return database.Configuration(type);
        }

        /// <summary>
        /// Assert.Single fails if no mail or more than one mail arrived, so a test must send
        /// exactly one message to a server before calling this.
        /// </summary>
        internal static MimeMessage Mail(SimpleSmtpServer server) =>
            MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(Assert.Single(server.ReceivedEmail).Data)));

        [Fact]
        public void EmailMkDeliversSubjectBodyAndAttachmentOrGivesTheSettingsMessage()
        {
            using SimpleSmtpServer server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(20251).Build();
            // Smtp and Port must match the server built above, or the send fails instead of
            // reaching the loopback listener.
            var settings = new CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(DateTime.Now) { From = "tslog@example.com", Smtp = "127.0.0.1", Port = 20251 };
            var sender = new ALARM_SENDER_EMAIL_MK(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_EMAIL_MK, settings));

            var attachment = new ALARM_SENDER_EMAIL_MK.ATTACHMENT("r.CSV", Encoding.UTF8.GetBytes("1;2"));
            Assert.Equal("Message sent to alarm@example.com", sender.Send("alarm@example.com", "too warm", "fridge 1", new[] { attachment }));
            MimeMessage mail = Mail(server);
            // The second Send argument becomes the body and the third becomes the subject, so "too
            // warm" is the text and "fridge 1" is the subject.
            Assert.Equal(("fridge 1", "too warm", "r.CSV"), (mail.Subject, mail.TextBody.Trim(), mail.Attachments.Single().ContentDisposition.FileName));

            // The same settings object is stored again with an empty From. The sender built from
            // it returns the validity message, and no mail is read after it.
            settings.From = "";
            Assert.Equal("MK EMAIL settings not valid", new ALARM_SENDER_EMAIL_MK(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_EMAIL_MK, settings)).Send("alarm@example.com", "x"));
        }

        [Fact]
        public void EmailDeliversHtmlOnItsConfiguredPort()
        {
            using SimpleSmtpServer server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(20252).Build();
            var settings = new CONFIGURATION_SETTINGS_ALARM_EMAIL(DateTime.Now) { From = "tslog@example.com", Smtp = "127.0.0.1", Port = 20252 };
            var sender = new ALARM_SENDER_EMAIL(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_EMAIL, settings));

            Assert.Equal("Message sent", sender.Send("alarm@example.com", "<b>too warm</b>"));
            MimeMessage mail = Mail(server);
            // This sender puts the text in the HTML body under the fixed subject "ALARM MESSAGE",
            // whereas the MK sender takes the subject from its caller.
            Assert.Equal(("ALARM MESSAGE", "<b>too warm</b>"), (mail.Subject, mail.HtmlBody.Trim()));
        }

        [Fact]
        public void SkebbyPostsTheSmsAndReturnsTheGatewayResultOrEmptyOnARefusedLogin()
        {
            using HttpListener gateway = new HttpListener();
            gateway.Prefixes.Add("http://127.0.0.1:20253/");
            gateway.Start();
            // The listener thread sets posted before it writes the reply, so it is set by the time
            // Send returns and the assertions read it.
            string posted = null;
            Task.Run(() =>
            {
                // The loop serves requests until the test ends and the listener is disposed.
                while (true)
                {
                    HttpListenerContext c = gateway.GetContext();
                    string reply = "{\"result\":\"OK\",\"remaining_credits\":50}";
                    if (c.Request.Url.AbsolutePath == "/login")
                    {
                        // The assertion below expects "UKSK" from the user_key and Session_key
                        // headers, so the sender splits this login reply at ';' into the two keys.
                        reply = "UK;SK";
                        // A wrong password gets 401, which the last Send in this test turns into
                        // an empty result.
                        if (c.Request.QueryString["password"] != "pw") c.Response.StatusCode = 401;
                    }
                    else if (c.Request.Url.AbsolutePath == "/status") reply = "{\"sms\":[{\"type\":\"GP\",\"quantity\":42}]}";
                    else posted = c.Request.Headers["user_key"] + c.Request.Headers["Session_key"] + new StreamReader(c.Request.InputStream).ReadToEnd();
                    using (c.Response) c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
                }
            });
            // BASEURL is static, so this redirects every Skebby sender in the process, including
            // those built later in this test.
            ALARM_SENDER_SMS_SKEBBY.BASEURL = "http://127.0.0.1:20253/";
            var settings = new CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY(DateTime.Now) { From = "TSLog", Quality = "GP", User = "u", Password = "pw" };

            Assert.Equal("OK", new ALARM_SENDER_SMS_SKEBBY(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_SMS_SKEBBY, settings)).Send("+39333", "too warm"));
            // Quality is sent as message_type and From as sender.
            Assert.Contains("UKSK{\"message\":\"too warm\",\"message_type\":\"GP\",\"sender\":\"TSLog\"", posted);
            Assert.Contains("\"recipient\":[\"+39333\"]", posted);
            // The credit is read from the configured gateway too.
            ALARM_SENDER_SMS_SKEBBY.SmsCredit credit = Assert.Single(new ALARM_SENDER_SMS_SKEBBY(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_SMS_SKEBBY, settings)).Status().sms);
            Assert.Equal(("GP", 42), (credit.type, credit.quantity));

            settings.Password = "bad";
            // A refused login gives an empty string, not an exception.
            Assert.Equal("", new ALARM_SENDER_SMS_SKEBBY(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_SMS_SKEBBY, settings)).Send("+39333", "too warm"));
        }

        /// <summary>Answers as the Twilio API does, keeping the last request.</summary>
        class Api : HttpMessageHandler
        {
            /// <summary>
            /// Path and Form keep only the most recent request. Each call overwrites them.
            /// </summary>
            public string Path;
            public System.Collections.Specialized.NameValueCollection Form;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Path = request.RequestUri.AbsolutePath;
                Form = HttpUtility.ParseQueryString(await request.Content.ReadAsStringAsync());
                // Status 201 with this sid is what the Twilio library parses as a created
                // resource, so both Twilio senders return "SID7".
                return new HttpResponseMessage(HttpStatusCode.Created) { Content = new StringContent("{\"sid\":\"SID7\"}") };
            }
        }

        /// <summary>
        /// Fills in the Twilio credentials on the settings, so it must run before Stored. It also
        /// routes the static TwilioClient through a new Api handler, so every Twilio call after it
        /// reaches that handler.
        /// </summary>
        static Api TwilioApi(CONFIGURATION_SETTINGS_ALARM_TWILIO settings)
        {
            settings.From = "+39111"; settings.Account_sid = "AC1"; settings.Auth_token = "T";
            Api api = new Api();
            TwilioClient.Init("AC1", "T");
            // The custom HttpClient sends every REST request to Api.SendAsync instead of the
            // network.
            TwilioClient.SetRestClient(new TwilioRestClient("AC1", "T", httpClient: new SystemNetHttpClient(new System.Net.Http.HttpClient(api))));
            return api;
        }

        [Fact]
        public void TwilioSmsPostsTheMessageAndReturnsItsSid()
        {
            var settings = new CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO(DateTime.Now);
            Api api = TwilioApi(settings);
            Assert.Equal("SID7", new ALARM_SENDER_SMS_TWILIO(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_SMS_TWILIO, settings)).Send("+39333", "too warm"));
            // An SMS is a POST to Messages.json under the account sid, with To, From and Body as
            // form fields.
            Assert.Equal(("/2010-04-01/Accounts/AC1/Messages.json", "+39333", "+39111", "too warm"), (api.Path, api.Form["To"], api.Form["From"], api.Form["Body"]));
        }

        [Fact]
        public void TwilioVoicePlacesTheCallWithEscapedTwimlAndReturnsItsSid()
        {
            var settings = new CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO(DateTime.Now);
            Api api = TwilioApi(settings);
            Assert.Equal("SID7", new ALARM_SENDER_VOICE_TWILIO(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_VOICE_TWILIO, settings)).Send("+39333", "A<B & C"));
            Assert.Equal("/2010-04-01/Accounts/AC1/Calls.json", api.Path);
            // Voice and Language are not set here, yet the TwiML uses "woman" and "it-IT". The
            // text is XML-escaped, so "<" becomes "&lt;" and "&" becomes "&amp;".
            Assert.Equal("<Response><Say voice=\"woman\" language=\"it-IT\">A&lt;B &amp; C</Say></Response>", api.Form["Twiml"]);
        }

        /// <summary>
        /// Accepts one connection and reads until the sender closes it, so each Send or Reset must
        /// close its connection before this returns.
        /// </summary>
        static string Lines(TcpListener device)
        {
            using TcpClient client = device.AcceptTcpClient();
            return new StreamReader(client.GetStream()).ReadToEnd().Trim();
        }

        [Fact]
        public void BrainboxesKeepsTheRelayOnWhileAnAlarmOnItIsActive()
        {
            var settings = new CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(DateTime.Now);
            // Relays[1] is switched by "OUT 1" and includes both alarm types, so either one can
            // hold it on.
            settings.Relays[1].UnionWith(new[] { ALARM_STATUS.ALARM_TYPE.ABOVE_MAXIMUM, ALARM_STATUS.ALARM_TYPE.BELOW_MINIMUM });
            var sender = new ALARM_SENDER_BRAINBOXES(null, Stored(CONFIGURATION.TYPE.ALARM_SENDER_BRAINBOXES_ED038, settings));
            TcpListener device = new TcpListener(IPAddress.Loopback, 20254);
            device.Start();
            string address = "127.0.0.1:20254";
            NODE node = new NODE() { Id = 1 };
            string Send(ALARM_STATUS.ALARM_TYPE type, int channel, ALARM_STATUS.MODE mode)
            {
                // Send returns an empty string when the device accepted the commands.
                Assert.Equal("", sender.Send(address, new ALARM_STATUS(type, node, null, channel, mode)));
                return Lines(device);
            }

            // Worked sequence: ABOVE_MAXIMUM starts on channel 0, so relay 1 goes on.
            // BELOW_MINIMUM starts on channel 1, and the relay stays on. ABOVE_MAXIMUM ends, and
            // the relay stays on because BELOW_MINIMUM is still active. Only when that alarm ends
            // does the relay go off.
            Assert.Equal("OUT 1 1", Send(ALARM_STATUS.ALARM_TYPE.ABOVE_MAXIMUM, 0, ALARM_STATUS.MODE.IN));
            Assert.Equal("OUT 1 1", Send(ALARM_STATUS.ALARM_TYPE.BELOW_MINIMUM, 1, ALARM_STATUS.MODE.IN));
            Assert.Equal("OUT 1 1", Send(ALARM_STATUS.ALARM_TYPE.ABOVE_MAXIMUM, 0, ALARM_STATUS.MODE.OUT));
            Assert.Equal("OUT 1 0", Send(ALARM_STATUS.ALARM_TYPE.BELOW_MINIMUM, 1, ALARM_STATUS.MODE.OUT));
            // Reset turns relays 0, 1 and 2 off in one connection.
            ALARM_SENDER_BRAINBOXES.Reset(address);
            Assert.Equal("OUT 0 0\nOUT 1 0\nOUT 2 0", Lines(device));

            device.Stop();
            // Once the device stops listening, Send returns a non-empty message, here for
            // NO_POWER, which no relay includes.
            Assert.NotEqual("", sender.Send(address, new ALARM_STATUS(ALARM_STATUS.ALARM_TYPE.NO_POWER, node, null, 0, ALARM_STATUS.MODE.IN)));
        }
    }
}
