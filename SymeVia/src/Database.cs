/*
 * Declares the abstract storage layer that concrete database classes implement: entity CRUD,
 * queries, backup, restore, upgrade and auditing are abstract, and this base class adds shared
 * logic on top of them. Errors are recorded in LastDBError and raised through the Log event,
 * unless the subclass marks them as duplicates. Column limits and string validation read the
 * schema tables that DatabaseSchemas loads on first use. UpdateAlarm and AlarmUsers are built only
 * from abstract queries: they walk branches, fridges, profiles, masks and shifts, then produce
 * alarms or recipient lists. Constructors seed a SYSTEM workstation and an administrator user that
 * AddTrace records as the actor.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace SymeVia
{
    public abstract class Database : IDisposable
    {
        /// <summary>
        /// Most recent failure passed to Error; it is set even when LastErrorIsDuplicated makes
        /// Error skip the Log event, and Init resets it to null.
        /// </summary>
        public DBERROR LastDBError;
        protected const string DATABASE_NAME = "TSLog21";
        public const string TYPE_LOCAL = "LOCAL";
        public const string TYPE_REMOTE = "REMOTE";
        /// <summary>
        /// Set only by the string constructor after Init has blanked it, and read by the
        /// parameterless TestDatabase and CreateDatabase overloads.
        /// </summary>
        protected string connectionString;
        /// <summary>
        /// Consulted by Error right after LastDBError is replaced, so an override can inspect
        /// LastDBError to decide whether the failure should be kept out of the Log event.
        /// </summary>
        public abstract bool LastErrorIsDuplicated();
        public abstract bool LastErrorIsIncorrectDateTime();
        public WORKSTATION workstation;
        public USER user ;
        public string name;
        public abstract Database Clone();
        public abstract bool Check();
        /// <summary>
        /// Null until DatabaseSchemas fills it on the first MaxStringColumnLength or Validate call.
        /// Each DataTable's TableName names a table, and its rows describe columns through the
        /// ColumnName, ColumnSize and DataType fields.
        /// </summary>
        protected List<DataTable> schemas;
        /// <summary>
        /// Returning false makes MaxStringColumnLength fall back to Int16.MaxValue and Validate
        /// return ERROR; while schemas stays null, each later call tries loading again.
        /// </summary>
        protected abstract bool DatabaseSchemas();
        public abstract bool Connect();
        public abstract string TestDatabase(string connectionString);
        public abstract bool CreateDatabase( StringBuilder log, string connectionString);
        public abstract void Rehash( Type T, DatabaseUpgradeProgressInterface dup, VERSION.VERSIONS to, bool onlyValid, VERSION.VERSIONS validVersion);
        public abstract bool UpgradeDatabaseRequired();
        public abstract bool UpgradeDatabase(DatabaseUpgradeProgressInterface dup);
        public abstract bool Restore(string file, BackupRestoreProgress progress);
        public abstract string Backup(string folder, BackupRestoreProgress progress);
        public abstract bool Update( ITEM i, VERSION.VERSIONS v = VERSION.VERSIONS.V_NONE);
        public abstract string DeletedName(ITEM i);
        public abstract bool Delete(ITEM i);
        /// <summary>
        /// AddTrace goes through this method, so audit entries are stored just like any other ITEM.
        /// </summary>
        public abstract bool Insert(ITEM i);
        public abstract List<TRACE> Verify(WORKSTATION workstation, USER user, ITEM i, bool hash, bool id, DateTime from, DateTime to);
        public abstract List<TRACE> Verify( ITEM i, bool hash, bool id, DateTime from, DateTime to);
        public abstract BindingList<ITEM> Items(Type t);
        public abstract Dictionary<int, string> Hashes(Type t, object filter = null);
        public abstract BindingList<VERSION> Versions { get; }
        public abstract CONFIGURATION Configuration(CONFIGURATION.TYPE type);
        public abstract CONFIGURATION Configuration(CONFIGURATION.TYPE type, int level);
        /// <summary>
        /// AlarmUserShifts and AlarmUserAvailable are thin wrappers over this query, differing only
        /// in the time they pass.
        /// </summary>
        public abstract BindingList<ALARM_SHIFT> AlarmShifts(int auid, DateTime when);
        public abstract JOB Job(int id);
        public abstract ALARM_USER AlarmUser(int id);
        public abstract ALARM_GROUP AlarmGroup(int id);
        public abstract BindingList<ALARM_GROUP> AlarmGroupsUser(int id);
        public abstract BindingList<int> AlarmGroupsIdUser(int id);
        public abstract BindingList<ALARM_MUSK> AlarmMusksUser(int id);
        public abstract BindingList<ALARM_USER> AlarmGroupUsers(int id);
        public abstract bool RemoveUserFromGroup(int agid, int auid);
        public abstract BindingList<ALARM_MUSK> AlarmMusks(ALARM_MUSK.DESTINATION destination, int destinationId);
        /// <summary>
        /// AlarmUsers calls this overload with the alarm's status type to find which users or
        /// groups should be notified.
        /// </summary>
        public abstract BindingList<ALARM_MUSK> AlarmMusks(ALARM_STATUS.ALARM_TYPE type, ALARM_MUSK.SOURCE source, int sourceId, int sourceChannel);
        public abstract COMMAND Command(int cid);
        public abstract LICENSE Licence(string mac);
        public abstract BindingList<NODE> NodesOrphan { get; }
        public abstract NODE Node(int fid);
        public abstract NODE Node(string uid, int sensor);
        public abstract BindingList<NODE> NodesByUId(string uid);
        public abstract BindingList<WORKSTATION> Workstations { get; }
        public abstract BindingList<PERMISSION> Permissions(USER u);
        public abstract BindingList<USER> Users( bool hidden = false);
        public abstract BindingList<USER> DeletedUsers { get;}
        public abstract BindingList<PROFILE> Profiles { get; }
        public abstract BindingList<BRANCH> Branches { get; }
        public abstract BindingList<FRIDGE> Fridges();
        public abstract BindingList<COMMAND> Commands(COMMAND.STATUS[] s);
        public abstract BindingList<COMMAND> Commands(string uid);
        public abstract BindingList<COMMAND> Commands(string uid, COMMAND.STATUS[] s);
        public abstract BindingList<COMMAND> Commands(DateTime after, COMMAND.STATUS s);
        public abstract void CommandsClear();
        public abstract BindingList<FRIDGE> Fridges(BRANCH b, bool hidden = true);
        public abstract PROFILE Profile(FRIDGE f);
        public abstract DATALOGGER Datalogger(FRIDGE f);
        public abstract BindingList<HISTORY> History(FRIDGE f);
        public abstract BindingList<RECORDING> Recordings(int id, DateTime from, DateTime to);
        public abstract BindingList<ERROR> Errors(FRIDGE f);
        public abstract BindingList<PROFILE> FridgeProfiles( FRIDGE f);
        public abstract bool RemoveFridgeProfiles( FRIDGE f, PROFILE p);
        public abstract BindingList<TRACE> Traces(DateTime from, DateTime to, WORKSTATION workstation, USER user, AUDIT_MODE audit_mode);
        public abstract BindingList<EVENT> Events(DateTime from, DateTime to, EVENT_MODE event_mode);
        public abstract EVENT LastEvent();
        public abstract bool Audit( TRACE t);
        public abstract List<int> ProfileIsUsed(PROFILE profile);
        public abstract bool UpdatePermissions(USER user, BindingList<PERMISSION> Permissions);
        public abstract FRIDGE Fridge( int fid);
        public abstract BRANCH Branch( int bid);
        public abstract bool DataloggerToFridge( FRIDGE fridge, DATALOGGER datalogger);
        public abstract bool DataloggerUpdateBattery(DATALOGGER datalogger);
        public abstract bool DataloggerUpdateExpiry(DATALOGGER datalogger);
        public abstract bool UpdateDatalogger( FRIDGE fridge, DATALOGGER datalogger);
        public abstract List<STATUS> Status(DateTime from);

        /// <summary>
        /// Filter passed to Traces to pick which audit entries are returned.
        /// </summary>
        public enum AUDIT_MODE { NONE, ALL, AUDITED, NOT_AUDITED }
        /// <summary>
        /// Filter passed to Events to pick entries by whether they were viewed.
        /// </summary>
        public enum EVENT_MODE { ALL, VIEWED, NOT_VIEWED }

        /// <summary>
        /// Carries either plain text or a DBERROR through the Log event; Init guarantees Log is
        /// never null, so handlers can concatenate it directly.
        /// </summary>
        public class LogArgs: EventArgs
        {
            private string log;
            private DBERROR err;
            public string Log { get { return log; } }
            public DBERROR Err { get{ return err;} }
            private void Init()
            {
                log = string.Empty;
                err = null;
            }
            public LogArgs(string log)
            {
                Init();
                this.log = log;
            }
            public LogArgs(DBERROR err)
            {
                Init();
                this.err = err;
                // A null error gives an empty Log and a null Err, rather than failing.
                log = err != null ? err.ToString() : string.Empty; 
            }
        }

        /// <summary>
        /// Collects every logged line in memory while also echoing it to the console; subscribe its
        /// LogHandler method to the Log event and read Log afterwards.
        /// </summary>
        public class StringLogHandler
        {
            private StringBuilder stringBuilder;
            public StringLogHandler()
            {
                stringBuilder = new StringBuilder();
            }
            public void LogHandler(object sender, LogArgs e)
            {
                if (stringBuilder != null && e != null && e.Log != null)
                {
                    // Each line has the form "Name: text"; when the args carry no error the name
                    // part is empty, so the line starts with ": ".
                    stringBuilder.AppendLine((e.Err == null ? string.Empty : e.Err.Name) + ": " + e.Log);
                    Console.WriteLine((e.Err == null ? string.Empty : e.Err.Name) + ": " + e.Log);
                }
            }
            public string Log
            {
                // Returns everything appended so far, one line per handled event.
                get { return stringBuilder == null ? string.Empty : stringBuilder.ToString(); }
            }
        }
        public delegate void LogHandler(object sender, LogArgs e);
        public event LogHandler Log;
        /// <summary>
        /// The null check lets events be raised with no subscribers attached.
        /// </summary>
        protected virtual void OnLog(LogArgs e) { if (Log != null) Log(this, e); }

        /// <summary>
        /// Snapshot of one failure: its name, the local time it was created, the exception and that
        /// exception's message.
        /// </summary>
        public class DBERROR
        {
            string name;
            DateTime when;
            Exception e;
            string message;
            public string Name { get { return name; } }
            public DateTime When {  get { return when; } }
            public Exception exception { get { return e; } }
            public string Message {  get { return message; } }
            private void Init()
            {
                name = string.Empty;
                // The timestamp is taken at construction, so it records when the error was wrapped
                // rather than when the exception was thrown.
                when = DateTime.Now;
                e = null;
                message = string.Empty;
            }
            public DBERROR()
            {
                Init();
            }
            public DBERROR(string name, Exception e)
            {
                Init();
                this.name = name;
                this.e = e;
                // Reads e.Message directly, so a null exception throws NullReferenceException
                // here.
                message = e.Message;
            }
            public override string ToString()
            {
                // Produces the local time followed by the message; LogArgs uses this text as its
                // Log.
                return when.ToString() + " " + message;
            }
        }
        /// <summary>
        /// Subclasses call this from their catch blocks. The error is stored before the duplicate
        /// check because LastErrorIsDuplicated inspects LastDBError.
        /// </summary>
        protected void Error(string name, Exception e)
        {
            LastDBError = new DBERROR(name, e);
            if (LastErrorIsDuplicated())
                return;
            OnLog(new LogArgs(LastDBError));
        }
        public string ConnectionString { get { return connectionString; } }

        /// <summary>
        /// Shared by both constructors. It builds the default SYSTEM actor pair that AddTrace
        /// attaches to every trace until callers replace workstation or user.
        /// </summary>
        private void Init()
        {
            connectionString = string.Empty;
            workstation = new WORKSTATION();
            workstation.Name = "SYSTEM";
            workstation.Description = "System workstation";
            workstation.Type = WORKSTATION.TYPE.SYSTEM;
            // Calls DoHash with VERSION.Last() once the workstation's fields are set.
            workstation.DoHash( VERSION.Last());

            user = new USER();
            user.Login = "SYSTEM";
            user.Level = USER.LEVEL.ADMINISTRATOR;
            user.FirstName = "System";
            user.Enabled = true;
            // Gives the SYSTEM user a far-future expiry so it does not lapse.
            user.Expiry = new DateTime(2100, 1, 1, 0, 0, 0);
            LastDBError = null;
            name = string.Empty;
            schemas = null;
        }
        public Database()
        {
            Init();
        }
        public Database(string connectionString)
        {
            Init();
            // Assigned after Init because Init resets connectionString to empty.
            this.connectionString = connectionString;
        }
        /// <summary>
        /// Looks up a column's size in the cached schemas. Any miss returns Int16.MaxValue (32767):
        /// schemas that fail to load, an unknown table, an unknown column, or a ColumnSize that
        /// cannot be unboxed as int.
        /// </summary>
        public int MaxStringColumnLength(string tableName, string columnName)
        {
            if (schemas == null)
                if (!DatabaseSchemas())
                    return Int16.MaxValue;
            try
            {
                DataTable dt = null;
                foreach (DataTable d in schemas)
                {
                    if (d.TableName.Equals(tableName))
                    {
                        dt = d;
                        break;
                    }
                }                
                if (dt == null)
                    return Int16.MaxValue;
                DataRow dr = null;
                foreach (DataRow d in dt.Rows)
                {
                    if (d["ColumnName"].ToString().Equals(columnName))
                    {
                        dr = d;
                        break;
                    }
                }
                if (dr == null)
                    return Int16.MaxValue;
                // The direct (int) unbox throws if ColumnSize holds another numeric type; the
                // catch then returns the fallback.
                return (int)dr["ColumnSize"];
            }
            catch (Exception)
            {
                return Int16.MaxValue;
            }
        }
        public enum VALIDATION { VALID, ERROR, EMPTY, LENGTH, CHARACTERS, MAX, MIN, NAN }
        /// <summary>
        /// Finds the column's schema row the same way MaxStringColumnLength does, but reports every
        /// miss as ERROR. A null value also returns ERROR before any schema is loaded.
        /// </summary>
        public VALIDATION Validate(string tableName, string columnName, Object value, bool notEmpty = false)
        {
            if (value == null)
                return VALIDATION.ERROR;
            if (schemas == null)
                if (!DatabaseSchemas())
                    return VALIDATION.ERROR;
            try
            {
                DataTable dt = null;
                foreach (DataTable d in schemas)
                {
                    if (d.TableName.Equals(tableName))
                    {
                        dt = d;
                        break;
                    }
                }
                if (dt == null)
                    return VALIDATION.ERROR;
                DataRow dr = null;
                foreach (DataRow d in dt.Rows)
                {
                    if (d["ColumnName"].ToString().Equals(columnName))
                    {
                        dr = d;
                        break;
                    }
                }
                if (dr == null)
                    return VALIDATION.ERROR;
                VALIDATION ret = VALIDATION.VALID;
                // Only System.String columns are checked; a column of any other data type leaves
                // ret as VALID whatever the value is.
                switch (dr["DataType"].ToString())
                {
                    case "System.String":
                        if (!(value is string))
                            return VALIDATION.ERROR;
                        // ColumnSize is unboxed as int and then converted to uint, so a size of -1
                        // becomes UInt32.MaxValue and no length limit applies. With a size of 50,
                        // a 51-character string yields LENGTH.
                        ret = ValidateString((string)value, notEmpty, (uint)(int)dr["ColumnSize"]);
                        break;
                }
                return ret;
            }
            catch (Exception e)
            {
                // Writes the message to the console only; nothing is raised on the Log event and
                // LastDBError is not touched.
                Console.WriteLine(e.Message);
                return VALIDATION.ERROR;
            }
        }

        /// <summary>
        /// The checks run in order: null gives ERROR, then an empty string with notEmpty gives
        /// EMPTY, then a length over the limit gives LENGTH. An empty string without notEmpty is
        /// VALID. This class produces only those four results, so the other VALIDATION values are
        /// left for overrides.
        /// </summary>
        protected virtual VALIDATION ValidateString(string s, bool notEmpty = false, uint length= UInt32.MaxValue)
        {
            if (s == null)
                return VALIDATION.ERROR;
            if (notEmpty && s.Equals(string.Empty))
                return VALIDATION.EMPTY;
            if (s.Length > length)
                return VALIDATION.LENGTH;
            return VALIDATION.VALID;
        }

        /// <summary>
        /// Callback that Backup and Restore receive so they can report progress.
        /// </summary>
        public delegate void BackupRestoreProgress(double p, string s);
        /// <summary>
        /// Receives log text and progress from Rehash and UpgradeDatabase.
        /// </summary>
        public interface DatabaseUpgradeProgressInterface
        {
            void Log(string s);
            void CurrentProgress(int p);
            void OverallProgress(int p);
        }
        /// <summary>
        /// Builds a trace with the current workstation and user as the actor, attaches the before
        /// and after text, and returns Insert's result, so a failed store shows up as false.
        /// </summary>
        public bool AddTrace(TRACE.ACTION action, string what, string before = "", string after = "")
        {
            TRACE t = new TRACE(this.workstation, this.user, action, what);
            t.Before = before;
            t.After = after;
            return Insert(t);
        }
        /// <summary>
        /// Checks every branch and every fridge, hidden fridges included, and returns alarms sorted
        /// by time. A fridge with no datalogger, or with a datalogger whose name is empty, gives
        /// NODE_NO_DATA. A fridge whose datalogger is set but has no profiles gets no alarm.
        /// Otherwise an Analysis over From to now is checked first for missing data and then for
        /// each sensor the fridge enables.
        /// </summary>
        public List<Alarm> UpdateAlarm(System.Resources.ResourceManager locRM, DateTime From, DateTime NoDataFrom)
        {
            List<Alarm> alarms = new List<Alarm>();
            foreach (BRANCH b in Branches)
            {
                foreach (FRIDGE f in Fridges(b, true))
                {
                    DATALOGGER d = Datalogger(f);
                    if (d != null && d.Name != "")
                    {
                        if (FridgeProfiles(f).Count > 0)
                        {
                            PROFILE p = Profile(f);
                            // The analysis window runs from From up to the moment of the call, and
                            // its extremes are judged against the profile Profile(f) returns.
                            Analysis a = new Analysis( this, b, f, From, DateTime.Now, locRM);
                            a.Calculate(p);
                            // Passing DateTime.MinValue for NoDataFrom turns off the no-data
                            // check. Otherwise a single point strictly after NoDataFrom clears it:
                            // with NoDataFrom at 10:00 and the latest point at 09:55,
                            // RECEIVER_NO_DATA is raised.
                            bool noData = NoDataFrom != DateTime.MinValue;
                            foreach (RECORDING r in a.Points)
                                if (r.When > NoDataFrom)
                                {
                                    noData = false;
                                    break;
                                }
                            // A no-data alarm replaces all sensor checks for that fridge and is
                            // stamped with From rather than the time of a reading.
                            if (noData)
                            {
                                Alarm  alarm = new Alarm( locRM);
                                alarm.B = b;
                                alarm.F = f;
                                alarm.Type = Alarm.TYPE.RECEIVER_NO_DATA ;
                                alarm.When = From;
                                alarm.Text = alarm.ToString();
                                alarms.Add( alarm);
                            }
                            else
                            {
                                if (f.DeltaPressure)
                                {
                                    // Raises one out-of-range alarm only when both the maximum is
                                    // above PMax and the minimum is below PMin; otherwise
                                    // below-min is tested before above-max, so at most one
                                    // pressure alarm is raised per fridge. Readings that are NaN
                                    // never trigger.
                                    if ( !double.IsNaN(a.PMax.DeltaPressure) && a.PMax.DeltaPressure > p.PMax
                                        && !double.IsNaN(a.PMin.DeltaPressure) && a.PMin.DeltaPressure < p.PMin )
                                    {
                                        // sensor P out of range
                                        Alarm alarm = new Alarm(locRM);
                                        // The two-sided alarm carries only the alarm text, while
                                        // the one-sided alarms below also append the offending
                                        // value and its unit.
                                        alarm.B = b;
                                        alarm.F = f;
                                        alarm.Type = Alarm.TYPE.SENSOR_P_OUT_OF_RANGE;
                                        alarm.When = a.PMax.When;
                                        alarm.Text = alarm.ToString();
                                        alarms.Add(alarm);
                                    }
                                    else
                                    {
                                        if (!double.IsNaN(a.PMin.DeltaPressure) && a.PMin.DeltaPressure < p.PMin )
                                        {
                                            // sensor P below min
                                            Alarm  alarm = new Alarm( locRM);
                                            alarm.B = b;
                                            alarm.F = f;
                                            alarm.Type = Alarm.TYPE.SENSOR_P_BELOW_MIN;
                                            alarm.When = a.PMin.When;
                                            alarm.Text = alarm.ToString() + " " +  UNIT.DELTA_PRESSURE.GetValue( a.PMin.DeltaPressure ) + UNIT.DELTA_PRESSURE.Unit;
                                            alarms.Add( alarm);
                                        }
                                        else
                                        {
                                            if ( !double.IsNaN(a.PMax.DeltaPressure) && a.PMax.DeltaPressure > p.PMax)
                                            {
                                                // sensor P above max
                                                Alarm alarm = new Alarm(locRM);
                                                alarm.B = b;
                                                alarm.F = f;
                                                alarm.Type = Alarm.TYPE.SENSOR_P_ABOVE_MAX;
                                                alarm.When = a.PMax.When;
                                                alarm.Text = alarm.ToString() + " " + UNIT.DELTA_PRESSURE.GetValue(a.PMax.DeltaPressure) + UNIT.DELTA_PRESSURE.Unit;
                                                alarms.Add(alarm);
                                            }
                                        }
                                    }
                                }
                                if (f.Temperature)
                                {
                                    // Same two-sided test against AbsoluteMax and AbsoluteMin, but
                                    // unlike pressure and humidity, above-max is tested before
                                    // below-min here.
                                    if (!double.IsNaN(a.Max.Temperature) && a.Max.Temperature > p.AbsoluteMax
                                        && !double.IsNaN(a.Min.Temperature) && a.Min.Temperature < p.AbsoluteMin)
                                    {
                                        // sensor T out of range
                                        Alarm alarm = new Alarm(locRM);
                                        alarm.B = b;
                                        alarm.F = f;
                                        alarm.Type = Alarm.TYPE.SENSOR_T_OUT_OF_RANGE;
                                        alarm.When = a.Max.When;
                                        alarm.Text = alarm.ToString();
                                        alarms.Add(alarm);
                                    }
                                    else
                                    {
                                        if (!double.IsNaN(a.Max.Temperature) && a.Max.Temperature > p.AbsoluteMax)
                                        {
                                            // sensor T above max
                                            Alarm alarm = new Alarm(locRM);
                                            alarm.B = b;
                                            alarm.F = f;
                                            alarm.Type = Alarm.TYPE.SENSOR_T_ABOVE_MAX;
                                            alarm.When = a.Max.When;
                                            alarm.Text = alarm.ToString() + " " + UNIT.TEMPERATURE.GetValue(a.Max.Temperature) + UNIT.TEMPERATURE.Unit;
                                            alarms.Add(alarm);
                                        }
                                        else
                                        {
                                            if (!double.IsNaN(a.Min.Temperature) && a.Min.Temperature < p.AbsoluteMin)
                                            {
                                                // sensor T below min
                                                Alarm alarm = new Alarm(locRM);
                                                alarm.B = b;
                                                alarm.F = f;
                                                alarm.Type = Alarm.TYPE.SENSOR_T_BELOW_MIN;
                                                alarm.When = a.Min.When;
                                                alarm.Text = alarm.ToString() + " " + UNIT.TEMPERATURE.GetValue(a.Min.Temperature) + UNIT.TEMPERATURE.Unit;
                                                alarms.Add(alarm);
                                            }
                                            else
                                            {
                                                // The MKT check runs only when neither absolute
                                                // limit was crossed, and it compares against the
                                                // profile's Max and Min rather than the absolute
                                                // limits. For example, an MKT of 9 with Max 8 gives
                                                // OUTMKT, stamped with From.
                                                if (!double.IsNaN(a.MKT) && (a.MKT > p.Max || a.MKT < p.Min))
                                                {
                                                    // OutMKT
                                                    Alarm alarm = new Alarm(locRM);
                                                    alarm.B = b;
                                                    alarm.F = f;
                                                    alarm.Type = Alarm.TYPE.OUTMKT;
                                                    alarm.When = From;
                                                    alarm.Text = alarm.ToString() + " " + UNIT.TEMPERATURE.GetValue(a.MKT) + UNIT.TEMPERATURE.Unit;
                                                    alarms.Add(alarm);
                                                }
                                            }
                                        }
                                    }
                                }
                                if (f.Humidity)
                                {
                                    // Mirrors the pressure order: both extremes out of range gives
                                    // one combined alarm, and otherwise below HMin wins over above
                                    // HMax.
                                    if (!double.IsNaN(a.HMax.Humidity) && a.HMax.Humidity > p.HMax
                                        && !double.IsNaN(a.HMin.Humidity) && a.HMin.Humidity < p.HMin)
                                    {
                                        // sensor H out of range
                                        Alarm alarm = new Alarm(locRM);
                                        alarm.B = b;
                                        alarm.F = f;
                                        alarm.Type = Alarm.TYPE.SENSOR_H_OUT_OF_RANGE;
                                        alarm.When = a.HMax.When;
                                        alarm.Text = alarm.ToString();
                                        alarms.Add(alarm);
                                    }
                                    else
                                    {
                                        if (!double.IsNaN(a.HMin.Humidity) && a.HMin.Humidity < p.HMin)
                                        {
                                            // sensor H below min
                                            Alarm alarm = new Alarm(locRM);
                                            alarm.B = b;
                                            alarm.F = f;
                                            alarm.Type = Alarm.TYPE.SENSOR_H_BELOW_MIN;
                                            alarm.When = a.HMin.When;
                                            alarm.Text = alarm.ToString() + " " + UNIT.HUMIDITY.GetValue( a.HMin.Humidity ) + UNIT.HUMIDITY.Unit;
                                            alarms.Add(alarm);
                                        }
                                        else
                                        {
                                            if (!double.IsNaN(a.HMax.Humidity) && a.HMax.Humidity > p.HMax)
                                            {
                                                // sensor H above max
                                                Alarm alarm = new Alarm(locRM);
                                                alarm.B = b;
                                                alarm.F = f;
                                                alarm.Type = Alarm.TYPE.SENSOR_H_ABOVE_MAX;
                                                alarm.When = a.HMax.When;
                                                alarm.Text = alarm.ToString() + " " + UNIT.HUMIDITY.GetValue(a.HMax.Humidity) + UNIT.HUMIDITY.Unit;
                                                alarms.Add(alarm);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when Datalogger returned null or a datalogger with an empty
                        // name, so the fridge is reported as having no data from From onwards.
                        Alarm alarm = new Alarm(locRM);
                        alarm.B = b;
                        alarm.F = f;
                        alarm.Type = Alarm.TYPE.NODE_NO_DATA;
                        alarm.When = From;
                        alarm.Text = alarm.ToString();
                        alarms.Add(alarm);
                    }
                    //check last error ( > From)
                    foreach (ERROR e in Errors(f))
                    {
                        if (e.Closed == DateTime.MinValue && e.When > From)
                        {

                        }
                    }
                }
            }
            // Returns early when empty, so the comparer is only created when there is something to
            // sort.
            if (alarms.Count == 0)
                return alarms;
            Alarm.AlarmComparer ac = Alarm.GetComparer();
            ac.WhichComparison = Alarm.AlarmComparer.ComparisonType.When;
            // Orders the alarms by their When value across all branches and fridges.
            alarms.Sort(ac);
            return alarms;
        }
        /// <summary>
        /// Convenience overloads that reuse the connection string given to the constructor.
        /// </summary>
        public string TestDatabase() { return TestDatabase(connectionString);  }
        public bool CreateDatabase( StringBuilder log) { return CreateDatabase(log, connectionString); }

        /// <summary>
        /// Maps an entity type to its table name by exact type equality, so a derived type does not
        /// match its base. An unmapped type returns an empty string.
        /// </summary>
        public string TableName( Type t)
        {
            switch (t)
            {
                case Type _ when t == typeof(ALARM_GROUP_USER): return "ALARM_GROUP_USERS";
                case Type _ when t == typeof(ALARM_GROUP): return "ALARM_GROUPS";
                case Type _ when t == typeof(ALARM_MUSK): return "ALARM_MUSKS";
                case Type _ when t == typeof(ALARM_SHIFT): return "ALARM_SHIFTS";
                case Type _ when t == typeof(ALARM_USER): return "ALARM_USERS";
                case Type _ when t == typeof(BRANCH): return "BRANCHES";
                case Type _ when t == typeof(COMMAND): return "COMMANDS";
                case Type _ when t == typeof(CONFIGURATION): return "CONFIGURATIONS";
                case Type _ when t == typeof(DATALOGGER): return "DATALOGGERS";
                case Type _ when t == typeof(ERROR): return "ERRORS";
                case Type _ when t == typeof(EVENT): return "EVENTS";
                case Type _ when t == typeof(FRIDGEPROFILE): return "FRIDGEPROFILES";
                case Type _ when t == typeof(FRIDGE): return "FRIDGES";
                case Type _ when t == typeof(GATEWAY): return "GATEWAYS";
                case Type _ when t == typeof(HISTORY): return "HISTORY";
                case Type _ when t == typeof(JOB): return "JOBS";
                case Type _ when t == typeof(LICENSE): return "LICENSES";
                case Type _ when t == typeof(NODE): return "NODES";
                case Type _ when t == typeof(PERMISSION): return "PERMISSIONS";
                case Type _ when t == typeof(PROFILE): return "PROFILES";
                case Type _ when t == typeof(RECEIVED_NODE): return "RECEIVED_NODES";
                case Type _ when t == typeof(RECORDING): return "RECORDINGS";
                case Type _ when t == typeof(STATUS): return "STATUS";
                case Type _ when t == typeof(TRACE): return "TRACES";
                case Type _ when t == typeof(USER): return "USERS";
                case Type _ when t == typeof(VERSION): return "VERSIONS";
                case Type _ when t == typeof(WORKSTATION): return "WORKSTATIONS"; 
            }
            return string.Empty;
        }

        /// <summary>
        /// Passes DateTime.MaxValue as the time to AlarmShifts.
        /// </summary>
        public BindingList<ALARM_SHIFT>  AlarmUserShifts(int auid) { return AlarmShifts(auid, DateTime.MaxValue); }
        /// <summary>
        /// Returns true when AlarmShifts finds no shifts for the user at that time, or returns
        /// null.
        /// </summary>
        public bool AlarmUserAvailable( int auid, DateTime when)
        {
            BindingList<ALARM_SHIFT> l = AlarmShifts(auid, when);
            return l == null || l.Count == 0;
        }
        /// <summary>
        /// Collects the users who should be notified for this alarm, keyed by user id so that a
        /// user reached through several masks or groups is listed once with the first match kept. A
        /// user qualifies only if found, not deleted, enabled, and inside one of their shifts at
        /// the moment of the call; a DestinationId of -1 is skipped.
        /// </summary>
        public Dictionary<int, ALARM_USER> AlarmUsers(ALARM alarm, ALARM_MUSK.SOURCE source, int sourceId, int sourceChannel)
        {
            Dictionary<int, ALARM_USER> alarmusers = new Dictionary<int, ALARM_USER>();
            {
                foreach (ALARM_MUSK m in AlarmMusks(alarm.Status.Type, source, sourceId, sourceChannel))
                {
                    switch (m.Destination)
                    {
                        case ALARM_MUSK.DESTINATION.USER:
                            if (m.DestinationId != -1)
                            {
                                ALARM_USER u = AlarmUser(m.DestinationId);
                                if (u != null && u.Deleted == false && u.Enabled == true)
                                {
                                    // The SHIFT is built from all of the user's shifts, and Inside
                                    // is checked against the current time, not the alarm's time.
                                    SHIFT sh = new SHIFT(AlarmUserShifts(m.DestinationId));
                                    if (sh.Inside(DateTime.Now) && !alarmusers.ContainsKey(m.DestinationId))
                                    {
                                        if (!alarmusers.ContainsKey(u.Id))
                                            alarmusers.Add(u.Id, u);
                                    }
                                }
                            }
                            break;
                        case ALARM_MUSK.DESTINATION.GROUP:
                            if (m.DestinationId != -1)
                            {
                                foreach (ALARM_USER au in AlarmGroupUsers(m.DestinationId))
                                {
                                    // Each group member is reloaded by id, so the deleted and
                                    // enabled checks use the record AlarmUser returns rather than
                                    // the group list entry.
                                    ALARM_USER u = AlarmUser(au.Id);
                                    if (u != null && u.Deleted == false && u.Enabled == true)
                                    {
                                        SHIFT sh = new SHIFT(AlarmUserShifts(au.Id));
                                        if (sh.Inside(DateTime.Now) && !alarmusers.ContainsKey(au.Id))
                                        {
                                            if (!alarmusers.ContainsKey(au.Id))
                                                alarmusers.Add(au.Id, u);
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            return alarmusers;
        }
        public BindingList<RECORDING> Recordings( FRIDGE f, DateTime from, DateTime to)
        {
            // A null fridge gives an empty list instead of reaching the id-based query.
            return f == null ? new BindingList<RECORDING>() : Recordings( f.Id, from, to);
        }

        #region IDisposable Support
        /// <summary>
        /// Ensures dispose runs at most once, however many times Dispose is called.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Subclass cleanup runs only on the disposing path, which here is reached only
                    // through the public Dispose.
                    dispose();
                }

                disposedValue = true;
            }
        }

        // Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше, в методе Dispose(bool disposing).
            Dispose(true);
        }
        /// <summary>
        /// Subclasses release their resources here; Dispose(bool) guarantees it is called no more
        /// than once.
        /// </summary>
        public abstract void dispose();
        #endregion

    }
}
