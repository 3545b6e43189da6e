/*
 * Holds one alarm record that pairs an ALARM_STATUS with a timestamp and message text; ToString
 * renders the time followed by the message.
 */
using System;

namespace SymeVia
{
    // Allarme
    public class ALARM
    {
        public ALARM_STATUS Status;    /// Tipo di allarme
        public DateTime When;          /// Quando
        public String Message;         /// Messaggio di allarme
        public ALARM(ALARM_STATUS status, DateTime when, String message) {
            Status = status;
            When = when;
            Message = message;
        }
        public ALARM(ALARM_STATUS status, String message) {
            // Stamps the current local time at construction.
            When = DateTime.Now;
            Status = status;
            Message = message;
        }
        public override string ToString() {
            // The date uses the current culture's default format.
            return When.ToString() + " " + Message;
        }
    }
}
