/*
 * Two settings classes record every effective edit as a CHANGE entry and convert themselves to and
 * from a versioned byte list. The log-settings class holds an alarm period, English and Italian
 * labels, several flags and a nested banned-login tracker. Its Changes() merges its own list with
 * the tracker's list. Data writes a version header and then each field in a fixed order.
 * Data2Object reads the same order, with each step gated by the stored version, so an older blob
 * loads its known fields and the later ones keep the Init defaults. The gateway class does the
 * same for two strings but accepts only version 1.
 */
using System;
using System.Collections.Generic;

namespace SymeVia
{
    /// <summary>
    /// Settings whose edits are tracked. Most setters compare the new value with the old one and
    /// append an old-to-new CHANGE before assigning, so a read-modify-write of an equal value
    /// leaves no trace.
    /// </summary>
    public class CONFIGURATION_SETTINGS_TSLOG21 : CONFIGURATION_SETTINGS
    {
        private const ushort VERSION_1 = 1;
        private const ushort VERSION_2 = 2;
        private const ushort VERSION_3 = 3;
        private const ushort VERSION_4 = 4;
        private const ushort VERSION_5 = 5;
        private const ushort VERSION_6 = 6;
        private const ushort VERSION_7 = 7;
        private const ushort VERSION_8 = 8;
        /// <summary>
        /// Written as the first value of Data. To add a field, add a new VERSION constant, point
        /// this at it, append the field at the end of Data, and read it in Data2Object under a
        /// matching vers &gt;= guard.
        /// </summary>
        private const ushort CURRENT_VERSION = VERSION_8;

        /// <summary>
        /// Created by Init, which the constructor calls, so the setters can always append to it.
        /// </summary>
        private List<CHANGE> changes = null;
        private ushort noDataAlarmHours;
        public BANNED_LOGINS BannedLogins;
        private string groupLabel;
        private string groupLabel2;
        private string sensorLabel;
        private string sensorLabel2;
        private bool batteryCheck;
        private int logoutTimeout;
        private bool enableProfiles;
        private bool enableAdvancedGraphCustomizations;
        private bool showReceived;
        private bool printTable;
        private bool exitOnIdle;

        /// <summary>
        /// Returns a new list, so callers can modify the result without touching the tracked lists.
        /// Settings changes come first, then the banned-login changes.
        /// </summary>
        public override List<CHANGE> Changes()
        {
            List<CHANGE> ret = new List<CHANGE>();

            // Settings.
            if (changes.Count > 0)
                ret.AddRange(changes);

            // Banned
            if (BannedLogins.Changes.Count > 0)
                ret.AddRange(BannedLogins.Changes);

            return ret;
        }

        public ushort NoDataAlarmHours
        {
            get
            {
                return noDataAlarmHours;
            }
            set
            {
                // The old value is captured as text before the field is overwritten. Setting 24
                // while the value is already 24 records nothing.
                if (!value.Equals(noDataAlarmHours))
                {
                    changes.Add(new CHANGE("No data alarm days were", noDataAlarmHours.ToString(), value.ToString()));
                }

                noDataAlarmHours = value;
            }
        }

        /// <summary>
        /// The match ignores case, so "it" and "IT" both select the Italian label, while any other
        /// code, such as "en" or "de", falls back to English. A null code throws on ToUpper.
        /// </summary>
        public string getGroupLabel(string TwoLetterISOLanguageName)
        {
            switch (TwoLetterISOLanguageName.ToUpper())
            {
                case "IT":
                    return GroupLabel2;
                default:
                    return GroupLabel;
            }
        }

        /// <summary>
        /// Routes through the private properties so the edit is recorded under the matching English
        /// or Italian description.
        /// </summary>
        public void setGroupLabel(string TwoLetterISOLanguageName, string value)
        {
            switch (TwoLetterISOLanguageName.ToUpper())
            {
                case "IT":
                    GroupLabel2 = value;
                    break;
                default:
                    GroupLabel = value;
                    break;
            }
        }

        private string GroupLabel
        {
            get
            {
                return groupLabel;
            }
            set
            {
                // Calls Equals on the new value, so a null value throws here; callers must pass a
                // non-null string.
                if (!value.Equals(groupLabel))
                {
                    changes.Add(new CHANGE("English Group label", groupLabel, value));
                }

                groupLabel = value;
            }
        }

