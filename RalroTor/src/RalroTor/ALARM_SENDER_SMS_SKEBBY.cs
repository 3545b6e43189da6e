/*
 * Sends alarm SMS messages and queries account credit through an SMS provider's REST API rooted at
 * BASEURL. Send, Status and ListSubAccount each log in first with the configured user and
 * password. The login returns a semicolon-separated reply whose first two fields are sent as the
 * user_key and Session_key headers on the next request. Send posts a JSON SendSMS body with the
 * message, quality code, sender and one recipient, and returns the result field of the decoded
 * reply; Status fetches the credit summary. Failures are logged and become an empty string, an
 * error text or null rather than exceptions.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;

using log4net;
using log4net.Core;

using SymeVia;

using Newtonsoft.Json;

namespace RalroTor
{
    public class ALARM_SENDER_SMS_SKEBBY : ALARM_SENDER

    {
        public static string BASEURL = "https://api.skebby.it/API/v1.0/REST/";

        /// <summary>
        /// Codes sent as message_type; QualityName maps each one to a readable label.
        /// </summary>
        public static string MESSAGE_HIGH_QUALITY = "GP";
        public static string MESSAGE_MEDIUM_QUALITY = "TI";
        public static string MESSAGE_LOW_QUALITY = "SI";

        /// <summary>
        /// The checks are independent, and any code other than the three constants gives an empty
        /// string.
        /// </summary>
        public static string QualityName(string quality)
        {
            string result = string.Empty;
            if (quality.Equals(MESSAGE_HIGH_QUALITY)) result = "High quality SMS";
            if (quality.Equals(MESSAGE_MEDIUM_QUALITY)) result = "Medium quality SMS";
            if (quality.Equals(MESSAGE_LOW_QUALITY)) result = "Low quality SMS";
            return result;
        }

        private void Init()
        {     
 
        }

        public ALARM_SENDER_SMS_SKEBBY(ILog logger, CONFIGURATION configuration) : base(logger, configuration)
        {
            Init();
        }

        /// <summary>
        /// Returns the login reply split on ';', or null when the request throws; callers use
        /// elements 0 and 1 as the user key and session key. A null user or password is sent as an
        /// empty value, and both are URL-escaped into the query string.
        /// </summary>
        private string[] authenticate(string username, string password)
        {
            string[] result = null;
            try
            {
                Log(Level.Info, "Getting credentials");
                Log(Level.Debug, "User:" + username);


                // ServicePointManager settings are static, so setting TLS 1.2 here applies to
                // every later request in the process, not only this one.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                {
                    result = client.DownloadString(BASEURL + "login?username=" + Uri.EscapeDataString(username ?? string.Empty) + "&password=" + Uri.EscapeDataString(password ?? string.Empty)).Split(';');
                }
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "Error getting credentials", ex);
            }
            return result;
        }

        /// <summary>
        /// Serialized by Json.NET with the field names as JSON keys, so renaming a field changes
        /// the request body.
        /// </summary>
        private class SendSMS
        {
            public string message;
            public string  message_type;
            public string sender;
            /// <summary>
            /// Send leaves this null, and Json.NET's default settings write it as a JSON null.
            /// </summary>
            public DateTime? scheduled_delivery_time;
            public string[] recipient;
            public bool returnCredits = false;
        }
        /// <summary>
        /// Filled from the reply by matching field names; a field missing from the reply keeps its
        /// default, so a missing remaining_credits reads as 0.
        /// </summary>
        private class SMSSent
        {
            public string result;
            public string order_id;
            public int total_sent;
            public int remaining_credits;
        }
        /// <summary>
        /// Returns the decoded reply, or null when the request or the JSON decoding throws, or when
        /// auth has fewer than two elements. Credit warnings are only logged and do not change the
        /// return value.
        /// </summary>
        private SMSSent sendSMS(string[] auth, SendSMS sendSMS)
        {
            try
            {
                Log(Level.Info, "Sending SMS:" + sendSMS.message);

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    // The JSON content type and UTF-8 encoding let non-ASCII message text reach
                    // the service unchanged.
                    client.Headers.Set(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("user_key", auth[0]);
                    client.Headers.Add("Session_key", auth[1]);

                    string post_data = JsonConvert.SerializeObject(sendSMS);

                    string result = client.UploadString(BASEURL + "sms", "POST", post_data);

                    SMSSent sms = JsonConvert.DeserializeObject<SMSSent>(result);

                    // Zero credits logs an error and any other value below 10 logs a warning; for
                    // example, 7 remaining credits gives the low-credit warning.
                    if (sms.remaining_credits == 0)
                    {
                        Log(Level.Error, "Plus SMS No more credit");
                    } 
                    else if (sms.remaining_credits < 10)
                    {
                        Log(Level.Warn, "Plus SMS Credit low");
                    }

                    return sms;
                }
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "Error sending SMS", ex);
                return null;
            }

        }
        /// <summary>
        /// Returns an error text for bad configuration or settings, an empty string when login
        /// fails, "ERROR" when sending fails, or otherwise the service's result field.
        /// </summary>
        public override string Send(string address, string message, string subject = "")
        {
            try
            {
                if (configuration == null)
                {
                    string not_valid = "SMS Skebby Invalid configuration";
                    Log(Level.Error, not_valid);
                    return not_valid;
                }

                CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY settings = CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY.C4D(configuration);

                if (settings == null || !settings.Valid)
                {
                    string not_valid = "SMS Skebby Invalid configuration settings";
                    Log(Level.Error, not_valid);
                    return not_valid;
                }

                Log(Level.Info, "Sending sms to:" + address);
                Log(Level.Debug, " Text:" + message);

                string[] auth = authenticate(settings.User, settings.Password);

                // authenticate has already logged the failure, so only an empty string is returned
                // here.
                if (auth == null) return string.Empty;

                SendSMS send_sms = new SendSMS();
                send_sms.message = message;
                send_sms.message_type = settings.Quality;
                // Each call sends to exactly one recipient.
                send_sms.recipient = new string[] { address };
                send_sms.sender = settings.From;

                SMSSent result = sendSMS(auth, send_sms);

                if (result == null) return "ERROR";

                return result.result;
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "SKEBBY SMS Sending sms", ex);
                return ex.Message;
            }
        }

     

        public class SmsCredit
        {
            public string type { get; set; }
            public int quantity { get; set; }
        }

        /// <summary>
        /// Mirrors the status reply. Only sms is strongly typed; the other parts are kept as
        /// dynamic Json.NET values whose shape is not fixed here.
        /// </summary>
        public class Credit
        {
            public dynamic money { get; set; }
            public List<SmsCredit> sms { get; set; }
            public dynamic email { get; set; }
            public dynamic landing { get; set; }
        }

        /// <summary>
        /// Returns the decoded credit summary, or null for bad configuration, a failed login, an
        /// HTTP error or any other exception.
        /// </summary>
        public Credit Status()
        {
            if (configuration == null)
            {
                Log(Level.Error,"Invalid configuration");
                return null;
            }

            CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY settings = CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY.C4D(configuration);

            if (settings == null || !settings.Valid)
            {
                Log(Level.Error, "Invalid configuration settings");
                return null;
            }

            string[] auth = authenticate(settings.User, settings.Password);

            if (auth == null) return null;

            try
            {
                Log(Level.Info, "Getting SMS credit");

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                  
                    // This catch logs the HTTP status code and the response body of a failed
                    // request. If reading that response itself throws, the outer catch logs the
                    // error, and null is still returned.
                    try
                    {

                        client.Headers.Set(HttpRequestHeader.ContentType, "application/json");
                        client.Headers.Add("user_key", auth[0]);
                        client.Headers.Add("Session_key", auth[1]);

                        string result = client.DownloadString(BASEURL + "status");

                        return JsonConvert.DeserializeObject<Credit>(result);
                    }
                    catch (WebException e)
                    {
                        HttpStatusCode code = ((HttpWebResponse)e.Response).StatusCode;
                        using StreamReader reader = new StreamReader(e.Response.GetResponseStream());
                        var resp = reader.ReadToEnd();

                        Log(Level.Fatal,"Error!, http code: " + code.ToString() + ", body message: ");
                        Log(Level.Fatal, resp);

                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.Fatal,"Error getting credit", ex);
                return null;
            }
        }

        public int[] ListSubAccount()
        {

            if (configuration == null)
            {
                Log(Level.Error, "Invalid configuration");
                return null;
            }

            CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY settings = CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY.C4D(configuration);

            if (settings == null || !settings.Valid)
            {
                Log(Level.Error, "Invalid configuration settings");
                return null;
            }

            string[] auth = authenticate(settings.User, settings.Password);

            if (auth == null) return null;

            try
            {
                Log(Level.Info, "List SubAccounts");

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    try
                    {
                        client.Headers.Set(HttpRequestHeader.ContentType, "application/json");
                        client.Headers.Add("user_key", auth[0]);
                        client.Headers.Add("Session_key", auth[1]);

                        // Requests the subaccounts resource with the same key headers that Status
                        // uses.
                        string result = client.DownloadString(BASEURL + "subaccounts");
                       
                        dynamic ret = JsonConvert.DeserializeObject(result);

                        Console.WriteLine(ret);

                        return null;
                    }
                    catch (WebException e)
                    {
                        HttpStatusCode code = ((HttpWebResponse)e.Response).StatusCode;
                        using StreamReader reader = new StreamReader(e.Response.GetResponseStream());
                        var resp = reader.ReadToEnd();

                        Log(Level.Fatal, "Error!, http code: " + code.ToString() + ", body message: ");
                        Log(Level.Fatal, resp);

                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "Error getting sub accounts", ex);
                return null;
            }
        }

        public class SUBACCOUNT
        {
            public string Address;
            public string Cell;
            public string City;
            public bool Company;
            public string CompanyName;
            public int CreditEatMode;
            public bool DFEu;
            public string Email;
            public string Fax;
            public string InvoicingEmail;
            public string Language;
            public string Login;
            public string Name;
            public string NumCellForTestSms;
            public string Password;
            public string Phone;
            public string PIva;
            public string Province;
            public bool SuperAccount;
            public string Surname;
            public bool Use24;
            public string ZipCode;
            public int IdSubaccountProfile;
        }

        public SUBACCOUNT GetSubAccount(int id)
        {
            return null;
        }

    }
}
