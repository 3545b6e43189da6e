/*
 * Holds per-workstation settings with the same pattern as the user settings: setters log each real
 * change as a CHANGE entry in one list created by Init, Data writes a UInt16 version followed by
 * the six fields, and Data2Object reads them back in the same order into a fresh instance. The C4D
 * factories build an instance from raw bytes or from a workstation-type CONFIGURATION record.
 */
using System;
using System.Collections.Generic;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_WORKSTATION : CONFIGURATION_SETTINGS
    {
        private const UInt16 VERSION_1 = 1;

        private const UInt16 CURRENT_VERSION = VERSION_1;

        /// <summary>
        /// Created in Init and returned as is by Changes, so callers see later entries too.
        /// </summary>
        private List<CHANGE> changes;

        private String lastUserName;
        public String LastUserName
        {
            get
            {
                return lastUserName;
            }

            set
            {
                // Strings passed here must be non-null because Equals is called on value;
                // comparison is ordinal and case-sensitive.
                if (!value.Equals(lastUserName))
                {
                    changes.Add(new CHANGE("Last user name", lastUserName, value));
                }

                lastUserName = value;
            }
        }

        private String rootFolder;
        public String RootFolder
        {
            get
            {
                return rootFolder;
            }

            set
            {
                if (!value.Equals(rootFolder))
                {
                    changes.Add(new CHANGE("Root folder", rootFolder, value));
                }

                rootFolder = value;
            }
        }

        private UInt32 toggleUnitSeconds;
        public UInt32 ToggleUnitSeconds
        {
            get
            {
                return toggleUnitSeconds;
            }

            set
            {
                if (!value.Equals(toggleUnitSeconds))
                {
                    changes.Add(new CHANGE("Toggle unit seconds", toggleUnitSeconds.ToString(), value.ToString()));
                }

                toggleUnitSeconds = value;
            }
        }


        /// <summary>
        /// Writing this field directly skips logging; only the property records a change.
        /// </summary>
        public UInt32 toggleVisualizationSeconds;
        public UInt32 ToggleVisualizationSeconds
        {
            get
            {
                return toggleVisualizationSeconds;
            }

            set
            {
                if (!value.Equals(toggleVisualizationSeconds))
                {
                    changes.Add(new CHANGE("Toggle visualization seconds", toggleVisualizationSeconds.ToString(), value.ToString()));
                }

                toggleVisualizationSeconds = value;
            }
        }

        private Boolean cycleVisualizations;
        public Boolean CycleVisualizations
        {
            get
            {
                return cycleVisualizations;
            }

            set
            {
                if (!value.Equals(cycleVisualizations))
                {
                    changes.Add(new CHANGE("Cycle visualization", cycleVisualizations.ToString(), value.ToString()));
                }

                cycleVisualizations = value;
            }
        }

        private UInt32 delayMinutes;
        public UInt32 DelayMinutes
        {
            get
            {
                return delayMinutes;
            }

            set
            {
                if (!value.Equals(delayMinutes))
                {
                    changes.Add(new CHANGE("Delay visualization minutes", delayMinutes.ToString(), value.ToString()));
                }

                delayMinutes = value;
            }
        }

        private void Init()
        {
            changes = new List<CHANGE>();

            rootFolder = String.Empty;
            lastUserName = String.Empty;
            toggleUnitSeconds = 3;
            toggleVisualizationSeconds = 30;
            cycleVisualizations = false;
            // 24 * 60 gives 1440 minutes.
            delayMinutes = 24 * 60; // 1 Day (24 horas)
        }

        /// <summary>
        /// Field order here must match the reads in Data2Object exactly; the three counts are
        /// UInt32 and read back with GetUInt.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                List<byte> data = new List<byte>();

                ByteConverter.Add(data, VERSION_1);

                ByteConverter.Add(data, rootFolder);
                ByteConverter.Add(data, lastUserName);
                ByteConverter.Add(data, toggleUnitSeconds);
                ByteConverter.Add(data, toggleVisualizationSeconds);
                ByteConverter.Add(data, cycleVisualizations);
                ByteConverter.Add(data, delayMinutes);

                return data.ToArray();
            }
        }

        protected override object Data2Object(DateTime when, List<byte> data)
        {
            if ((data != null) && (data.Count > 0))
            {
                CONFIGURATION_SETTINGS_WORKSTATION instance = new CONFIGURATION_SETTINGS_WORKSTATION(when);
                // Read outside the try, so a failure here reaches the caller.
                UInt16 version = ByteConverter.GetUint16(data);
                switch (version)
                {
                    case VERSION_1:
                        // A failed read prints the message and still returns the partly filled
                        // instance, with unread fields left at their Init defaults.
                        try
                        {
                            // Direct field assignment, so loading logs no changes.
                            instance.rootFolder = ByteConverter.GetString(data);
                            instance.lastUserName = ByteConverter.GetString(data);
                            instance.toggleUnitSeconds = ByteConverter.GetUInt(data);
                            instance.toggleVisualizationSeconds = ByteConverter.GetUInt(data);
                            instance.cycleVisualizations = ByteConverter.GetBool(data);
                            instance.delayMinutes = ByteConverter.GetUInt(data);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }

                    return instance;

                    default:
                        break;
                }
            }
            // Reached for null or empty data and for any version other than VERSION_1.
            return null;
        }

        public CONFIGURATION_SETTINGS_WORKSTATION(DateTime when)
            : base(when)
        {
            Init();
        }

        public static CONFIGURATION_SETTINGS_WORKSTATION C4D(DateTime when, byte[] data)
        {
            // The temporary instance only supplies the call; a null result stays null through the
            // cast.
            return (CONFIGURATION_SETTINGS_WORKSTATION)new CONFIGURATION_SETTINGS_WORKSTATION(when).Data2Object(when, data);
        }

        public static CONFIGURATION_SETTINGS_WORKSTATION C4D(CONFIGURATION configuration)
        {
            // Only records whose Type is WORSTATION are parsed; anything else or null gives null.
            if ((configuration == null) || (configuration.Type != CONFIGURATION.TYPE.WORSTATION))
                return null;

            return (CONFIGURATION_SETTINGS_WORKSTATION)new CONFIGURATION_SETTINGS_WORKSTATION(configuration.When).Data2Object(configuration);
        }

        public override List<CHANGE> Changes() { return changes; }
    }
}
