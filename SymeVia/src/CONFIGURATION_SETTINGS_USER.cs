/*
 * Holds per-user settings that are saved and restored as a versioned byte sequence, and logs each
 * setter call that changes a value as a CHANGE entry of label, old text and new text. Init fills
 * the defaults and creates one change list, which the nested SIGNATURE also receives, so signature
 * edits land in the same log that Changes returns. Data writes a version number, then every field,
 * then the signature's four bytes. Data2Object reads them back in that same order into a fresh
 * instance, and the two C4D factories reach it from raw bytes or from a user-type CONFIGURATION
 * record.
 */
using System;
using System.Collections.Generic;

namespace SymeVia
{
    public class CONFIGURATION_SETTINGS_USER : CONFIGURATION_SETTINGS
    {
        private const UInt16 VERSION_1 = 1;

        private const UInt16 CURRENT_VERSION = VERSION_1;

        /// <summary>
        /// Created once in Init and handed to Signature, so both the outer setters and the
        /// signature setters append to this one list.
        /// </summary>
        private List<CHANGE> changes;

        /// <summary>
        /// Returns the live list rather than a copy, so entries added later are visible to anyone
        /// already holding it.
        /// </summary>
        public override List<CHANGE> Changes() { return changes; }

        private string branch;
        public string Branch
        {
            get
            {
                return branch;
            }

            set
            {
                // value must be non-null because Equals is called on it; string comparison here is
                // ordinal and case-sensitive, so "main" to "Main" is logged as a change.
                if (!value.Equals(branch))
                {
                    // The old value is captured before the assignment below; swapping these two
                    // steps would log the new value as both old and new.
                    changes.Add(new CHANGE("Default branch", branch, value));
                }

                branch = value;
            }
        }

        private UInt16 branchPrintDays;
        public UInt16 BranchPrintDays
        {
            get
            {
                return branchPrintDays;
            }

            set
            {
                // Numbers are logged as text, e.g. 30 set to 45 adds ("Branch print days", "30",
                // "45"), while setting 30 again adds nothing.
                if (!value.Equals(branchPrintDays))
                {
                    changes.Add(new CHANGE("Branch print days", branchPrintDays.ToString(), value.ToString()));
                }

                branchPrintDays = value;
            }
        }

        private UInt16 dataViewDays;
        public UInt16 DataViewDays
        {
            get
            {
                return dataViewDays;
            }

            set
            {
                if (!value.Equals(dataViewDays))
                {
                    changes.Add(new CHANGE("Data view days", dataViewDays.ToString(), value.ToString()));
                }

                dataViewDays = value;
            }
        }

        private Boolean printTable;
        public Boolean PrintTable
        {
            get
            {
                return printTable;
            }

            set
            {
                // Booleans are logged through ToString, so the entry reads "False" and "True".
                if (!value.Equals(printTable))
                {
                    changes.Add(new CHANGE("Print table", printTable.ToString(), value.ToString()));
                }

                printTable = value;
            }
        }

        private Boolean showListAlarmFridge;
        public Boolean ShowListAlarmFridge
        {
            get
            {
                return showListAlarmFridge;
            }

            set
            {
                if (!value.Equals(showListAlarmFridge))
                {
                    changes.Add(new CHANGE("Show list of alarm", showListAlarmFridge.ToString(), value.ToString()));
                }

                showListAlarmFridge = value;
            }
        }

        private Boolean showVisualDataOnStart;
        public Boolean ShowVisualDataOnStart
        {
            get
            {
                return showVisualDataOnStart;
            }

            set
            {
                if (!value.Equals(showVisualDataOnStart))
                {
                    changes.Add(new CHANGE("Show visual data on start", showVisualDataOnStart.ToString(), value.ToString()));
                }

                showVisualDataOnStart = value;
            }
        }