        private string GroupLabel2
        {
            get
            {
                return groupLabel2;
            }
            set
            {
                if (!value.Equals(groupLabel2))
                {
                    changes.Add(new CHANGE("Italian Group label ", groupLabel2, value));
                }

                groupLabel2 = value;
            }
        }

        /// <summary>
        /// Same language rule as getGroupLabel: only "IT", in any case, selects the Italian text.
        /// </summary>
        public string getSensorLabel(string TwoLetterISOLanguageName)
        {
            switch (TwoLetterISOLanguageName.ToUpper())
            {
                case "IT":
                    return SensorLabel2;
                default:
                    return SensorLabel;
            }
        }

        /// <summary>
        /// Same routing as setGroupLabel, so label edits are always recorded.
        /// </summary>
        public void setSensorLabel(string TwoLetterISOLanguageName, string value)
        {
            switch (TwoLetterISOLanguageName.ToUpper())
            {
                case "IT":
                    SensorLabel2 = value;
                    break;
                default:
                    SensorLabel = value;
                    break;
            }
        }

        private string SensorLabel
        {
            get
            {
                return sensorLabel;
            }
            set
            {
                if (!value.Equals(sensorLabel))
                {
                    changes.Add(new CHANGE("English Sensor label", sensorLabel, value));
                }

                sensorLabel = value;
            }
        }

        private string SensorLabel2
        {
            get
            {
                return sensorLabel2;
            }
            set
            {
                if (!value.Equals(sensorLabel2))
                {
                    changes.Add(new CHANGE("Italian Sensor label", sensorLabel2, value));
                }

                sensorLabel2 = value;
            }
        }

        public bool BatteryCheck
        {
            get
            {
                return batteryCheck;
            }
            set
            {
                if (!value.Equals(batteryCheck))
                {
                    changes.Add(new CHANGE("Battery check", batteryCheck.ToString(), value.ToString()));
                }

                batteryCheck = value;
            }
        }

        public int LogoutTimeout
        {
            get
            {
                return logoutTimeout;
            }
            set
            {
                if (!value.Equals(logoutTimeout))
                {
                    changes.Add(new CHANGE("Logout timeout minutes", logoutTimeout.ToString(), value.ToString()));
                }

                logoutTimeout = value;
            }
        }

        public bool Enableprofiles
        {
            get
            {
                return enableProfiles;
            }
            set
            {
                if (!value.Equals(enableProfiles))
                {
                    changes.Add(new CHANGE("Enable profiles", enableProfiles.ToString(), value.ToString()));
                }

                enableProfiles = value;
            }
        }

        public bool EnableAdvancedGraphCustomizations
        {
            get
            {
                return enableAdvancedGraphCustomizations;
            }
            set
            {
                // This returns early on an equal value, which has the same effect as the guarded
                // block used by the other setters.
                if (value.Equals(enableAdvancedGraphCustomizations))
                    return;

                changes.Add(new CHANGE("Enable advanced graph customizations", enableAdvancedGraphCustomizations.ToString(), value.ToString()));

                enableAdvancedGraphCustomizations = value;
            }
        }

        public bool ShowReceived
        {
            get
            {
                return showReceived;
            }
            set
            {
                if (!value.Equals(showReceived))
                {
                    changes.Add(new CHANGE("Show received date and time", showReceived.ToString(), value.ToString()));
                }

                showReceived = value;
            }
        }

        public bool PrintTable
        {
            get
            {
                return printTable;
            }
            set
            {
                if (!value.Equals(printTable))
                {
                    changes.Add(new CHANGE("Print table default", printTable.ToString(), value.ToString()));
                }

                printTable = value;
            }
        }

        public bool ExitOnIdle
        {
            get
            {
                return exitOnIdle;
            }
            set
            {
                if (!value.Equals(exitOnIdle))
                {
                    changes.Add(new CHANGE("Exit on idle", exitOnIdle.ToString(), value.ToString()));
                }

                exitOnIdle = value;
            }
        }

