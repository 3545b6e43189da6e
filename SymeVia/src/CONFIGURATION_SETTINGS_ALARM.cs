/*
 * Holds alarm settings and converts them to and from a byte list. The settings are a system name,
 * a language, reporting times, timeouts, three sets of enable flags and two sets of battery
 * thresholds. Data always writes the version 3 layout. Data2Object reads a leading 16-bit version
 * number and then decodes a version 1, 2 or 3 layout. The write order in Data and the read order
 * in the version 3 branch must therefore stay identical. Enabled_* properties OR one flag across
 * the three ENABLE entries, and Changes lists field-by-field differences against another instance.
 */
using System;
using System.Collections.Generic;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_ALARM : CONFIGURATION_SETTINGS
    {
        /// <summary>
        /// Version numbers a stored record can carry. Data2Object picks its decoding branch from
        /// the one it reads first, and any other value yields null.
        /// </summary>
        private const ushort VERSION_1 = 1;
        private const ushort VERSION_2 = 2;

        /// <summary>
        /// CURRENT_VERSION below is what Data stamps on every record it builds. A new layout needs
        /// its own constant, its own branch in Data2Object and CURRENT_VERSION pointing at it.
        /// </summary>
        private const ushort VERSION_3 = 3;
        //---------------------------------------

        // Latest / current version on machine during development:

        private const ushort CURRENT_VERSION = VERSION_3;
        //---------------------------------------

        public static int ALARM = 0;
        /// <summary>
        /// Indices into the three-entry enables array built by Init: ALARM 0, TRACE 1, EVENT 2.
        /// Data2Object and Changes address the entries through these names.
        /// </summary>
        public static int TRACE = 1;
        public static int EVENT = 2;

        /// <summary>
        /// One set of ten switches, all starting false. The version 3 layout stores them in
        /// declaration order as ten consecutive values per entry.
        /// </summary>
        public class ENABLE
        {
            public bool enabled;
            public bool temperature;
            public bool humidity;
            public bool delta_pressure;
            public bool value_nan;
            public bool error;
            public bool battery;
            public bool external_power;
            public bool node_timeout;
            public bool gateway_timeout;

            private void Init()
            {
                enabled = false;
                temperature = false;
                humidity = false;
                delta_pressure = false;
                value_nan = false;
                error = false;
                battery = false;
                external_power = false;
                node_timeout = false;
                gateway_timeout = false;
            }
            public ENABLE()
            {
                Init();
            }
        }
        /// <summary>
        /// Three battery thresholds held as doubles. On the wire each is the 8 bytes BitConverter
        /// produces, so the byte order follows the machine's endianness.
        /// </summary>
        public class BATTERY_VALUES
        {
            public double Empty;
            public double Low;
            public double Full;

            private void Init()
            {
                // Defaults for the parameterless constructor; they equal the LORA defaults set in
                // the outer Init.
                Empty = 4.2;
                Low = 4.3;
                Full = 4.5;
            }
            public BATTERY_VALUES()
            {
                Init();
            }

            /// <summary>
            /// Init runs first and its values are then overwritten, so all three fields end up
            /// coming from the arguments.
            /// </summary>
            public BATTERY_VALUES(double Empty, double Low, double Full)
            {
                Init();

                this.Empty = Empty;
                this.Low = Low;
                this.Full = Full;
            }

            /// <summary>
            /// Appends Empty, Low and Full as 8 bytes each, 24 in all, in the order Get reads them
            /// back. A null list is ignored and nothing is appended.
            /// </summary>
            internal void Add(List<byte> data)
            {
                if (data == null) return;

                try
                {
                    byte[] buffer = BitConverter.GetBytes(Empty);
                    foreach (byte b in buffer) data.Add(b);

                    buffer = BitConverter.GetBytes(Low);
                    foreach (byte b in buffer) data.Add(b);

                    buffer = BitConverter.GetBytes(Full);
                    foreach (byte b in buffer) data.Add(b);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            /// <summary>
            /// Copies the first 8 bytes of the list, removes them and returns them as a double. The
            /// NaN conversion only serves to get a buffer of the right size. With fewer than 8
            /// bytes left, the indexer throws before RemoveRange, so the list is left as it was and
            /// NaN comes back. For example, with 5 bytes left, Empty, Low and Full all become NaN.
            /// </summary>
            private static double GetDouble(List<byte> data)
            {
                try
                {
                    byte[] buffer = BitConverter.GetBytes(Double.NaN);
                    for (int i = 0; i < buffer.Length; i++) buffer[i] = data[i];

                    data.RemoveRange(0, buffer.Length);

                    return BitConverter.ToDouble(buffer, 0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return Double.NaN;
                }
            }

            /// <summary>
            /// C# evaluates arguments left to right, so the three GetDouble calls take Empty, Low
            /// and Full in the order Add wrote them.
            /// </summary>
            internal static BATTERY_VALUES Get(List<byte> data)
            {
                return new BATTERY_VALUES(GetDouble(data), GetDouble(data), GetDouble(data));
            }
        }

        /// <summary>
        /// Both setters replace the object outright. Data calls Add on both battery sets, so each
        /// must be non-null whenever Data is read.
        /// </summary>
        public BATTERY_VALUES Battery_values_ZED { get => battery_values_ZED; set => battery_values_ZED = value; }
        public BATTERY_VALUES Battery_values_LORA { get => battery_values_LORA; set => battery_values_LORA = value; }

        private string system_name;
        private string alarm_language;
        /// <summary>
        /// Changes compares only the time of day of this value, but Data serializes the full
        /// DateTime including its date.
        /// </summary>
        private DateTime alarm_system_Offset;
        private TimeSpan alarm_system_Interval;
        private TimeSpan alarm_max_age;
        private TimeSpan alarm_node_timeout;
        private TimeSpan alarm_gateway_timeout;
        /// <summary>
        /// Holds three entries after Init, indexed by ALARM, TRACE and EVENT.
        /// </summary>
        private ENABLE[] enables;
        private BATTERY_VALUES battery_values_ZED;
        private BATTERY_VALUES battery_values_LORA;

        // ---------------------------------------

        private void Add(List<byte> data, ENABLE[] enables)
        {
            // Writes ten flags per entry in ENABLE's declaration order. The version 3 branch of
            // Data2Object reads back exactly three entries, so a round trip needs the array to
            // keep length three.
            for (int i = 0; i < enables.Length; i++)
            {
                ByteConverter.Add(data, enables[i].enabled);
                ByteConverter.Add(data, enables[i].temperature);
                ByteConverter.Add(data, enables[i].humidity);
                ByteConverter.Add(data, enables[i].delta_pressure);
                ByteConverter.Add(data, enables[i].value_nan);
                ByteConverter.Add(data, enables[i].error);
                ByteConverter.Add(data, enables[i].battery);
                ByteConverter.Add(data, enables[i].external_power);
                ByteConverter.Add(data, enables[i].node_timeout);
                ByteConverter.Add(data, enables[i].gateway_timeout);
            }
        }


        /// <summary>
        /// Builds the version 3 record in this order: version, system name, language, offset,
        /// interval, max age, node timeout, gateway timeout, enable flags, then ZED and LORA
        /// battery values. Each read returns a newly built array.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                List<byte> res = new List<byte>();

                // The version goes first because Data2Object reads it before anything else to
                // choose the layout.
                ByteConverter.Add(res, CURRENT_VERSION);

                ByteConverter.Add(res, system_name);

                ByteConverter.Add(res, alarm_language);

                ByteConverter.Add(res, alarm_system_Offset);
                ByteConverter.Add(res, alarm_system_Interval);
                ByteConverter.Add(res, alarm_max_age);
                ByteConverter.Add(res, alarm_node_timeout);
                ByteConverter.Add(res, alarm_gateway_timeout);

                Add(res, enables);

                // ZED comes before LORA, and every decoding branch reads them in that order.
                battery_values_ZED.Add(res);
                battery_values_LORA.Add(res);

                return res.ToArray();
            }
        }

        /// <summary>
        /// Returns the array itself, not a copy, so flag edits made through it show up in Data,
        /// Changes and the Enabled_* properties.
        /// </summary>
        public ENABLE[] Enables
        {
            get
            {
                return enables;
            }
        }


        /// <summary>
        /// Sets the defaults for a new instance. Strings are empty, and the offset is 12:00:00
        /// local time on the date the instance is built. Interval and max age are 24 hours; node
        /// and gateway timeouts are 3 hours. All three enable sets start false. ZED thresholds are
        /// 2.4/2.6/3.0 and LORA thresholds are 4.2/4.3/4.5.
        /// </summary>
        private void Init()
        {
            DateTime now = DateTime.Now;

            system_name = String.Empty;
            alarm_language = String.Empty;
            alarm_system_Offset = new DateTime(now.Year, now.Month, now.Day, 12, 0, 0);
            alarm_system_Interval = new TimeSpan(24, 00, 00);
            alarm_max_age = new TimeSpan(24, 00, 00);
            alarm_node_timeout = new TimeSpan(03, 00, 00);
            alarm_gateway_timeout = new TimeSpan(03, 00, 00);
            enables = new ENABLE[] { new ENABLE(), new ENABLE(), new ENABLE() };
            battery_values_ZED = new BATTERY_VALUES(2.4, 2.6, 3.0);
            battery_values_LORA = new BATTERY_VALUES(4.2, 4.3, 4.5);
        }
        /// <summary>
        /// Every decode path starts from this constructor, so any field a layout does not store
        /// keeps the value Init gave it.
        /// </summary>
        public CONFIGURATION_SETTINGS_ALARM(DateTime when) : base(when)
        {
            Init();
        }
        /// <summary>
        /// Returns null for a null or empty list and for an unknown version. Otherwise it fills a
        /// new instance stamped with the given time; battery values are removed from the front of
        /// the list as they are read.
        /// </summary>
        protected override object Data2Object(DateTime when, List<byte> data)
        {
            if (data == null || data.Count <= 0) return null;

            CONFIGURATION_SETTINGS_ALARM config = new CONFIGURATION_SETTINGS_ALARM(when);

            // The version is read before any setting. If it matches no constant, the instance
            // built above is dropped and null is returned.
            switch (ByteConverter.GetUint16(data))
            {
                // Version 1 stores a single set of flags, and each value read is copied into all
                // three ENABLE entries. Its field order differs from version 3: name, enabled,
                // language, max age, interval, offset, then flag and timespan pairs, then the
                // battery values. It has no delta_pressure, so that flag stays false.
                case VERSION_1:
                    {
                        // A failing read is printed and the partly filled instance is still
                        // returned. Fields after the failing one keep their Init defaults.
                        try
                        {
                            config.system_name = ByteConverter.GetString(data);
                            // Chained assignment evaluates right to left, so one GetBool call
                            // feeds all three entries.
                            config.enables[EVENT].enabled = config.enables[TRACE].enabled = config.enables[ALARM].enabled = ByteConverter.GetBool(data);
                            config.alarm_language = ByteConverter.GetString(data);

                            config.alarm_max_age = ByteConverter.GetTimeSpan(data);
                            config.alarm_system_Interval = ByteConverter.GetTimeSpan(data);
                            config.alarm_system_Offset = ByteConverter.GetDateTime(data);

                            config.enables[EVENT].temperature = config.enables[TRACE].temperature = config.enables[ALARM].temperature = ByteConverter.GetBool(data);
                            config.enables[EVENT].humidity = config.enables[TRACE].humidity = config.enables[ALARM].humidity = ByteConverter.GetBool(data);
                            config.enables[EVENT].node_timeout = config.enables[TRACE].node_timeout = config.enables[ALARM].node_timeout = ByteConverter.GetBool(data);
                            config.alarm_node_timeout = ByteConverter.GetTimeSpan(data);
                            config.enables[EVENT].gateway_timeout = config.enables[TRACE].gateway_timeout = config.enables[ALARM].gateway_timeout = ByteConverter.GetBool(data);
                            config.alarm_gateway_timeout = ByteConverter.GetTimeSpan(data);
                            config.enables[EVENT].battery = config.enables[TRACE].battery = config.enables[ALARM].battery = ByteConverter.GetBool(data);
                            config.enables[EVENT].external_power = config.enables[TRACE].external_power = config.enables[ALARM].external_power = ByteConverter.GetBool(data);
                            config.enables[EVENT].value_nan = config.enables[TRACE].value_nan = config.enables[ALARM].value_nan = ByteConverter.GetBool(data);
                            config.enables[EVENT].error = config.enables[TRACE].error = config.enables[ALARM].error = ByteConverter.GetBool(data);

                            config.battery_values_ZED = BATTERY_VALUES.Get(data);
                            config.battery_values_LORA = BATTERY_VALUES.Get(data);

                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }

                        return config;
                    }
                // Same as version 1 plus one extra flag, delta_pressure, which is read after both
                // battery sets and again copied to all three entries.
                case VERSION_2:
                    {
                        try
                        {
                            config.system_name = ByteConverter.GetString(data);
                            config.enables[EVENT].enabled = config.enables[TRACE].enabled = config.enables[ALARM].enabled = ByteConverter.GetBool(data);
                            config.alarm_language = ByteConverter.GetString(data);

                            config.alarm_max_age = ByteConverter.GetTimeSpan(data);
                            config.alarm_system_Interval = ByteConverter.GetTimeSpan(data);
                            config.alarm_system_Offset = ByteConverter.GetDateTime(data);

                            config.enables[EVENT].temperature = config.enables[TRACE].temperature = config.enables[ALARM].temperature = ByteConverter.GetBool(data);
                            config.enables[EVENT].humidity = config.enables[TRACE].humidity = config.enables[ALARM].humidity = ByteConverter.GetBool(data);
                            config.enables[EVENT].node_timeout = config.enables[TRACE].node_timeout = config.enables[ALARM].node_timeout = ByteConverter.GetBool(data);
                            config.alarm_node_timeout = ByteConverter.GetTimeSpan(data);
                            config.enables[EVENT].gateway_timeout = config.enables[TRACE].gateway_timeout = config.enables[ALARM].gateway_timeout = ByteConverter.GetBool(data);
                            config.alarm_gateway_timeout = ByteConverter.GetTimeSpan(data);
                            config.enables[EVENT].battery = config.enables[TRACE].battery = config.enables[ALARM].battery = ByteConverter.GetBool(data);
                            config.enables[EVENT].external_power = config.enables[TRACE].external_power = config.enables[ALARM].external_power = ByteConverter.GetBool(data);
                            config.enables[EVENT].value_nan = config.enables[TRACE].value_nan = config.enables[ALARM].value_nan = ByteConverter.GetBool(data);
                            config.enables[EVENT].error = config.enables[TRACE].error = config.enables[ALARM].error = ByteConverter.GetBool(data);
                            config.battery_values_ZED = BATTERY_VALUES.Get(data);
                            config.battery_values_LORA = BATTERY_VALUES.Get(data);

                            // In this layout this flag sits after the battery values; reading it
                            // earlier would shift every following value.
                            config.enables[EVENT].delta_pressure = config.enables[TRACE].delta_pressure = config.enables[ALARM].delta_pressure = ByteConverter.GetBool(data);

                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }

                        return config;
                    }
                // Mirrors Data, so these reads must follow exactly the order of the writes there.
                // No try/catch wraps them, so a failing read propagates to the caller instead of
                // returning a partly filled instance.
                case VERSION_3:
                    {
                        config.system_name = ByteConverter.GetString(data);

                        config.alarm_language = ByteConverter.GetString(data);

                        config.alarm_system_Offset = ByteConverter.GetDateTime(data);
                        config.alarm_system_Interval = ByteConverter.GetTimeSpan(data);
                        config.alarm_max_age = ByteConverter.GetTimeSpan(data);
                        config.alarm_node_timeout = ByteConverter.GetTimeSpan(data);
                        config.alarm_gateway_timeout = ByteConverter.GetTimeSpan(data);

                        // A fixed count of three, matching the array Init creates and the number
                        // of entries Data writes.
                        for (int i = 0; i < 3; i++) // enables
                        {
                            config.enables[i].enabled = ByteConverter.GetBool(data);
                            config.enables[i].temperature = ByteConverter.GetBool(data);
                            config.enables[i].humidity = ByteConverter.GetBool(data);
                            config.enables[i].delta_pressure = ByteConverter.GetBool(data);
                            config.enables[i].value_nan = ByteConverter.GetBool(data);
                            config.enables[i].error = ByteConverter.GetBool(data);
                            config.enables[i].battery = ByteConverter.GetBool(data);
                            config.enables[i].external_power = ByteConverter.GetBool(data);
                            config.enables[i].node_timeout = ByteConverter.GetBool(data);
                            config.enables[i].gateway_timeout = ByteConverter.GetBool(data);
                        }

                        config.battery_values_ZED = BATTERY_VALUES.Get(data);
                        config.battery_values_LORA = BATTERY_VALUES.Get(data);

                        return config;
                    }
                default:
                    {
                        // Unknown version

                        return null;
                    }
            }
        }
        public string System_name { get => system_name; set => system_name = value; }
        public string Alarm_language { get => alarm_language; set => alarm_language = value; }

        public TimeSpan Alarm_max_age { get => alarm_max_age; set => alarm_max_age = value; }
        public TimeSpan Alarm_system_Interval { get => alarm_system_Interval; set => alarm_system_Interval = value; }
        public DateTime Alarm_system_Offset { get => alarm_system_Offset; set => alarm_system_Offset = value; }
        public TimeSpan Alarm_node_timeout { get => alarm_node_timeout; set => alarm_node_timeout = value; }
        public TimeSpan Alarm_gateway_timeout { get => alarm_gateway_timeout; set => alarm_gateway_timeout = value; }
        /// <summary>
        /// True when any of the three entries has enabled set. Each Enabled_* property below
        /// applies the same any-of test to its own flag, so it is false only when all three entries
        /// have it off.
        /// </summary>
        public bool Enabled
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.enabled) return true;
                }
                return false;

            }
        }
        public bool Enabled_temperature
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.temperature) return true;
                }
                return false;

            }
        }
        public bool Enabled_humidity
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.humidity) return true;
                }
                return false;

            }
        }
        public bool Enabled_delta_pressure
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.delta_pressure) return true;
                }
                return false;

            }
        }
        public bool Enabled_value_nan
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.value_nan) return true;
                }
                return false;

            }
        }
        public bool Enabled_error
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.error) return true;
                }
                return false;

            }
        }
        public bool Enabled_battery
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.battery) return true;
                }
                return false;

            }
        }
        public bool Enabled_external_power
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.external_power) return true;
                }
                return false;

            }
        }
        public bool Enabled_node_timeout
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.node_timeout) return true;
                }
                return false;

            }
        }
        public bool Enabled_gateway_timeout
        {
            get
            {

                foreach (ENABLE enable in enables)
                {
                    if (enable.gateway_timeout) return true;
                }
                return false;

            }
        }

        /// <summary>
        /// Decodes a raw record. The instance made here only receives the call; the result is cast
        /// back, and a null result passes through the cast as null.
        /// </summary>
        public static CONFIGURATION_SETTINGS_ALARM C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_ALARM)(new CONFIGURATION_SETTINGS_ALARM(when).Data2Object(when, data));

        }
        /// <summary>
        /// Returns null for a null configuration or one whose Type is not ALARM_GENERAL, so other
        /// configuration types are never decoded as alarm settings.
        /// </summary>
        public static CONFIGURATION_SETTINGS_ALARM C4D(CONFIGURATION configuration)
        {
            if (configuration == null || configuration.Type != CONFIGURATION.TYPE.ALARM_GENERAL) return null;

            return (CONFIGURATION_SETTINGS_ALARM)(new CONFIGURATION_SETTINGS_ALARM(configuration.When).Data2Object(configuration));

        }
        /// <summary>
        /// Starts from the base class list. When the other settings are also alarm settings, it
        /// adds one CHANGE per differing field, giving a label, the other instance's value, then
        /// this instance's value. Any other settings type adds nothing beyond the base result.
        /// </summary>
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            List<CHANGE> res = base.Changes(settings);

            if (settings != null && settings is CONFIGURATION_SETTINGS_ALARM)
            {
                CONFIGURATION_SETTINGS_ALARM config = (CONFIGURATION_SETTINGS_ALARM)settings;

                if (!config.system_name.Equals(system_name)) res.Add(new CHANGE("system name", config.system_name, system_name));

                for (int i = 0; i < enables.Length; i++)
                {
                    // Labels each entry by its index name; an index matching none of them keeps
                    // its number, for example "3 enabled".
                    String pre = i.ToString();
                    if (i == ALARM) pre = "alarm";
                    if (i == TRACE) pre = "trace";
                    if (i == EVENT) pre = "event";


                    if (!config.enables[i].enabled.Equals(enables[i].enabled)) res.Add(new CHANGE(pre + " enabled", config.enables[i].enabled.ToString(), enables[i].enabled.ToString()));
                    if (!config.enables[i].temperature.Equals(enables[i].temperature)) res.Add(new CHANGE(pre + " temperature enabled", config.enables[i].temperature.ToString(), enables[i].temperature.ToString()));
                    if (!config.enables[i].humidity.Equals(enables[i].humidity)) res.Add(new CHANGE(pre + " humidity enabled", config.enables[i].humidity.ToString(), enables[i].humidity.ToString()));
                    if (!config.enables[i].delta_pressure.Equals(enables[i].delta_pressure)) res.Add(new CHANGE(pre + " delta pressure enabled", config.enables[i].delta_pressure.ToString(), enables[i].delta_pressure.ToString()));
                    if (!config.enables[i].value_nan.Equals(enables[i].value_nan)) res.Add(new CHANGE(pre + " value nan", config.enables[i].value_nan.ToString(), enables[i].value_nan.ToString()));
                    if (!config.enables[i].error.Equals(enables[i].error)) res.Add(new CHANGE(pre + " sensor error", config.enables[i].error.ToString(), enables[i].error.ToString()));
                    if (!config.enables[i].battery.Equals(enables[i].battery)) res.Add(new CHANGE(pre + " battery low", config.enables[i].battery.ToString(), enables[i].battery.ToString()));
                    if (!config.enables[i].external_power.Equals(enables[i].external_power)) res.Add(new CHANGE(pre + " external power", config.enables[i].external_power.ToString(), enables[i].external_power.ToString()));
                    if (!config.enables[i].node_timeout.Equals(enables[i].node_timeout)) res.Add(new CHANGE(pre + " DeepWave Node timeout", config.enables[i].node_timeout.ToString(), enables[i].node_timeout.ToString()));
                    if (!config.enables[i].gateway_timeout.Equals(enables[i].gateway_timeout)) res.Add(new CHANGE(pre + " gateway timeout", config.enables[i].gateway_timeout.ToString(), enables[i].gateway_timeout.ToString()));
                }

                if (!config.alarm_language.Equals(alarm_language)) res.Add(new CHANGE("alarms language", config.alarm_language, alarm_language));

                // Time spans are compared and reported in total hours, so 90 minutes shows as 1.5.
                if (!config.alarm_max_age.TotalHours.Equals(alarm_max_age.TotalHours)) res.Add(new CHANGE("alarm max age hours", config.alarm_max_age.TotalHours.ToString(), alarm_max_age.TotalHours.ToString()));
                if (!config.alarm_system_Interval.TotalHours.Equals(alarm_system_Interval.TotalHours)) res.Add(new CHANGE("system message interval hours", config.alarm_system_Interval.TotalHours.ToString(), alarm_system_Interval.TotalHours.ToString()));
                // Only hour, minute and second are compared. Two offsets at 12:00:00 on different
                // days therefore count as unchanged. Values print as two-digit parts joined by
                // colons.
                if (!config.alarm_system_Offset.Hour.Equals(alarm_system_Offset.Hour) || !config.alarm_system_Offset.Minute.Equals(alarm_system_Offset.Minute) || !config.alarm_system_Offset.Second.Equals(alarm_system_Offset.Second)) res.Add(new CHANGE("system message interval offset", config.alarm_system_Offset.Hour.ToString("00") + ":" + config.alarm_system_Offset.Minute.ToString("00") + ":" + config.alarm_system_Offset.Second.ToString("00"), alarm_system_Offset.Hour.ToString("00") + ":" + alarm_system_Offset.Minute.ToString("00") + ":" + alarm_system_Offset.Second.ToString("00")));
                if (!config.alarm_node_timeout.TotalHours.Equals(alarm_node_timeout.TotalHours)) res.Add(new CHANGE("alarm DeepWave Node timeout hours", config.alarm_node_timeout.TotalHours.ToString(), alarm_node_timeout.TotalHours.ToString()));
                if (!config.alarm_gateway_timeout.TotalHours.Equals(alarm_gateway_timeout.TotalHours)) res.Add(new CHANGE("alarm gateway timeout hours", config.alarm_gateway_timeout.TotalHours.ToString(), alarm_gateway_timeout.TotalHours.ToString()));

                // The comparison is exact, but the printout has two decimals. So 2.401 against 2.4
                // is listed as a change, yet both sides print as 2.40.
                if (!config.battery_values_ZED.Empty.Equals(battery_values_ZED.Empty)) res.Add(new CHANGE("ZED battery empty value", config.battery_values_ZED.Empty.ToString("0.00"), battery_values_ZED.Empty.ToString("0.00")));
                if (!config.battery_values_ZED.Low.Equals(battery_values_ZED.Low)) res.Add(new CHANGE("ZED battery low value", config.battery_values_ZED.Low.ToString("0.00"), battery_values_ZED.Low.ToString("0.00")));
                if (!config.battery_values_ZED.Full.Equals(battery_values_ZED.Full)) res.Add(new CHANGE("ZED battery full value", config.battery_values_ZED.Full.ToString("0.00"), battery_values_ZED.Full.ToString("0.00")));

                if (!config.battery_values_LORA.Empty.Equals(battery_values_LORA.Empty)) res.Add(new CHANGE("LORA battery empty value", config.battery_values_LORA.Empty.ToString("0.00"), battery_values_LORA.Empty.ToString("0.00")));
                if (!config.battery_values_LORA.Low.Equals(battery_values_LORA.Low)) res.Add(new CHANGE("LORA battery low value", config.battery_values_LORA.Low.ToString("0.00"), battery_values_LORA.Low.ToString("0.00")));
                if (!config.battery_values_LORA.Full.Equals(battery_values_LORA.Full)) res.Add(new CHANGE("LORA battery full value", config.battery_values_LORA.Full.ToString("0.00"), battery_values_LORA.Full.ToString("0.00")));
            }

            return res;
        }
    }
}
