/*
 * Switches the three relay outputs of a Brainboxes ED-038 over TCP in response to alarms. Send
 * maps an alarm's type to a relay index using the configured relay lists. It records the alarm's
 * IN or OUT state in a static BRAINBOXES table keyed by device address and relay, then calls Set
 * with the combined state of every source recorded for that relay. Set opens a connection, writes
 * one output and disconnects in a finally block. The static Reset overloads clear the recorded
 * states and switch all three outputs off, and the table is shared by every instance in the
 * process.
 */
using System;
using System.Collections.Generic;

using log4net;
using log4net.Core;

using Brainboxes.IO;

using SymeVia;

namespace RalroTor
{
    public class ALARM_SENDER_BRAINBOXES: ALARM_SENDER
    {
        public static string PREFIX = "ED-038:";
        private void Init()
        {

        }

        public ALARM_SENDER_BRAINBOXES(ILog logger, CONFIGURATION configuration) : base(logger, configuration)
        {
            Init();
        }

        /// <summary>
        /// Returns an empty string on success, a fixed message for a relay index of 3 or more, or
        /// the exception message when connecting or writing fails; failures are logged, not thrown.
        /// Each call opens and closes its own TCP session.
        /// </summary>
        public string Set(string address, int relay, bool on)
        {
            try
            {
                Log(Level.Info, "Try to connect to ED-038 " + address);

                // Only outputs 0, 1 and 2 are used in this class, and higher indexes are refused
                // before any connection is made.
                if (relay >= 3)
                {
                    Log(Level.Error, "Relay number error");
                    return "Relay number error";
                }

                IConnection connection = new TCPConnection(address);

                EDDevice ed038 = new Brainboxes.IO.ED038(connection)
                {
                    Label = "ED-038 " + address
                };

                ed038.Connect();

                // The finally block disconnects even when writing the output throws; that
                // exception then reaches the outer catch, and its message is returned.
                try
                {
                    ed038.Outputs[relay].Value = on ? 1 : 0;
                }
                finally
                {
                    ed038.Disconnect();
                }

                Log(Level.Info, "RELAY:ED-038 " + address + ">Setting relay: " + relay + " status: " + on.ToString());

            }
            catch (Exception ex)
            {
                Log(Level.Fatal, "ERROR:ED-038 " + address + ">Setting relay", ex);
                return ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// Remembers, for each device address and relay, which alarm sources currently hold that
        /// relay on. The outer key is address|relay and the inner key is nodeId|channel, so two
        /// channels of one node, or one channel on two nodes, count as separate sources.
        /// </summary>
        private class BRAINBOXES
        {
            private Dictionary<string, Dictionary<string, bool>> status;

            private void Init()
            {
                status = new Dictionary<string, Dictionary<string, bool>>();
            }
            public BRAINBOXES()
            {
                Init();
            }
      
            private string Key(string address, int relay)
            {
                return address + "|" + relay;
            }
            private string AlarmKey(ALARM_STATUS alarm_status)
            {
                return alarm_status.Node.Id + "|" + alarm_status.Channel;
            }
      
            public void Add(string address, int relay, ALARM_STATUS alarm_status)
            {
                string key = Key(address, relay);
                // The relay entry is created even for a NONE alarm, so Get and Clear can find it
                // later with an empty source set.
                if (!status.ContainsKey(key)) status.Add(key, new Dictionary<string, bool>());

                string alarm_key = AlarmKey(alarm_status);
                // NONE leaves the stored state as it is; IN and OUT set the entry on or off.
                switch (alarm_status.Mode)
                {
                    case ALARM_STATUS.MODE.NONE:
                        break;
                    case ALARM_STATUS.MODE.IN:
                        if (!status[key].ContainsKey(alarm_key)) status[key].Add(alarm_key, true);
                        else status[key][alarm_key] = true;
                        break;
                    case ALARM_STATUS.MODE.OUT:
                        if (!status[key].ContainsKey(alarm_key)) status[key].Add(alarm_key, false);
                        else status[key][alarm_key] = false;
                        break;

                }
 
            }
            /// <summary>
            /// Returns true when any recorded source for the relay is on, and false for an unknown
            /// relay or one whose sources are all off. For example, sources 5|1=true and 5|2=false
            /// give true; after an OUT alarm sets 5|1 to false, the relay reads false.
            /// </summary>
            public bool Get(string address,int relay)
            {
                string key = Key(address, relay);

                if (!status.ContainsKey(key))
                    return false;

                foreach (var v in status[key])
                {
                    if (v.Value) return true;
                }

                return false;
            }

            /// <summary>
            /// Sets every recorded state to false but keeps the keys, so Get returns false for
            /// every relay until a new IN alarm arrives.
            /// </summary>
            public void Clear()
            {
                // Only the inner dictionaries are written here, so the outer key collection can be
                // enumerated directly.
                foreach (string key in status.Keys)
                    Clear(key);
            }
            public void Clear (string key)
            {
                if (!status.ContainsKey(key))
                    return;

                // Iterating over a copy of the keys avoids enumerating the inner dictionary while
                // its values are being assigned.
                foreach (var k in new List<string>(status[key].Keys))
                {
                    status[key][k] = false;
                }
            }
            public void Clear(string address, int relay)
            {
                Clear(Key(address, relay));
            }
        }

        /// <summary>
        /// Static, so alarm states recorded through one sender instance are seen by every other
        /// instance and by the static Reset. It is created lazily on the first Send or Reset.
        /// </summary>
        private static BRAINBOXES status = null;

        /// <summary>
        /// A NONE alarm returns an empty string without touching the table or the device; otherwise
        /// the result is whatever Set returns.
        /// </summary>
        public string Send(string address, ALARM_STATUS alarm_status)
        {
            if (status == null) status = new BRAINBOXES();

            if (alarm_status.Mode == ALARM_STATUS.MODE.NONE)
                return string.Empty;

            if (configuration == null)
            {
                string not_valid = "ED-038 configuration not valid";
                Log(Level.Error, not_valid);
                return not_valid;
            }

            CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038 settings = CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038.C4D(configuration);

            // Relay 2 is the default when the type is in no list. The checks run in order 0, 1, 2
            // and each match overwrites the previous one, so a type listed for both relay 0 and
            // relay 1 goes to relay 1.
            int relay = 2;
            if (settings.Relays[0].Contains(alarm_status.Type)) relay = 0;
            if (settings.Relays[1].Contains(alarm_status.Type)) relay = 1;
            if (settings.Relays[2].Contains(alarm_status.Type)) relay = 2;

            // The state is recorded before the device is written, so the output reflects every
            // source for that relay and not only this alarm.
            status.Add(address, relay, alarm_status);
            
            return Set(address, relay, status.Get(address, relay));
        }
        /// <summary>
        /// Switches all three outputs off on one device and leaves the recorded states unchanged.
        /// Errors are written to the console and, when a logger is given, logged; they are not
        /// thrown.
        /// </summary>
        public static void Reset(string address, ILog logger = null)
        {
            try
            {

                IConnection connection = new TCPConnection(address);

                EDDevice ed038 = new Brainboxes.IO.ED038(connection)
                {
                    Label = "ED-038 " + address
                };

                ed038.Connect();

                try
                {
                    ed038.Outputs[0].Value = 0;
                    ed038.Outputs[1].Value = 0;
                    ed038.Outputs[2].Value = 0;
                }
                finally
                {
                    ed038.Disconnect();
                }

            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Fatal("BRAINBOXES ED-38[" + address + "]:" + ex.Message, ex);
                }
                Console.WriteLine(ex.Message);
            }

        }
        /// <summary>
        /// Clears the recorded states first, so the next Send rebuilds each relay from new alarms
        /// only. It then switches off every listed device in turn.
        /// </summary>
        public static void Reset(HashSet<string> addresses, ILog logger = null)
        {
            if (status == null) status = new BRAINBOXES();

            status.Clear();

            foreach (string s in addresses)
                Reset(s, logger);
        }

        /// <summary>
        /// This text-message overload returns an empty string without contacting any device.
        /// </summary>
        public override string Send(string address, string message, string subject = "")
        {
            return string.Empty;
        }
    }
}