        /// <summary>
        /// Writes the fields directly, so the defaults produce no change entries. They are also the
        /// values a loaded object keeps for any field that an older blob version does not contain.
        /// </summary>
        private void Init()
        {
            this.changes = new List<CHANGE>();

            this.noDataAlarmHours = 24;
            this.groupLabel = "Groups";
            this.groupLabel2 = "Gruppi";
            this.sensorLabel = "Positions";
            this.sensorLabel2 = "Posizioni";
            this.batteryCheck = true;
            this.logoutTimeout = 3;
            this.enableProfiles = false;
            this.enableAdvancedGraphCustomizations = false;
            // A fresh tracker with its own empty change list. Data2Object replaces it when the
            // blob is version 4 or later.
            this.BannedLogins = new BANNED_LOGINS();
            this.showReceived = false;
            this.printTable = false;
            this.exitOnIdle = false;
        }

        /// <summary>
        /// The write order here is the wire format and must match the read order in Data2Object.
        /// groupLabel2 and sensorLabel2 follow showReceived because they are read under the
        /// VERSION_6 guard, after VERSION_5's showReceived.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                List<byte> ret = new List<byte>();

                ByteConverter.Add(ret, CURRENT_VERSION);

                ByteConverter.Add(ret, noDataAlarmHours);
                ByteConverter.Add(ret, groupLabel);
                ByteConverter.Add(ret, sensorLabel);
                ByteConverter.Add(ret, batteryCheck);
                ByteConverter.Add(ret, logoutTimeout);
                ByteConverter.Add(ret, enableProfiles);
                ByteConverter.Add(ret, enableAdvancedGraphCustomizations);
                // The tracker writes its own variable-length block inline: two ints, a count, then
                // a key and a record for each login.
                BannedLogins.Add(ret);
                ByteConverter.Add(ret, showReceived);
                ByteConverter.Add(ret, groupLabel2);
                ByteConverter.Add(ret, sensorLabel2);
                ByteConverter.Add(ret, printTable);
                ByteConverter.Add(ret, exitOnIdle);