        /// <summary>
        /// Writing this field directly skips the setter and so leaves no CHANGE entry; only the
        /// property logs.
        /// </summary>
        public String visualDataViewStart;
        public String VisualDataViewStart
        {
            get
            {
                return visualDataViewStart;
            }

            set
            {
                // As with Branch, a null value cannot be passed because Equals is called on it.
                if (!value.Equals(visualDataViewStart))
                {
                    changes.Add(new CHANGE("Visual data view start", visualDataViewStart, value));
                }

                visualDataViewStart = value;
            }
        }

        private Int32 reportOverscanTop;
        public Int32 ReportOverscanTop
        {
            get
            {
                return reportOverscanTop;
            }

            set
            {
                // No range check is applied, so any Int32, including negatives, is stored and
                // logged.
                if (!value.Equals(reportOverscanTop))
                {
                    changes.Add(new CHANGE("Report overscan top", reportOverscanTop.ToString(), value.ToString()));
                }

                reportOverscanTop = value;
            }
        }


        private Int32 reportOverscanLeft;
        public Int32 ReportOverscanLeft
        {
            get
            {
                return reportOverscanLeft;
            }

            set
            {
                if (!value.Equals(reportOverscanLeft))
                {
                    changes.Add(new CHANGE("Report overscan left", reportOverscanLeft.ToString(), value.ToString()));
                }

                reportOverscanLeft = value;
            }
        }


        private Int32 reportOverscanBottom;
        public Int32 ReportOverscanBottom
        {
            get
            {
                return reportOverscanBottom;
            }

            set
            {
                if (!value.Equals(reportOverscanBottom))
                {
                    changes.Add(new CHANGE("Report overscan bottom", reportOverscanBottom.ToString(), value.ToString()));
                }

                reportOverscanBottom = value;
            }
        }


        private Int32 reportOverscanRight;
        public Int32 ReportOverscanRight
        {
            get
            {
                return reportOverscanRight;
            }

            set
            {
                if (!value.Equals(reportOverscanRight))
                {
                    changes.Add(new CHANGE("Report overscan right", reportOverscanRight.ToString(), value.ToString()));
                }

                reportOverscanRight = value;
            }
        }

        

        private UInt16 alarmDays;
        public UInt16 AlarmDays
        {
            get
            {
                return alarmDays;
            }

            set
            {
                if (!value.Equals(alarmDays))
                {
                    changes.Add(new CHANGE("Alarm days", alarmDays.ToString(), value.ToString()));
                }

                alarmDays = value;
            }
        }

        /// <summary>
        /// Signature options that serialize to exactly four bytes; edits are logged only when a
        /// change list was passed to the constructor.
        /// </summary>
        public class SIGNATURE
        {
            /// <summary>
            /// Byte-backed so Add can write the mode as a single byte.
            /// </summary>
            public enum SIGNATURE_MODE : byte { NONE = 0, ALL = 1, FIRST = 2, LAST = 3, FIRST_AND_LAST = 4 }

            /// <summary>
            /// Stays null for the parameterless constructor, in which case every setter just
            /// assigns without logging.
            /// </summary>
            private List<CHANGE> changes;

            private SIGNATURE_MODE signatureMode;
            public SIGNATURE_MODE SignatureMode
            {
                get
                {
                    return signatureMode;
                }

                set
                {
                    // The null check comes before the equality test, so an unlogged instance never
                    // touches the list.
                    if (changes != null)
                    {
                        if (!value.Equals(signatureMode))
                        {
                            // Both modes are turned into readable labels for the log; a byte value
                            // outside the five named modes matches no case and its label stays
                            // String.Empty.
                            String s = String.Empty;
                            switch (signatureMode)
                            {
                                case SIGNATURE_MODE.NONE: s = "None"; break;
                                case SIGNATURE_MODE.FIRST: s = "First"; break;
                                case SIGNATURE_MODE.FIRST_AND_LAST: s = "First and last"; break;
                                case SIGNATURE_MODE.LAST: s = "Last"; break;
                                case SIGNATURE_MODE.ALL: s = "All"; break;
                            }
                            String t = String.Empty;
                            switch (value)
                            {
                                case SIGNATURE_MODE.NONE: t = "None"; break;
                                case SIGNATURE_MODE.FIRST: t = "First"; break;
                                case SIGNATURE_MODE.FIRST_AND_LAST: t = "First and last"; break;
                                case SIGNATURE_MODE.LAST: t = "Last"; break;
                                case SIGNATURE_MODE.ALL: t = "All"; break;
                            }
                            changes.Add(new CHANGE("Signature mode", s, t));
                        }
                    }
                    signatureMode = value;
                }
            }

