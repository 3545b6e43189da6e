/*
 * Holds, for each of three relays keyed 0 to 2, the set of ALARM_STATUS.ALARM_TYPE values assigned
 * to it, and converts that map to and from a versioned byte form. Data writes a UInt16 version and
 * then the map. Data2Object reads the version, decodes the map through getDictionary in the same
 * order and returns a new instance. The C4D factories are the public entry points for decoding.
 * Valid accepts only a map of exactly three relays, and Changes lists the alarm types added to or
 * removed from each relay compared with another instance of this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038 : CONFIGURATION_SETTINGS
    {
        /// <summary>
        /// Data writes this version first and Data2Object switches on it; a new layout needs a new
        /// constant, a new case there, and CURRENT_VERSION moved to it.
        /// </summary>
        private const UInt16 VERSION_1 = 1;
        private const UInt16 CURRENT_VERSION = VERSION_1;

        /// <summary>
        /// Keyed by relay index starting at 0; Changes shows each key as index plus one, so key 0
        /// appears as "relay 1".
        /// </summary>
        private Dictionary<int, HashSet<ALARM_STATUS.ALARM_TYPE>> relays;
        public Dictionary<int, HashSet<ALARM_STATUS.ALARM_TYPE>> Relays { get => relays; set => relays = value; }

        /// <summary>
        /// Creates three empty relay sets keyed 0, 1 and 2, so a fresh instance already passes the
        /// count check in Valid.
        /// </summary>
        private void Init()
        {
            relays = new Dictionary<int, HashSet<ALARM_STATUS.ALARM_TYPE>>();
            relays.Add(0, new HashSet<ALARM_STATUS.ALARM_TYPE>());
            relays.Add(1, new HashSet<ALARM_STATUS.ALARM_TYPE>());
            relays.Add(2, new HashSet<ALARM_STATUS.ALARM_TYPE>());
        }
        /// <summary>
        /// Writes the map as its entry count, then for each entry the key, the set size and each
        /// alarm type as an int; a null set is written with size 0 and no items. For example
        /// {0:{A}, 1:{}, 2:{}} yields the ints 3, then 0,1,A, then 1,0, then 2,0.
        /// </summary>
        private void Add(List<byte> data, Dictionary<int, HashSet<ALARM_STATUS.ALARM_TYPE>> value)
        {
            if (data == null)
                data = new List<byte>();
            
            ByteConverter.Add(data, value.Count);
            foreach (KeyValuePair<int, HashSet<ALARM_STATUS.ALARM_TYPE>> kvp in value)
            {
                ByteConverter.Add(data, kvp.Key);
                int count = kvp.Value != null ? kvp.Value.Count : 0;
                ByteConverter.Add(data, count);
                if (kvp.Value != null)
                    foreach (ALARM_STATUS.ALARM_TYPE item in kvp.Value)
                    {
                        ByteConverter.Add(data, (int)item);
                    }
            }
        }
        public override byte[] Data
        {
            get
            {
                List<byte> data = new List<byte>();
                ByteConverter.Add(data, CURRENT_VERSION);

                Add(data, relays);

                return data.ToArray();
            }
        }

        /// <summary>
        /// Reverses the layout written by Add: entry count, then for each entry the key, the type
        /// count and that many ints cast to ALARM_TYPE. A repeated key makes Dictionary.Add throw,
        /// and Data2Object catches that.
        /// </summary>
        private Dictionary<int, HashSet<ALARM_STATUS.ALARM_TYPE>> getDictionary(List<byte> data)
        {
            Dictionary<int, HashSet<ALARM_STATUS.ALARM_TYPE>> dict = new Dictionary<int, HashSet<ALARM_STATUS.ALARM_TYPE>>();
            int count = ByteConverter.GetInt(data);

            for (int i = 0; i < count; i++)
            {
                int key = ByteConverter.GetInt(data);

                int typeCount = ByteConverter.GetInt(data);
                HashSet<ALARM_STATUS.ALARM_TYPE> alarmTypes = new HashSet<ALARM_STATUS.ALARM_TYPE>();
                for (int j = 0; j < typeCount; j++)
                    alarmTypes.Add((ALARM_STATUS.ALARM_TYPE)ByteConverter.GetInt(data));
                dict.Add(key, alarmTypes);
            }
            return dict;
        }

        protected override object Data2Object(DateTime when, List<byte> data)
        {
            // Null or empty input gives null, as does any version other than VERSION_1.
            if (data == null || data.Count <= 0)
                return null;
            CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038 fld = new CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(when);
            switch (ByteConverter.GetUint16(data))
            {
                case VERSION_1:
                    // If decoding throws, the message goes to the console and fld is still
                    // returned with the three empty relays from Init, because relays is assigned
                    // only after the whole map has been read.
                    try
                    {
                        fld.relays = getDictionary(data);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    return fld;
            }
            return null;
        }

        public CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(DateTime when) : base(when)
        {
            Init();
        }

        public override bool Valid
        {
            get
            {
                // The count check does not look at which keys are present, so a decoded map with
                // three keys other than 0 to 2 still passes.
                return base.Valid && relays != null && relays.Count == 3;
            }
        }

        /// <summary>
        /// The instance built here only gives access to Data2Object, which returns its own new
        /// instance or null.
        /// </summary>
        public static CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038 C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038)new CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(when).Data2Object(when, data);
        }
        public static CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038 C4D(CONFIGURATION configuration)
        {
            // Returns null unless the configuration has type ALARM_SENDER_BRAINBOXES_ED038;
            // otherwise the inherited Data2Object overload that takes the configuration does the
            // decoding.
            if (configuration == null || configuration.Type != CONFIGURATION.TYPE.ALARM_SENDER_BRAINBOXES_ED038)
                return null;
            else
                return (CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038)new CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(configuration.When).Data2Object(configuration);
        }
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            List<CHANGE> lst = base.Changes(settings);
            if ((settings != null) && (settings is CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038))
            {
                CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038 fld = (CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038)settings;

                // First pass, over relays present in both maps: each type found in the other
                // instance but not here is reported as included there and not included here.
                // Relays absent on either side are skipped.
                foreach (KeyValuePair<int, HashSet<ALARM_STATUS.ALARM_TYPE>> kvp in fld.relays)
                {
                    if (relays.ContainsKey(kvp.Key))
                        foreach (ALARM_STATUS.ALARM_TYPE value in kvp.Value)
                        {
                            if (!relays[kvp.Key].Contains(value))
                                lst.Add(new CHANGE("relay " + (kvp.Key + 1).ToString(), value.ToString() + " INCLUDED", value.ToString() + " NOT INCLUDED"));
                        }

                }

                // Second pass mirrors the first and reports types present here but absent in the
                // other instance. A type held by relay 0 there and relay 1 here therefore yields
                // two entries.
                foreach (KeyValuePair<int, HashSet<ALARM_STATUS.ALARM_TYPE>> kvp in relays)
                {
                    if (fld.relays.ContainsKey(kvp.Key))
                        foreach (ALARM_STATUS.ALARM_TYPE value in kvp.Value)
                        {
                            if (!fld.relays[kvp.Key].Contains(value))
                                lst.Add(new CHANGE("relay " + (kvp.Key + 1).ToString(), value.ToString() + " NOT INCLUDED", value.ToString() + " INCLUDED"));
                        }
                }
            }
            return lst;
        }
    }
}