                return ret.ToArray();
            }
        }

        /// <summary>
        /// Builds and returns a new instance rather than filling this one. It assigns fields
        /// directly, so a freshly loaded object reports no changes. Each read takes the next value
        /// from data. For example, a version 5 blob is read through showReceived, and groupLabel2
        /// stays "Gruppi" while printTable stays false.
        /// </summary>
        protected override object Data2Object(DateTime when, List<byte> data)
        {
            // A null or empty list yields null instead of an object with defaults.
            if ((data == null) || (data.Count <= 0))
                return null;

            CONFIGURATION_SETTINGS_TSLOG21 ret = new CONFIGURATION_SETTINGS_TSLOG21(when);

            ushort vers = ByteConverter.GetUint16(data);

            if (vers >= VERSION_1)
            {
                // If a read here fails, the message is printed and loading goes on with whatever
                // was already assigned. The reads for version 4 and later have no such catch, so
                // their exceptions reach the caller.
                try
                {
                    ret.noDataAlarmHours = ByteConverter.GetUint16(data);
                    ret.groupLabel = ByteConverter.GetString(data);
                    ret.sensorLabel = ByteConverter.GetString(data);
                    ret.batteryCheck = ByteConverter.GetBool(data);
                    ret.logoutTimeout = ByteConverter.GetInt(data);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }

            if (vers >= VERSION_2)
            {
                try
                {
                    ret.enableProfiles = ByteConverter.GetBool(data);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
            if (vers >= VERSION_3)
            {
                try
                {
                    ret.enableAdvancedGraphCustomizations = ByteConverter.GetBool(data);
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            }
            if (vers >= VERSION_4)
            {
                // Replaces the default tracker with one parsed from the same list. The reads that
                // follow continue after the login block.
                ret.BannedLogins = new BANNED_LOGINS(data);
            }
            if (vers >= VERSION_5)
            {
                ret.showReceived = ByteConverter.GetBool(data);
            }
            if (vers >= VERSION_6)
            {
                ret.groupLabel2 = ByteConverter.GetString(data);
                ret.sensorLabel2 = ByteConverter.GetString(data);
            }
            if (vers >= VERSION_7)
            {
                ret.printTable = ByteConverter.GetBool(data);
            }
            if (vers >= VERSION_8)
            {
                ret.exitOnIdle = ByteConverter.GetBool(data);
            }

            return ret;
        }

        /// <summary>
        /// Init must run here, because the setters depend on the change list it creates.
        /// </summary>
        public CONFIGURATION_SETTINGS_TSLOG21(DateTime when) : base(when)
        {
            this.Init();
        }

        /// <summary>
        /// The instance built here only serves as the receiver of the protected Data2Object. The
        /// object returned is the one Data2Object creates, or null.
        /// </summary>
        public static CONFIGURATION_SETTINGS_TSLOG21 C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_TSLOG21)new CONFIGURATION_SETTINGS_TSLOG21(when).Data2Object(when, data);
        }

        public static CONFIGURATION_SETTINGS_TSLOG21 C4D(CONFIGURATION configuration)
        {
            // Returns null for a missing configuration or one of another type, so callers can test
            // the result without catching a cast error.
            if ((configuration == null) || (configuration.Type != CONFIGURATION.TYPE.TSLOG21))
                return null;

            return (CONFIGURATION_SETTINGS_TSLOG21)new CONFIGURATION_SETTINGS_TSLOG21(configuration.When).Data2Object(configuration);
        }

        /// <summary>
        /// The argument is not used. This returns the live settings list itself, without the
        /// banned-login changes that the parameterless overload adds.
        /// </summary>
        public override List<CHANGE> Changes(CONFIGURATION_SETTINGS settings)
        {
            return this.changes;
        }

        /// <summary>
        /// Tracks failed login attempts for each login name. A name counts as banned while its
        /// failure count is at least tryouts and its last failure is under timeout minutes old.
        /// </summary>
        public class BANNED_LOGINS
        {
            private List<CHANGE> changes = null;
            private int tryouts;
            private int timeout;
            private Dictionary<string, LOGIN> logins;

            public List<CHANGE> Changes
            {
                get
                {
                    return this.changes;
                }
            }

            public int Tryouts
            {
                get
                {
                    return this.tryouts;
                }
                set
                {
                    if (this.tryouts == value)
                        return;

                    // Edits that pass this check are recorded, and the tracker's change list is
                    // then merged by the outer Changes().
                    if (this.changes != null)
                        this.changes.Add(new CHANGE("Banned login tryout", this.tryouts.ToString(), value.ToString()));
                    this.tryouts = value;
                }
            }
            public int Timeout
            {
                get
                {
                    return this.timeout;
                }
                set
                {
                    if (this.timeout == value)
                        return;

                    if (this.changes != null)
                        this.changes.Add(new CHANGE("Banned login timeout", this.timeout.ToString(), value.ToString()));
                    this.timeout = value;
                }
            }
            /// <summary>
            /// The setter swaps the whole dictionary and records no change.
            /// </summary>
            public Dictionary<string, LOGIN> Logins
            {
                get
                {
                    return this.logins;
                }
                set
                {
                    this.logins = value;
                }
            }

            /// <summary>
            /// Defaults: 3 tries and a 10-minute window. The window is in minutes, because IsBanned
            /// multiplies it by 60.
            /// </summary>
            private void Init()
            {
                this.changes = new List<CHANGE>();
                this.tryouts = 3;
                this.timeout = 10;
                this.logins = new Dictionary<string, LOGIN>();
            }
            /// <summary>
            /// Reads tryouts, timeout, a count, and then count key/record pairs, in the order Add
            /// writes them. Fields are set directly, so loading records no changes.
            /// </summary>
            private void Get(List<byte> data)
            {
                this.tryouts = ByteConverter.GetInt(data);
                this.timeout = ByteConverter.GetInt(data);

                this.logins = new Dictionary<string, LOGIN>();

                int count = ByteConverter.GetInt(data);

                for (int i = 0; i < count; i++)
                {
                    // A failing entry is skipped and the loop goes on. A repeated key makes
                    // Dictionary.Add throw, so only its first record is kept.
                    try
                    {
                        string login = ByteConverter.GetString(data);

                        LOGIN l = new LOGIN(data);

                        this.logins.Add(login, l);
                    }
                    catch (Exception)
                    { 
                    }
                }
            }

            /// <summary>
            /// Appends this tracker's block to the caller's list instead of returning bytes, so it
            /// can sit inside the outer settings stream.
            /// </summary>
            public void Add(List<byte> data)
            {
                ByteConverter.Add(data, this.tryouts);
                ByteConverter.Add(data, this.timeout);

                int count = this.logins.Count;
                ByteConverter.Add(data, count);

                foreach (var entry in this.logins)
                {
                    ByteConverter.Add(data, entry.Key);
                    entry.Value.Add(data);
                }
            }

            public BANNED_LOGINS()
            {
                this.Init();
            }
            public BANNED_LOGINS(List<byte> data)
            {
                this.Init();
                this.Get(data);
            }

            /// <summary>
            /// Empties only the login records. tryouts and timeout stay as they are, and no change
            /// is recorded.
            /// </summary>
            public void Clear()
            {
                this.logins.Clear();
            }

            /// <summary>
            /// Returns the remaining ban time, or zero when the name is unknown or not banned. For
            /// example, with tryouts 3, timeout 10, a count of 3 and the last failure 240 s ago,
            /// 240 &lt; 600 holds, so the result is last failure + 658 s - now = 418 s.
            /// </summary>
            public TimeSpan IsBanned(string login)
            {
                if (!this.logins.ContainsKey(login))
                    return new TimeSpan(0);

                if ((this.logins[login].FailedLoginCount >= this.tryouts) && ((DateTime.Now - this.Logins[login].LastFailedLogin).TotalSeconds < (this.timeout * 60)))
                    return this.Logins[login].LastFailedLogin.AddSeconds(58 + this.timeout * 60) - DateTime.Now;

                return new TimeSpan(0);
            }
            /// <summary>
            /// An unknown name counts as zero failures rather than throwing.
            /// </summary>
            public int FailedLoginCount(string login)
            {
                if (!this.logins.ContainsKey(login))
                    return 0;

                return this.logins[login].FailedLoginCount;
            }

            /// <summary>
            /// Adds a record for a name on first sight. Three failures in a row with the default
            /// tryouts of 3 make IsBanned non-zero. The count is not reset when the window passes,
            /// so after it expires a single further failure starts a new ban.
            /// </summary>
            public void Update(string login, bool failed)
            {
                if (!this.logins.ContainsKey(login))
                    this.Logins.Add(login, new LOGIN());

                // A success clears the failure history and stamps the valid-login time.
                if (!failed)
                {
                    this.logins[login].LastFailedLogin = DateTime.MinValue;
                    this.logins[login].FailedLoginCount = 0;
                    this.logins[login].LastValidLogin = DateTime.Now;
                }
                else
                {
                    this.logins[login].FailedLoginCount++;
                    this.logins[login].LastFailedLogin = DateTime.Now;
                }
            }

            /// <summary>
            /// Per-name login history. DateTime.MinValue in either timestamp means no such event
            /// has been recorded yet.
            /// </summary>
            public class LOGIN
            {
                private DateTime lastValidLogin;
                private DateTime lastFailedLogin;
                private int failedLoginCount;

                public DateTime LastValidLogin
                {
                    get
                    {
                        return this.lastValidLogin;
                    }
                    set
                    {
                        this.lastValidLogin = value;
                    }
                }
                public DateTime LastFailedLogin
                {
                    get
                    {
                        return this.lastFailedLogin;
                    }
                    set
                    {
                        this.lastFailedLogin = value;
                    }
                }
                public int FailedLoginCount
                {
                    get
                    {
                        return this.failedLoginCount;
                    }
                    set
                    {
                        this.failedLoginCount = value;
                    }
                }

                private void Init()
                {
                    this.lastValidLogin = DateTime.MinValue;

                    this.lastFailedLogin = DateTime.MinValue;

                    this.failedLoginCount = 0;
                }
                /// <summary>
                /// Reads the two timestamps and then the count, in the same order Add writes them.
                /// </summary>
                private void Get(List<byte> data)
                {
                    this.lastValidLogin = ByteConverter.GetDateTime(data);

                    this.lastFailedLogin = ByteConverter.GetDateTime(data);

                    this.failedLoginCount = ByteConverter.GetInt(data);
                }

                /// <summary>
                /// Appends to the caller's list as part of the tracker's login block.
                /// </summary>
                public void Add(List<byte> data)
                {
                    ByteConverter.Add(data, this.lastValidLogin);

                    ByteConverter.Add(data, this.lastFailedLogin);

                    ByteConverter.Add(data, this.failedLoginCount);
                }

                public LOGIN()
                {
                    this.Init();
                }
                public LOGIN(List<byte> data)
                {
                    this.Init();
                    this.Get(data);
                }
            }
        }
    }

    /// <summary>
    /// Tracked gateway settings with a single-version byte format: a version header followed by two
    /// strings.
    /// </summary>
    public class CONFIGURATION_SETTINGS_GATEWAY : CONFIGURATION_SETTINGS
    {
        private const ushort VERSION_1 = 1;
        private const ushort CURRENT_VERSION = VERSION_1;

        private List<CHANGE> changes = null;
        private string api_version;
        private string gatewayID;

        public string Api_version
        {
            get 
            {
                return this.api_version; 
            }
            set
            {
                // As with the other setters, a null value throws on Equals, and an equal value
                // records nothing.
                if (!value.Equals(api_version))
                {
                    changes.Add(new CHANGE("API version", api_version, value));
                }

                api_version = value;
            }
        }
        public string GatewayID
        {
            get 
            { 
                return this.gatewayID; 
            }
            set
            {
                if (!value.Equals(gatewayID))
                {
                    changes.Add(new CHANGE("Gateway ID", gatewayID, value));
                }

                gatewayID = value;
            }
        }

        private void Init()
        {
            this.changes = new List<CHANGE>();
            // Both strings start empty, so the setters can compare against a non-null value.
            this.api_version= string.Empty;
            this.gatewayID = string.Empty;
        }

        public override byte[] Data
        {
            get
            {
                List<byte> ret = new List<byte>();

                ByteConverter.Add(ret, CURRENT_VERSION);

                ByteConverter.Add(ret, this.api_version);
                ByteConverter.Add(ret, this.gatewayID);

                return ret.ToArray();
            }
        }

        /// <summary>
        /// Only a version 1 blob produces an object. Any other header falls through to return null.
        /// Loaded fields are assigned directly, so no changes are recorded.
        /// </summary>
        protected override object Data2Object(DateTime when, List<byte> data)
        {
            if ((data == null) || (data.Count <= 0))
                return null;

            CONFIGURATION_SETTINGS_GATEWAY ret = new CONFIGURATION_SETTINGS_GATEWAY(when);

            ushort vers = ByteConverter.GetUint16(data);

            switch (vers)
            {
                case VERSION_1:
                    {
                        // If a string read fails, the message is printed and the partly filled
                        // object is still returned.
                        try
                        {
                            ret.api_version = ByteConverter.GetString(data);
                            ret.gatewayID = ByteConverter.GetString(data);
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine(ex.Message);
                        }

                        return ret;
                    }
            }

            return null;
        }

        public CONFIGURATION_SETTINGS_GATEWAY(DateTime when) : base(when)
        {
            this.Init();
        }

        public static CONFIGURATION_SETTINGS_GATEWAY C4D(DateTime when, byte[] data)
        {
            return (CONFIGURATION_SETTINGS_GATEWAY)new CONFIGURATION_SETTINGS_GATEWAY(when).Data2Object(when, data);
        }

        public static CONFIGURATION_SETTINGS_GATEWAY C4D(CONFIGURATION configuration)
        {
            // Returns null for a missing configuration or a non-gateway type, so the cast below
            // only sees matching data.
            if ((configuration == null) || (configuration.Type != CONFIGURATION.TYPE.GATEWAY))
                return null;

            return (CONFIGURATION_SETTINGS_GATEWAY) new CONFIGURATION_SETTINGS_GATEWAY(configuration.When).Data2Object(configuration);
        }

        /// <summary>
        /// Returns the live list, not a copy, so edits by the caller change what is tracked.
        /// </summary>
        public override List<CHANGE> Changes()
        {
            return this.changes;
        }
    }
}