            private Boolean signatureName;
            public Boolean SignatureName
            {
                get
                {
                    return signatureName;
                }

                set
                {
                    if (changes != null)
                    {
                        if (!value.Equals(signatureName))
                        {
                            changes.Add(new CHANGE("Include electronic signature", signatureName.ToString(), value.ToString()));
                        }
                    }

                    signatureName = value;
                }
            }

            private Boolean signatureImage;
            public Boolean SignatureImage
            {
                get
                {
                    return signatureImage;
                }

                set
                {
                    if (changes != null)
                    {
                        if (!value.Equals(signatureImage))
                        {
                            changes.Add(new CHANGE("Include signature image", signatureImage.ToString(), value.ToString()));
                        }
                    }

                    signatureImage = value;
                }
            }

            private Boolean signatureHand;
            public Boolean SignatureHand
            {
                get
                {
                    return signatureHand;
                }

                set
                {
                    if (changes != null)
                    {
                        if (!value.Equals(signatureHand))
                        {
                            changes.Add(new CHANGE("Include handwritten signature", signatureHand.ToString(), value.ToString()));
                        }
                    }

                    signatureHand = value;
                }
            }



            /// <summary>
            /// Defaults are FIRST_AND_LAST with only the handwritten option on; fields are set
            /// directly so nothing is logged here.
            /// </summary>
            private void Init()
            {
                changes = null;
                signatureMode = SIGNATURE_MODE.FIRST_AND_LAST;
                signatureName = false;
                signatureImage = false;
                signatureHand = true;
            }

            /// <summary>
            /// Appends mode, name, image and hand in that order, with each flag as 1 or 0.
            /// </summary>
            public void Add(List<byte> data)
            {
                data.Add((byte)signatureMode);
                data.Add(signatureName ? (byte)1 : (byte)0);
                data.Add(signatureImage ? (byte)1 : (byte)0);
                data.Add(signatureHand ? (byte)1 : (byte)0);
            }

            /// <summary>
            /// Needs at least four bytes at the front of the list, read in the order Add wrote
            /// them; the mode byte is cast without checking it names a mode.
            /// </summary>
            public void Get(List<byte> data)
            {
                signatureMode = (SIGNATURE_MODE)data[0];
                // Only a byte equal to 1 reads as true; 0 and any other value read as false.
                signatureName = (data[1] == 1);
                signatureImage = (data[2] == 1);
                signatureHand = (data[3] == 1);
                // Removes the four consumed bytes so whatever follows starts at index 0 for the
                // next reader.
                data.RemoveRange(0, 4);
            }

            public SIGNATURE()
            {
                Init();
            }

            public SIGNATURE(List<CHANGE> changes)
            {
                Init();
                this.changes = changes;
            }
        }
        /// <summary>
        /// Built in Init around the shared change list; an instance assigned here from elsewhere
        /// logs wherever its own list points.
        /// </summary>
        public SIGNATURE Signature;

        /// <summary>
        /// changes must be created before Signature is built, since the signature keeps the
        /// reference it is given at that moment.
        /// </summary>
        private void Init()
        {
            changes = new List<CHANGE>();

            branch = String.Empty;

            // Three day counts default to 30 and every overscan margin to 0.
            alarmDays = 30;
            branchPrintDays = 30;
            dataViewDays = 30;
            printTable = false;
            showListAlarmFridge = false;
            showVisualDataOnStart = false;
            visualDataViewStart = String.Empty;

            reportOverscanTop = 0;
            reportOverscanLeft = 0;
            reportOverscanBottom = 0;
            reportOverscanRight = 0;

            Signature = new SIGNATURE(changes);
        }

