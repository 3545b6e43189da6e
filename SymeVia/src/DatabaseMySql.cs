/*
 * Implements the MySQL side of Database: it connects, reads typed records, audits traces, tests
 * connection strings, checks strings against a text encoding and restores a backup file. Every
 * method works through one shared MySqlConnection. Connect opens it, switches to DATABASE_NAME and
 * rebuilds the column schemas of every ITEM subclass's table. The read methods follow one pattern:
 * pick a SELECT, bind named parameters, Prepare, read rows and turn each row into an object
 * through that type's static Get. A row that fails is reported through Error and skipped, and the
 * rest still load. Each query sets the public busy flag and clears it in a finally block, and wait
 * polls that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Data;
using System.ComponentModel;
using System.Timers;
using System.Text;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {
        /// <summary>
        /// Name of the text encoding that IsValidString tests against. Init sets it to ISO-8859-1
        /// and SetEncoding replaces it. It must be a name Encoding.GetEncoding accepts, because
        /// IsValidString only catches EncoderFallbackException.
        /// </summary>
        private string encoding;
        /// <summary>
        /// Rebuilds the schemas list from scratch, so tables from an earlier connection do not
        /// linger. For each ITEM subclass it reads column metadata only, with no rows. A type whose
        /// table query fails is reported and skipped, so the list can hold fewer tables than there
        /// are subclasses. Returns true when at least one table's schema was read.
        /// </summary>
        protected override bool DatabaseSchemas()
        {
            schemas = new List<DataTable>();
            DataTable schemaTable;

            // IsSubclassOf matches direct and indirect subclasses and excludes ITEM itself. Only
            // types in the assembly that defines ITEM are scanned.
            IEnumerable<Type> myTypes = typeof(ITEM).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(ITEM)));

            foreach (Type type in myTypes)
            {
                try
                {
                    // The table name is concatenated into the SQL text below because a table
                    // identifier cannot be passed as a query parameter.
                    string tableName = TableName(type);

                    using (MySqlCommand command = new MySqlCommand
                    {
                        Connection = connection,
                        CommandText = "SELECT * FROM " + tableName + " WHERE 0=1"
                    })
                    {
                        // WHERE 0=1 matches no row, and SchemaOnly asks the reader for column
                        // information alone. GetSchemaTable therefore describes the table's
                        // columns without transferring data.
                        using (MySqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                        {
                            schemaTable = reader.GetSchemaTable();
                            // The schema DataTable is tagged with its table name so an entry in
                            // schemas can be found by table.
                            schemaTable.TableName = tableName;
                            schemas.Add(schemaTable);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Only this type is lost; the loop continues with the next subclass.
                    Error(name, exc);
                }
            }
            // Connect ignores this result, so a connection can succeed with an empty schemas list.
            return schemas.Count > 0;
        }
        /// <summary>
        /// Affects only later ValidateString calls. The name is not checked here; an unknown name
        /// fails later, inside GetEncoding.
        /// </summary>
        public void SetEncoding(string encoding)
        {
            this.encoding = encoding;
        }
        /// <summary>
        /// Encodes s with an exception fallback, so GetBytes throws at the first character the
        /// encoding cannot represent instead of substituting a replacement. The bytes are
        /// discarded; only success or failure matters. With the default ISO-8859-1, which covers
        /// U+0000 to U+00FF, "é" (U+00E9) passes and "€" (U+20AC) returns false.
        /// </summary>
        private bool IsValidString(string s)
        {
            try
            {
                Encoding
                    .GetEncoding(encoding, new EncoderExceptionFallback(), new DecoderExceptionFallback())
                    .GetBytes(s);
                return true;
            }
            catch (EncoderFallbackException ex)
            {
                return false;
            }
        }
        /// <summary>
        /// The length parameter defaults to uint.MaxValue, the largest value it can hold.
        /// </summary>
        protected override VALIDATION ValidateString(string s, bool notEmpty = false, uint length = 0xFFFFFFFF)
        {
            VALIDATION val = base.ValidateString(s, notEmpty, length);
            // Base validation runs first, so length and emptiness results take priority; only a
            // string that passes them is checked against the database encoding, and one that
            // cannot be encoded is reported as CHARACTERS.
            return val != VALIDATION.VALID ? val : (IsValidString(s) ? VALIDATION.VALID : VALIDATION.CHARACTERS);
        }
        /// <summary>
        /// The single connection shared by every query, the audit and the restore. It stays null
        /// until Connect runs, and Connect replaces it on each call.
        /// </summary>
        private MySqlConnection connection;
        /// <summary>
        /// Shared by both constructors so each instance starts with no connection, the ISO-8859-1
        /// encoding and busy cleared.
        /// </summary>
        private void Init()
        {
            connection = null;
            encoding = "ISO-8859-1";
            busy = false;
        }
        /// <summary>
        /// Restore stores the caller's progress callback here before subscribing
        /// Mb_ImportProgressChanged to the import. Nothing resets it afterwards.
        /// </summary>
        Database.BackupRestoreProgress backupRestoreProgress = null;
        /// <summary>
        /// Set to true by each query method when it starts work and cleared in that method's
        /// finally block, including on exceptions and early returns. wait polls it. TestDatabase
        /// also sets it, while Restore leaves it untouched.
        /// </summary>
        public bool busy = false;
        public DatabaseMySql()
        {
            Init();
        }
        /// <summary>
        /// Only stores the connection string through the base class; Connect must still be called
        /// before any query can run.
        /// </summary>
        public DatabaseMySql(string connectionString)
            : base(connectionString)
        {
            Init();
        }
        /// <summary>
        /// Builds a second instance with its own connection, so the clone and the original do not
        /// share a MySqlConnection. Only the connection string, workstation and user are copied.
        /// The clone gets Init's default encoding rather than this instance's. The result of
        /// Connect is not checked, so a clone is returned even when its connection failed.
        /// </summary>
        public override Database Clone()
        {
            DatabaseMySql d = new DatabaseMySql();

            d.connectionString = connectionString;
            d.workstation = workstation;
            d.user = user;

            d.Connect();
            return d;
        }
        /// <summary>
        /// Builds a MySqlConnector connection string that names no database; Connect selects
        /// DATABASE_NAME after opening. Any exception, for example from a null type, is written to
        /// the console and the method returns an empty string.
        /// </summary>
        public static string BuildConnectionString(string type, string server, ushort port = 3306, string user = "", string password = "", uint timeout = 99999)
        {
            try
            {
                MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder();

                // type is upper-cased before being matched, so its case does not matter to the
                // match. A value equal to neither constant leaves Server and SslMode at the
                // builder's defaults.
                switch (type.ToUpper())
                {
                    case Database.TYPE_LOCAL:
                        // A local connection always targets the loopback address with SSL off, and
                        // the server argument is ignored.
                        sb.Server = "127.0.0.1";
                        sb.SslMode = MySqlSslMode.None;
                        break;
                    case Database.TYPE_REMOTE:
                        sb.Server = server;
                        // Preferred uses TLS when the server offers it and falls back to an
                        // unencrypted link otherwise.
                        sb.SslMode = MySqlSslMode.Preferred;
                        break;
                }
                sb.Port = port;
                sb.UserID = user;
                sb.Password = password;
                // DefaultCommandTimeout is in seconds, so the default of 99999 lets one command
                // run for about 27.8 hours (99999 / 3600).
                sb.DefaultCommandTimeout = timeout;
                
                return sb.ConnectionString;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return string.Empty;
            }


        }
        /// <summary>
        /// Replaces the shared connection with a new one, selects the application database and
        /// reloads the table schemas. It returns false and reports the exception if opening or
        /// ChangeDatabase fails. In that case the connection field keeps the new, unopened
        /// connection.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                //close old
                if (connection != null)
                    if (connection.State == System.Data.ConnectionState.Open)
                    {
                        connection.Close();
                        connection = null;
                    }
                //open new
                connection = new MySqlConnection(connectionString);
                connection.Open();
                // Needed because the connection string from BuildConnectionString names no
                // database, so unqualified table names would not resolve.
                connection.ChangeDatabase(Database.DATABASE_NAME);
                // Schemas are reloaded from the new session. Its boolean result is ignored, so
                // Connect still returns true when no schema could be read.
                DatabaseSchemas();
            }
            catch (Exception exc)
            {
                Error(name, exc);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Blocks the calling thread while busy is set, checking every 100 ms. It returns false as
        /// soon as busy clears and true if it is still set when time runs out. timeout is compared
        /// with TotalSeconds, so the default of 3000 allows up to 3000 seconds (50 minutes).
        /// </summary>
        private bool wait(int timeout = 3000)
        {
            if (!busy) return false;
            DateTime time = DateTime.Now;
            while ((DateTime.Now - time).TotalSeconds < timeout)
            {
                if (!busy) return false;
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }
        public override BindingList<ITEM> Items(Type t)
        {
            BindingList<ITEM> items = new BindingList<ITEM>();

            if (!Check()) return items;

            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand() { Connection = this.connection })
                {
                    switch (t)
                    {
                        // Cases are tested in order and the first match wins, so RECEIVED_NODE
                        // rows are ordered by RNSERIAL.
                        case Type _ when t == typeof(RECEIVED_NODE):
                            command.CommandText = "SELECT * FROM RECEIVED_NODES ORDER BY RNSERIAL";
                            break;

                        case Type _ when t == typeof(STATUS):
                            command.CommandText = "SELECT * FROM STATUS ORDER BY SBRANCH,SFRIDGE";
                            break;
                        case Type _ when t == typeof(WORKSTATION):
                            command.CommandText = "SELECT * FROM WORKSTATIONS ORDER BY WWHEN";
                            break;
                        case Type _ when t == typeof(VERSION):
                            command.CommandText = "SELECT * FROM VERSIONS ORDER BY VNAME";
                            break;
                        case Type _ when t == typeof(USER):
                            // This query filters only on UDELETED, so disabled users are included,
                            // unlike Users(false).
                            command.CommandText = "SELECT * FROM USERS WHERE UDELETED=@DELETED" + " ORDER BY ULOGIN";
                            break;
                        case Type _ when t == typeof(TRACE):
                            command.CommandText = "SELECT * FROM TRACES ORDER BY TWHEN";
                            break;
                        case Type _ when t == typeof(RECORDING):
                            command.CommandText = "SELECT * FROM RECORDINGS ORDER BY RWHEN";
                            break;
                        case Type _ when t == typeof(PROFILE):
                            command.CommandText = "SELECT * FROM PROFILES ORDER BY PNAME";
                            break;
                        case Type _ when t == typeof(PERMISSION):
                            // PERMISSIONS and FRIDGEPROFILES have no ORDER BY, so their rows
                            // arrive in whatever order the server returns them.
                            command.CommandText = "SELECT * FROM PERMISSIONS";
                            break;
                        case Type _ when t == typeof(HISTORY):
                            command.CommandText = "SELECT * FROM HISTORY ORDER BY HFROM";
                            break;
                        case Type _ when t == typeof(FRIDGEPROFILE):
                            command.CommandText = "SELECT * FROM FRIDGEPROFILES";
                            break;
                        case Type _ when t == typeof(EVENT):
                            command.CommandText = "SELECT * FROM EVENTS ORDER BY EWHEN";
                            break;
                        case Type _ when t == typeof(ERROR):
                            command.CommandText = "SELECT * FROM ERRORS ORDER BY EWHEN";
                            break;
                        case Type _ when t == typeof(DATALOGGER):
                            command.CommandText = "SELECT * FROM DATALOGGERS ORDER BY DNAME";
                            break;
                        case Type _ when t == typeof(CONFIGURATION):
                            command.CommandText = "SELECT * FROM CONFIGURATIONS ORDER BY CWHEN";
                            break;
                        case Type _ when t == typeof(BRANCH):
                            command.CommandText = "SELECT * FROM BRANCHES WHERE BDELETED=@DELETED" + " ORDER BY BNAME";
                            break;
                        case Type _ when t == typeof(FRIDGE):
                            command.CommandText = "SELECT * FROM FRIDGES WHERE FDELETED=@DELETED ORDER BY FNAME";
                            break;
                        case Type _ when t == typeof(RECEIVED_NODE):
                            command.CommandText = "SELECT * FROM RECEIVED_NODES ORDER BY RNWHEN";
                            break;
                        case Type _ when t == typeof(LICENSE):
                            command.CommandText = "SELECT * FROM LICENSES ORDER BY LMAC";
                            break;
                        case Type _ when t == typeof(COMMAND):
                            command.CommandText = "SELECT * FROM COMMANDS ORDER BY CWHEN";
                            break;
                        case Type _ when t == typeof(ALARM_GROUP):
                            command.CommandText = "SELECT * FROM ALARM_GROUPS WHERE AGDELETED=@DELETED" + " ORDER BY AGNAME,AGDESCRIPTION";
                            break;
                        case Type _ when t == typeof(ALARM_GROUP_USER):
                            command.CommandText = "SELECT * FROM ALARM_GROUP_USERS ORDER BY AGUAGID,AGUAUID";
                            break;
                        case Type _ when t == typeof(ALARM_USER):
                            command.CommandText = "SELECT * FROM ALARM_USERS WHERE AUDELETED=@DELETED" + " ORDER BY AUNAME,AUDESCRIPTION";
                            break;
                        case Type _ when t == typeof(ALARM_SHIFT):
                            command.CommandText = "SELECT * FROM ALARM_SHIFTS ORDER BY ASAUID,ASFROM";
                            break;
                        case Type _ when t == typeof(ALARM_MUSK):
                            command.CommandText = "SELECT * FROM ALARM_MUSKS ORDER BY AMALARMTYPE";
                            break;
                        case Type _ when t == typeof(GATEWAY):
                            command.CommandText = "SELECT * FROM GATEWAYS ORDER BY GNAME";
                            break;
                        case Type _ when t == typeof(NODE):
                            command.CommandText = "SELECT * FROM NODES WHERE NDELETED=@DELETED" + " ORDER BY NTYPE,NUID,NSENSOR";
                            break;
                        case Type _ when t == typeof(JOB):
                            command.CommandText = "SELECT * FROM JOBS ORDER BY JNAME";
                            break;
                    }
                    // Binds @DELETED only for the six types whose query text contains that
                    // placeholder. This list must change together with the first switch, because a
                    // query with an unbound placeholder fails and a soft-delete filter without a
                    // binding would return nothing.
                    switch (t)
                    {
                        case Type _ when t == typeof(USER):
                        case Type _ when t == typeof(BRANCH):
                        case Type _ when t == typeof(FRIDGE):
                        case Type _ when t == typeof(ALARM_GROUP):
                        case Type _ when t == typeof(ALARM_USER):
                        case Type _ when t == typeof(NODE):
                            // Binding false keeps rows that are not soft-deleted. The command is
                            // new, so its parameter collection is empty and AddWithValue is the
                            // branch taken.
                            if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", false); else command.Parameters["@DELETED"].Value = false;
                            break;
                    }
                    // Prepare runs only after every parameter has been bound.
                    command.Prepare();

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        // An empty result returns the empty list at once. The finally block still
                        // clears busy on this early return.
                        if (!reader.HasRows) { reader.Close(); return items; }
                        while (reader.Read())
                        {
                            try
                            {
                                // Looks up a public method named Get on t and invokes it with a
                                // null target, so it must be static and take the reader. If t has
                                // no such method, or several overloads make the lookup ambiguous,
                                // the exception is caught below for every row. A null result is
                                // skipped without being reported.
                                ITEM item = (ITEM)t.GetMethod("Get").Invoke(null, new object[] { reader });
                                if (item != null) items.Add(item);
                            }
                            catch (Exception exc)
                            {
                                // A single malformed row is reported and skipped, and reading
                                // continues with the next row.
                                Error(name, exc);
                            }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure outside the row loop, such as an unknown type, a SQL error or a lost
                // connection, is reported. Whatever items were gathered before it are still
                // returned.
                Error(name, exc);
            }
            finally
            {
                busy = false;
            }
            return items;
        }
        /// <summary>
        /// Maps record ids to stored hashes; only JOB is handled. A non-empty filter limits the
        /// rows to jobs whose JSERVER equals it or is empty. Any other type leaves CommandText
        /// empty, and the resulting exception is reported with an empty dictionary returned.
        /// </summary>
        public override Dictionary<int, string> Hashes(Type t, object filter = null)
        {
            Dictionary<int, string> d = new Dictionary<int, string>();

            if (!Check()) return d;

            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand() { Connection = this.connection })
                {
                    switch (t)
                    {
                        case Type _ when t == typeof(JOB):
                            // The filter test uses ToString, so any object works. With filter "A"
                            // the query becomes SELECT JID,JHASH FROM JOBS WHERE JSERVER='A' OR
                            // JSERVER='' ORDER BY JID, while null or "" returns every job.
                            command.CommandText = "SELECT JID,JHASH FROM JOBS " +
                                (filter == null || filter.ToString().Equals(string.Empty) ? "" : " WHERE JSERVER=@SERVER OR JSERVER=''") +
                                " ORDER BY JID";
                            if (!(filter == null || filter.ToString().Equals(string.Empty)))
                            {
                                if (!command.Parameters.Contains("@SERVER")) command.Parameters.AddWithValue("@SERVER", filter.ToString()); else command.Parameters["@SERVER"].Value = filter.ToString();
                            }
                            break;
                    }
                    command.Prepare();

                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows) { reader.Close(); return d; }
                        while (reader.Read())
                        {
                            try
                            {
                                // -1 and the empty string mark "not read". A row that keeps either
                                // one, including a job whose JHASH is empty, is left out of the
                                // result.
                                int key = -1;
                                string hash = string.Empty;
                                switch (t)
                                {
                                    case Type _ when t == typeof(JOB):
                                        key = reader.GetInt32(reader.GetOrdinal("JID"));
                                        // A NULL JHASH makes GetString throw; that row is reported
                                        // and skipped.
                                        hash = reader.GetString(reader.GetOrdinal("JHASH"));
                                        break;
                                }
                                if (key != -1 && !hash.Equals(string.Empty))
                                {
                                    // If a JID appears more than once, the first row read keeps
                                    // its entry and later ones are ignored.
                                    if (!d.ContainsKey(key)) d.Add(key, hash);
                                }

                            }
                            catch (Exception exc)
                            {
                                Error(name, exc);
                            }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                Error(name, exc);
            }
            finally
            {
                busy = false;
            }
            return d;
        }
        /// <summary>
        /// Runs the same query as Items(typeof(VERSION)) but calls VERSION.Get directly instead of
        /// through reflection.
        /// </summary>
        public override BindingList<VERSION> Versions
        {
            get
            {
                BindingList<VERSION> versions = new BindingList<VERSION>();

                if (!Check()) return versions;

                try
                {
                    busy = true;
                    using (MySqlCommand command = new MySqlCommand("SELECT * FROM VERSIONS ORDER BY VNAME", connection))
                    {
                        command.Prepare();
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.HasRows) { reader.Close(); return versions; }
                            while (reader.Read())
                            {
                                try
                                {
                                    VERSION version = VERSION.Get(reader);
                                    if (version != null) versions.Add(version);
                                }
                                catch (Exception exc)
                                {
                                    Error(name, exc);
                                }
                            }
                            reader.Close();
                        }
                    }
                }
                catch (Exception exc)
                {
                    Error(name, exc);
                }
                finally
                {
                    busy = false;
                }
                return versions;
            }
        }
        /// <summary>
        /// Rows come in ascending CVERSION order and each parsed row overwrites model, so the row
        /// read last is returned, the highest version. For CVERSION 1, 2 and 3 the version-3 row
        /// wins. If that last row fails to parse, the previous good one is returned. Null is
        /// returned when there are no rows, every row fails, Check fails or the query throws.
        /// </summary>
        public override CONFIGURATION Configuration(CONFIGURATION.TYPE type)
        {
            if (!Check()) return null;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand()
                {
                    Connection = connection,
                    CommandText = "select * from CONFIGURATIONS  where CTYPE=@TYPE order by CVERSION"
                })
                {
                    // The enum is bound as its integer value, which is what CTYPE is compared
                    // against.
                    if (!command.Parameters.Contains("@TYPE")) command.Parameters.AddWithValue("@TYPE", (int)type); else command.Parameters["@TYPE"].Value = (int)type;
                    command.Prepare();
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows) { reader.Close(); return null; }

                        CONFIGURATION model = null;
                        while (reader.Read())
                        {
                            try
                            {
                                model = CONFIGURATION.Get(reader);
                            }
                            catch (Exception exc)
                            {
                                Error(name, exc);
                            }
                        }
                        reader.Close();
                        return model;
                    }
                }
            }
            catch (Exception exc)
            {
                Error(name, exc);
                return null;
            }
            finally
            {
                busy = false;
            }
        }
        /// <summary>
        /// Same selection rule as the overload above (last row in CVERSION order wins), further
        /// limited to rows whose CLEVEL equals level.
        /// </summary>
        public override CONFIGURATION Configuration(CONFIGURATION.TYPE type, int level)
        {
            if (!Check()) return null;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand()
                {
                    Connection = connection,
                    CommandText = "select * from CONFIGURATIONS  where CTYPE=@TYPE and CLEVEL=@LEVEL order by CVERSION"
                })
                {
                    if (!command.Parameters.Contains("@TYPE")) command.Parameters.AddWithValue("@TYPE", (int)type); else command.Parameters["@TYPE"].Value = (int)type;
                    if (!command.Parameters.Contains("@LEVEL")) command.Parameters.AddWithValue("@LEVEL", level); else command.Parameters["@LEVEL"].Value = level;
                    command.Prepare();
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows) { reader.Close(); return null; }

                        CONFIGURATION model = null;
                        while (reader.Read())
                        {
                            try
                            {
                                model = CONFIGURATION.Get(reader);
                            }
                            catch (Exception exc)
                            {
                                Error(name, exc);
                            }
                        }
                        reader.Close();
                        return model;
                    }
                }
            }
            catch (Exception exc)
            {
                Error(name, exc);
                return null;
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Opens and closes a separate, short-lived connection built from the given string and
        /// leaves the shared connection alone. It does not call Check, so it works before Connect.
        /// An empty string means success; otherwise the exception message is returned for display.
        /// </summary>
        public override string TestDatabase(string connectionString)
        {
            try
            {
                busy = true;
                using (MySqlConnection c = new MySqlConnection(connectionString))
                {
                    c.Open();
                    c.Close();
                    return string.Empty;
                }
            }
            catch (Exception exc)
            {
                return exc.Message;
            }
            finally
            {
                busy = false;
            }
        }
        /// <summary>
        /// Returns nodes that are not soft-deleted and whose NFID is -1, in the same order Items
        /// uses for NODE.
        /// </summary>
        public override BindingList<NODE> NodesOrphan
        {
            get
            {
                BindingList<NODE> nodes = new BindingList<NODE>();

                if (!Check()) return nodes;

                try
                {
                    busy = true;
                    using (MySqlCommand command = new MySqlCommand("SELECT * FROM NODES WHERE NDELETED=@DELETED" + " AND NFID=-1" + " ORDER BY NTYPE,NUID,NSENSOR", connection))
                    {
                        if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", false); else command.Parameters["@DELETED"].Value = false;
                        command.Prepare();
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.HasRows) { reader.Close(); return nodes; }
                            while (reader.Read())
                            {
                                try
                                {
                                    NODE node = NODE.Get(reader);
                                    if (node != null) nodes.Add(node);

                                }
                                catch (Exception exc)
                                {
                                    Error(name, exc);
                                }
                            }
                            reader.Close();
                        }
                    }

                }
                catch (Exception exc)
                {
                    Error(name, exc);
                }
                finally
                {
                    busy = false;
                }
                return nodes;
            }
        }
        /// <summary>
        /// Unlike Items(typeof(WORKSTATION)), this leaves out soft-deleted workstations and sorts
        /// by WNAME rather than WWHEN.
        /// </summary>
        public override BindingList<WORKSTATION> Workstations
        {
            get
            {
                BindingList<WORKSTATION> workstations = new BindingList<WORKSTATION>();

                if (!Check()) return workstations;

                try
                {
                    busy = true;
                    using (MySqlCommand command = new MySqlCommand("SELECT * FROM WORKSTATIONS WHERE WDELETED=@DELETED" + " ORDER BY WNAME", connection))
                    {
                        if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", false); else command.Parameters["@DELETED"].Value = false;
                        command.Prepare();
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.HasRows) { reader.Close(); return workstations; }
                            while (reader.Read())
                            {
                                try
                                {
                                    WORKSTATION w = WORKSTATION.Get(reader);
                                    if (w != null) workstations.Add(w);

                                }
                                catch (Exception exc)
                                {
                                    Error(name, exc);
                                }
                            }
                            reader.Close();
                        }
                    }

                }
                catch (Exception exc)
                {
                    Error(name, exc);
                }
                finally
                {
                    busy = false;
                }
                return workstations;
            }
        }
        private BindingList<USER> getUsers(bool deleted, bool hidden = true)
        {
            BindingList<USER> users = new BindingList<USER>();

            if (!Check()) return users;

            try
            {
                string q = "SELECT * FROM USERS WHERE UDELETED=@DELETED";
                // The UENABLED clause and its parameter depend on the same condition, so the
                // placeholder is bound only when it is in the text.
                if (!hidden)
                    q += " AND UENABLED=@ENABLED";
                q += " ORDER BY ULOGIN";

                busy = true;
                using (MySqlCommand command = new MySqlCommand(q, connection))
                {
                    if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", deleted); else command.Parameters["@DELETED"].Value = deleted;
                    if (!hidden)
                    {
                        if (!command.Parameters.Contains("@ENABLED")) command.Parameters.AddWithValue("@ENABLED", 1); else command.Parameters["@ENABLED"].Value = 1;
                    }
                    command.Prepare();
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows) { reader.Close(); return users; }

                        while (reader.Read())
                        {
                            try
                            {
                                USER user = USER.Get(reader);
                                if (user != null) users.Add(user);

                            }
                            catch (Exception exc)
                            {
                                Error(name, exc);
                            }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                Error(name, exc);
            }
            finally
            {
                busy = false;
            }
            return users;
        }
        /// <summary>
        /// Users that are not soft-deleted. The default hidden = true also includes disabled users.
        /// </summary>
        public override BindingList<USER> Users(bool hidden = true)
        {
            return getUsers(false, hidden);
        }
        /// <summary>
        /// hidden keeps its default here, so every soft-deleted user is returned, whether enabled
        /// or not.
        /// </summary>
        public override BindingList<USER> DeletedUsers
        {
            get
            {
                return getUsers(true);
            }
        }
        /// <summary>
        /// Leaves out soft-deleted profiles, which Items(typeof(PROFILE)) includes.
        /// </summary>
        public override BindingList<PROFILE> Profiles
        {
            get
            {
                BindingList<PROFILE> profiles = new BindingList<PROFILE>();

                if (!Check()) return profiles;

                try
                {
                    busy = true;
                    using (MySqlCommand command = new MySqlCommand("SELECT * FROM PROFILES WHERE PDELETED=@DELETED" + " ORDER BY PNAME", connection))
                    {
                        if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", false); else command.Parameters["@DELETED"].Value = false;
                        command.Prepare();
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.HasRows) { reader.Close(); return profiles; }
                            while (reader.Read())
                            {
                                try
                                {
                                    PROFILE profile = PROFILE.Get(reader);
                                    if (profile != null) profiles.Add(profile);

                                }
                                catch (Exception exc)
                                {
                                    Error(name, exc);
                                }
                            }
                            reader.Close();
                        }
                    }

                }
                catch (Exception exc)
                {
                    Error(name, exc);
                }
                finally
                {
                    busy = false;
                }
                return profiles;
            }
        }
        /// <summary>
        /// Unlike Items(typeof(BRANCH)), this query has no BDELETED filter, so soft-deleted
        /// branches are included.
        /// </summary>
        public override BindingList<BRANCH> Branches
        {
            get
            {
                BindingList<BRANCH> branches = new BindingList<BRANCH>();

                if (!Check()) return branches;

                try
                {
                    busy = true;
                    using (MySqlCommand command = new MySqlCommand("SELECT * FROM BRANCHES ORDER BY BNAME", connection))
                    {
                        command.Prepare();
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (!reader.HasRows) { reader.Close(); return branches; }
                            while (reader.Read())
                            {
                                try
                                {
                                    BRANCH branch = BRANCH.Get(reader);
                                    if (branch != null) branches.Add(branch);

                                }
                                catch (Exception exc)
                                {
                                    Error(name, exc);
                                }
                            }
                            reader.Close();
                        }
                    }

                }
                catch (Exception exc)
                {
                    Error(name, exc);
                }
                finally
                {
                    busy = false;
                }
                return branches;
            }
        }
        /// <summary>
        /// Marks the trace as audited by the current user and writes the audit fields and a new
        /// hash in one UPDATE. Returns true only when exactly one row changed; a TID that matches
        /// no row gives false. The TRACE object is changed in memory before the UPDATE runs, so it
        /// keeps those values even when this returns false, for example when user is null after
        /// Audited and AuditedOn were set.
        /// </summary>
        public override bool Audit(TRACE t)
        {
            if (!Check()) return false;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand() { Connection = connection, CommandText = "UPDATE TRACES" + 
                    " SET TAUDITED=@AUDITED,TAUDITEDON=@AUDITEDON,TAUDITORID=@AUDITORID,TAUDITORNAME=@AUDITORNAME,THASH=@HASH WHERE TID=@ID" })
                {
                    // Named parameters are matched by name, so the order in which they are added
                    // does not matter.
                    if (!command.Parameters.Contains("@ID")) command.Parameters.AddWithValue("@ID", t.Id); else command.Parameters["@ID"].Value = t.Id;

                    t.Audited = true;
                    if (!command.Parameters.Contains("@AUDITED")) command.Parameters.AddWithValue("@AUDITED", t.Audited); else command.Parameters["@AUDITED"].Value = t.Audited;

                    t.AuditedOn = DateTime.Now;
                    if (!command.Parameters.Contains("@AUDITEDON")) command.Parameters.AddWithValue("@AUDITEDON", t.AuditedOn); else command.Parameters["@AUDITEDON"].Value = t.AuditedOn;

                    // Auditor id and login come from the user held by this instance, not from the
                    // trace.
                    t.AuditorId = user.Id;
                    if (!command.Parameters.Contains("@AUDITORID")) command.Parameters.AddWithValue("@AUDITORID", t.AuditorId); else command.Parameters["@AUDITORID"].Value = t.AuditorId;

                    t.AuditorName = user.Login;
                    if (!command.Parameters.Contains("@AUDITORNAME")) command.Parameters.AddWithValue("@AUDITORNAME", t.AuditorName); else command.Parameters["@AUDITORNAME"].Value = t.AuditorName;

                    // DoHash runs only after all four audit fields are set, so the hash it
                    // computes sees their new values. Binding @HASH before this call would store a
                    // stale hash.
                    t.DoHash(VERSION.Last());
                    if (!command.Parameters.Contains("@HASH")) command.Parameters.AddWithValue("@HASH", t.Hash); else command.Parameters["@HASH"].Value = t.Hash;

                    command.Prepare();
                    return command.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception exc)
            {
                Error(name, exc);
                return false;
            }
            finally
            {
                busy = false;
            }
        }
        /// <summary>
        /// Imports a dump file into the shared connection with MySqlBackup. Returns true when
        /// ImportFromFile completes. Failures are reported through Error and return false. It calls
        /// neither Check nor busy, so a query may run at the same moment.
        /// </summary>
        public override bool Restore(string file, BackupRestoreProgress progress = null)
        {
            try
            {
                // Stored before the import starts so the callback is in place when the first
                // progress event fires.
                backupRestoreProgress = progress;
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    using (MySqlBackup mb = new MySqlBackup(command))
                    {
                        // The state is recorded before any change so that, after the import, the
                        // connection is either closed again or reconnected.
                        ConnectionState connectionState = connection.State;
                        if (connection.State != System.Data.ConnectionState.Open)
                        {
                            connection.Open();
                            // An opened connection has no database selected yet, so the import
                            // would otherwise have no target schema.
                            connection.ChangeDatabase(Database.DATABASE_NAME);
                        }
                        // The handler is attached to this MySqlBackup instance only, and the
                        // instance is disposed at the end of the using block, so repeated restores
                        // do not stack handlers.
                        mb.ImportProgressChanged += Mb_ImportProgressChanged;
                        mb.ImportFromFile(file);
                        // This close is skipped if ImportFromFile throws, so a connection opened
                        // here stays open on failure. A connection that was open before gets a new
                        // session, as the import recreated the tables its statements were read from.
                        if (connectionState != System.Data.ConnectionState.Open) connection.Close(); else Connect();
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                Error(name, exc);
                return false;
            }
        }
    }
}
