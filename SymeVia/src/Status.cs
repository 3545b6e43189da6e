/*
 * Keeps an in-memory cache of STATUS records keyed by the node_sensor_channel string from Unique,
 * mirrored in the database so that only changed records are written. Add inserts and caches a
 * record. The three Update overloads change battery and signal for a node, or the value or alarm
 * of one key, and write the record back with VERSION.VERSIONS.V_NONE. Each Update first calls
 * Reset, which at most once every 24 hours deletes every STATUS row and empties the cache. A
 * failed write removes the affected key from the cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static SymeVia.STATUS;

namespace SymeVia
{
    public class Status
    {
        /// <summary>
        /// When data is null, IsValid is false, Reset does nothing and Add and Update return false.
        /// </summary>
        private Database data;
        private Dictionary<string, STATUS> cache;
        /// <summary>
        /// Time of the newest value accepted for each key. Reset does not clear it, so after a
        /// reset an older reading for a key is still refused.
        /// </summary>
        private Dictionary<string, DateTime> lastValue;
        private DateTime lastReset;
        private void Init()
        {
            data = null;
            cache = new Dictionary<string, STATUS>();
            lastValue = new Dictionary<string, DateTime>();
            // Starting a year back makes the first Reset, in the constructor, always pass the
            // 24-hour test.
            lastReset = DateTime.Now.AddYears(-1);
        }

        public bool IsValid
        {
            get { return data != null; }
        }

        private void Reset()
        {
            if (data == null || ((DateTime.Now - lastReset).TotalHours < 24)) return;
            lastReset = DateTime.Now;

            foreach (STATUS s in data.Items(typeof(STATUS)))
            {
                data.Delete(s);
            }
            cache.Clear();
        }

        public Status(Database data)
        {
            Init();
            this.data = data;
            Reset();
        }

        /// <summary>
        /// Example: Unique("N1", 2, 3) gives N1_2_3.
        /// </summary>
        public static string Unique(string node, int sensor, int channel)
        {
            return node + "_" + sensor.ToString() + "_" + channel.ToString();
        }

        public bool Contains(string unique)
        {
            return cache != null && cache.ContainsKey(unique);
        }

        /// <summary>
        /// Returns false for a missing database, a key already cached or a failed insert; the status
        /// is then not cached.
        /// </summary>
        public bool Add(STATUS status)
        {
            if (data == null || cache == null || cache.ContainsKey(status.Unique)) return false;
            try
            {
                if (!data.Insert(status)) return false;
                cache.Add(status.Unique, status);
            }
            catch (Exception) { return false; }
            return true;
        }
        
        public bool Update(string node, DateTime when , double battery, double signal)
        {
            if (data == null || cache == null) return false;
            try
            {
                Reset();
                List<string> failed = new List<string>();
                foreach (KeyValuePair<string, STATUS> kv in cache)
                {
                    // Only this node's cached statuses whose battery or signal changed are
                    // written. The first failed write stops the loop, drops that key and makes the
                    // method return false; entries after it are not updated.
                    if (kv.Value.Node.Equals(node) && ((!kv.Value.Battery.Equals(battery)) || !kv.Value.Signal.Equals(signal)))
                    {
                        kv.Value.Battery = battery;
                        kv.Value.Signal = signal;
                        if (!data.Update(kv.Value, VERSION.VERSIONS.V_NONE))
                        {
                            failed.Add(kv.Key);
                            break;
                        }
                    }
                }
                foreach (string s in failed) cache.Remove(s);
                if (failed.Count > 0) return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        
        public bool Update(string unique, DateTime when, double value)
        {
            if (data == null || cache == null || !cache.ContainsKey(unique)) return false;
            try
            {
                Reset();
                STATUS s = cache[unique];
                // Example: with a last accepted time of 10:00, a reading at 09:59 is ignored. An
                // equal value at 10:05 is ignored too and does not move the time. Both cases still
                // return true.
                if ((!lastValue.ContainsKey(unique) || lastValue[unique] < when) && (!s.Value.Equals(value)))
                {
                    if (!lastValue.ContainsKey(unique)) lastValue.Add(unique, when);
                    lastValue[unique] = when;
                    s.When = when;
                    s.Value = value;
                    if (!data.Update(s, VERSION.VERSIONS.V_NONE)) 
                    { 
                        cache.Remove(unique); 
                        return false; 
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// An alarm change is applied only if it is not older than s.When, which value updates also
        /// set, so an alarm with the time of the current reading is applied.
        /// </summary>
        public bool Update(string unique, DateTime when, STATUS.ALARM alarm)
        {
            if (data == null || cache == null || !cache.ContainsKey(unique)) return false;
            try
            {
                Reset();
                STATUS s = cache[unique];
                if ((s.When <= when) && (s.Alarm != alarm))
                {
                    s.When = when;
                    s.Alarm = alarm;
                    if (!data.Update(s, VERSION.VERSIONS.V_NONE)) 
                    {
                        cache.Remove(unique);
                        return false; 
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