        /// <summary>
        /// Byte order written here is the contract Data2Object reads in; adding or moving a field
        /// means changing both and the version number.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                List<byte> data = new List<byte>();

                // The version tag is always VERSION_1 as a UInt16, which Data2Object reads first
                // to pick the layout.
                ByteConverter.Add(data, VERSION_1);

                ByteConverter.Add(data, branch);
                ByteConverter.Add(data, alarmDays);
                ByteConverter.Add(data, branchPrintDays);
                ByteConverter.Add(data, dataViewDays);
                ByteConverter.Add(data, printTable);
                ByteConverter.Add(data, showListAlarmFridge);
                ByteConverter.Add(data, showVisualDataOnStart);
                ByteConverter.Add(data, visualDataViewStart);

                ByteConverter.Add(data, reportOverscanTop);
                ByteConverter.Add(data, reportOverscanLeft);
                ByteConverter.Add(data, reportOverscanBottom);
                ByteConverter.Add(data, reportOverscanRight);

                // The signature goes last as four raw bytes, so its Get must be the final read.
                Signature.Add(data);

                return data.ToArray();
            }
        }

        /// <summary>
        /// Returns null for null or empty input or an unknown version; otherwise returns a new
        /// instance filled from data, separate from the one this is called on.
        /// </summary>
        protected override object Data2Object(DateTime when, List<byte> data)
        {
            if ((data != null) && (data.Count > 0))
            {
                CONFIGURATION_SETTINGS_USER instance = new CONFIGURATION_SETTINGS_USER(when);
                // This read is outside the try, so a failure here reaches the caller instead of
                // being printed.
                UInt16 version = ByteConverter.GetUint16(data);
                switch (version)
                {
                    case VERSION_1:
                        // If a read fails partway, the message goes to the console and the partly
                        // filled instance is still returned, with unread fields keeping their Init
                        // defaults.
                        try
                        {
                            // Backing fields are set directly, so loading adds nothing to the new
                            // instance's change list.
                            instance.branch = ByteConverter.GetString(data);
                            instance.alarmDays = ByteConverter.GetUint16(data);
                            instance.branchPrintDays = ByteConverter.GetUint16(data);
                            instance.dataViewDays = ByteConverter.GetUint16(data);
                            instance.printTable = ByteConverter.GetBool(data);
                            instance.showListAlarmFridge = ByteConverter.GetBool(data);
                            instance.showVisualDataOnStart = ByteConverter.GetBool(data);
                            instance.visualDataViewStart = ByteConverter.GetString(data);
                            instance.reportOverscanTop = ByteConverter.GetInt(data);
                            instance.reportOverscanLeft = ByteConverter.GetInt(data);
                            instance.reportOverscanBottom = ByteConverter.GetInt(data);
                            instance.reportOverscanRight = ByteConverter.GetInt(data);

                            // Reads from index 0 and removes four bytes, which relies on the reads
                            // above having used up their share of the list.
                            instance.Signature.Get(data);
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
            // Reached for null or empty data and for any version without a case.
            return null;
        }

        public CONFIGURATION_SETTINGS_USER(DateTime when)
            : base(when)
        {
            // Each instance gets its own defaults, change list and Signature.
            Init();
        }

        public static CONFIGURATION_SETTINGS_USER C4D(DateTime when, byte[] data)
        {
            // The temporary instance only supplies the call; a null result passes through the cast
            // as null.
            return (CONFIGURATION_SETTINGS_USER)new CONFIGURATION_SETTINGS_USER(when).Data2Object(when, data);
        }

        public static CONFIGURATION_SETTINGS_USER C4D(CONFIGURATION configuration)
        {
            // Returns null for a missing record or one whose Type is not USER, before any parsing.
            if ((configuration == null) || (configuration.Type != CONFIGURATION.TYPE.USER))
                return null;

            return (CONFIGURATION_SETTINGS_USER)new CONFIGURATION_SETTINGS_USER(configuration.When).Data2Object(configuration);
        }        
    }
}
