/*
 * Implements the MySQL side of integrity verification, error classification, single-command
 * lookup, connection health checks and status reads. Each query method first calls Check, which
 * reopens, pings or clones the shared connection. Each then sets the shared busy flag while a
 * command or reader is open, and a finally block clears it; Check waits on that flag before
 * pinging. Verify maps the runtime type of the item to a table, rebuilds each row through that
 * type's Get, and turns failed hash checks and key gaps into TRACE records tagged with the current
 * workstation and user. Caught exceptions are passed to Error together with name, and the method
 * then returns what it has: a list, null or false.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using static SymeVia.STATUS;
using static SymeVia.TRACE;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {
        /// <summary>
        /// Reads every row of the table matching the runtime type of i, in ascending key order, and
        /// reports rows whose stored hash no longer validates and gaps in the key sequence. When
        /// nothing is found a single summary trace is added; an empty table, a failed connection
        /// or a failed read gives an empty list. A default to means no upper bound.
        /// </summary>
        public override List<TRACE> Verify(ITEM i, bool hash = true, bool id = true, DateTime from = default(DateTime), DateTime to = default(DateTime))
        {
            // Key of the last row read. -1 means no row has been read yet, so the first row is
            // never reported as a gap even if its key is not 1.
            int previous = -1;
            List<TRACE> traces = new List<TRACE>();
            // Turning a default to into DateTime.MaxValue makes the range tests below accept every
            // later time. It also makes the summary at the end leave out the range text.
            if (to == default(DateTime)) to = DateTime.MaxValue;
            
            // If Check cannot get an open connection, the method returns the empty list at once,
            // without the summary trace.
            if (Check())
            {
                try
                {
                    // Stays null if the runtime type of i matches no case below; then no query
                    // runs and the method goes straight to the summary step.
                    MySqlConnector.MySqlCommand cmd = null;

                    // C# type patterns are tried in order and the first one that i satisfies wins.
                    // Each query sorts by the table's key column, so the gap test further down
                    // compares neighbouring keys.
                    switch(i)
                    {
                        case RECEIVED_NODE _i:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM RECEIVED_NODES ORDER BY RNID", connection);
                            break;
                        case LICENSE _i:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM LICENSES ORDER BY LID", connection);
                            break;
                        case COMMAND _c:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM COMMANDS ORDER BY CID", connection);
                            break;
                        case CONFIGURATION _c:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM CONFIGURATIONS ORDER BY CID", connection);
                            break;
                        case ALARM_GROUP _a:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM ALARM_GROUPS ORDER BY AGID", connection);
                            break;
                        case ALARM_GROUP_USER _a:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM ALARM_GROUP_USERS ORDER BY AGUID", connection);
                            break;
                        case ALARM_USER _a:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM ALARM_USERS ORDER BY AUID", connection);
                            break;
                        case ALARM_SHIFT _a:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM ALARM_SHIFTS ORDER BY ASID", connection);
                            break;
                        case ALARM_MUSK _a:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM ALARM_MUSKS ORDER BY AMID", connection);
                            break;
                        case GATEWAY _p:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM GATEWAYS ORDER BY GID", connection);
                            break;
                        case NODE _n:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM NODES ORDER BY NID", connection);
                            break;
                        case WORKSTATION _w:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM WORKSTATIONS ORDER BY WID", connection);
                            break;
                        case USER _u:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM USERS ORDER BY UID", connection);
                            break;
                        case PERMISSION _p:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM PERMISSIONS ORDER BY PID", connection);
                            break;
                        case BRANCH _b:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM BRANCHES ORDER BY BID", connection);
                            break;
                        case FRIDGE _f:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM FRIDGES ORDER BY FID", connection);
                            break;
                        case FRIDGEPROFILE _f:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM FRIDGEPROFILES ORDER BY FPID", connection);
                            break;
                        case RECORDING _r:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM RECORDINGS ORDER BY RID", connection);
                            break;
                        case ERROR _e:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM ERRORS ORDER BY EID", connection);
                            break;
                        case PROFILE _p:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM PROFILES ORDER BY PID", connection);
                            break;
                        case DATALOGGER _d:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM DATALOGGERS ORDER BY DID", connection);
                            break;
                        case HISTORY _h:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM HISTORY ORDER BY HID", connection);
                            break;
                        case TRACE _t:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM TRACES ORDER BY TID", connection);
                            break;
                        case EVENT _e:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM EVENTS ORDER BY EID", connection);
                            break;
                        case JOB _j:
                            cmd = new MySqlConnector.MySqlCommand("SELECT * FROM JOBS ORDER BY JID", connection);
                            break;
                    }

                    if (cmd != null)
                    {
                        try
                        {
                            // Marks the shared connection as in use while the reader is open, so a
                            // concurrent Check waits before pinging. The finally block below
                            // clears it.
                            busy = true;
                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                // An empty table returns the empty list here, without a summary
                                // trace. The finally block still clears busy and disposes cmd.
                                if (!reader.HasRows)
                                {
                                    reader.Close();
                                    return traces;
                                }

                                while (reader.Read())
                                {
                                    // A row whose parse or checks throw is logged and skipped, and
                                    // previous is not moved. Example: previous = 4, row 5 throws
                                    // and row 6 reads fine; 4 + 1 is not 6, so row 6 is reported
                                    // as a gap.
                                    try
                                    {
                                        // Switching on i again still picks the right case, because
                                        // i now holds the previous row's object of the same type.
                                        // Each Get builds a new object from the reader's current
                                        // row.
                                        switch (i)
                                        {
                                            case RECEIVED_NODE _i:
                                                i = RECEIVED_NODE.Get(reader);
                                                break;
                                            case LICENSE _i:
                                                i = LICENSE.Get(reader);
                                                break;
                                            case COMMAND _c:
                                                i = COMMAND.Get(reader);
                                                break;
                                            case CONFIGURATION _c:
                                                i = CONFIGURATION.Get(reader);
                                                break;
                                            case ALARM_GROUP _a:
                                                i = ALARM_GROUP.Get(reader);
                                                break;
                                            case ALARM_GROUP_USER _a:
                                                i = ALARM_GROUP_USER.Get(reader);
                                                break;
                                            case ALARM_USER _a:
                                                i = ALARM_USER.Get(reader);
                                                break;
                                            case ALARM_SHIFT _a:
                                                i = ALARM_SHIFT.Get(reader);
                                                break;
                                            case ALARM_MUSK _a:
                                                i = ALARM_MUSK.Get(reader);
                                                break;
                                            case GATEWAY _p:
                                                i = GATEWAY.Get(reader);
                                                break;
                                            case NODE _n:
                                                i = NODE.Get(reader);
                                                break;
                                            case WORKSTATION _w:
                                                i = WORKSTATION.Get(reader);
                                                // Rows outside [from, to] are skipped but still
                                                // advance previous, so a skipped row does not show
                                                // up later as a gap. With the default from and to
                                                // every row is in range.
                                                if (((WORKSTATION)i).When < from || ((WORKSTATION)i).When > to)
                                                {
                                                    previous = i.Id;
                                                    continue;
                                                }
                                                break;
                                            case USER _u:
                                                i = USER.Get(reader);
                                                break;
                                            case PERMISSION _p:
                                                i = PERMISSION.Get(reader);
                                                break;
                                            case BRANCH _b:
                                                i = BRANCH.Get(reader);
                                                break;
                                            case FRIDGE _f:
                                                i = FRIDGE.Get(reader);
                                                break;
                                            case FRIDGEPROFILE _f:
                                                i = FRIDGEPROFILE.Get(reader);
                                                break;
                                            case RECORDING _r:
                                                i = RECORDING.Get(reader);
                                                // Same date filter as WORKSTATION. Only WORKSTATION,
                                                // RECORDING, ERROR, HISTORY and TRACE rows are
                                                // filtered; rows of every other type are checked
                                                // whatever from and to are.
                                                if (((RECORDING)i).When < from || ((RECORDING)i).When > to)
                                                {
                                                    previous = i.Id;
                                                    continue;
                                                }
                                                break;
                                            case ERROR _e:
                                                i = ERROR.Get(reader);
                                                if (((ERROR)i).When < from || ((ERROR)i).When > to)
                                                {
                                                    previous = i.Id;
                                                    continue;
                                                }
                                                break;
                                            case PROFILE _p:
                                                i = PROFILE.Get(reader);
                                                break;
                                            case DATALOGGER _d:
                                                i = DATALOGGER.Get(reader);
                                                break;
                                            case HISTORY _h:
                                                i = HISTORY.Get(reader);
                                                // HISTORY rows are filtered on their From time,
                                                // since this type is tested through From rather than
                                                // a When field.
                                                if (((HISTORY)i).From < from || ((HISTORY)i).From > to)
                                                {
                                                    previous = i.Id;
                                                    continue;
                                                }
                                                break;
                                            case TRACE _t:
                                                i = TRACE.Get(reader);
                                                if (((TRACE)i).When < from || ((TRACE)i).When > to)
                                                {
                                                    previous = i.Id;
                                                    continue;
                                                }
                                                break;
                                            case EVENT _e:
                                                i = EVENT.Get(reader);
                                                break;
                                            case JOB _j:
                                                i = JOB.Get(reader);
                                                break;
                                        }

                                        // A null result from Get means this row is neither checked
                                        // nor recorded in previous.
                                        if (i != null)
                                        {
                                            // hash = false skips the integrity test. Otherwise
                                            // each row is tested with IsValid against
                                            // VERSION.Last().
                                            if (hash && !i.IsValid(VERSION.Last()))
                                            {
                                                // What is cut to its first 128 characters, the same
                                                // limit used for every TRACE text built in this
                                                // method.
                                                string hacked = i.GetType().ToString() + " Record " + i.ToString() + " has been hacked";
                                                traces.Add(new TRACE
                                                {
                                                    WId = workstation.Id,
                                                    WName = workstation.Name,
                                                    UId = user.Id,
                                                    ULogin = user.Login,
                                                    Action = ACTION.VERIFY,
                                                    What = hacked.Length > 128 ? hacked.Substring(0, 128) : hacked
                                                });
                                            }

                                            // Keys must rise by exactly one. Example: previous = 7
                                            // and i.Id = 10 give a trace with Before Expected ID =
                                            // 8 and After Found ID = 10. A repeated or lower key
                                            // is reported the same way, and id = false turns the
                                            // test off.
                                            if ((previous != -1) && id && (previous + 1 != i.Id))
                                            {
                                                string deleted = "Some " + i.GetType().ToString() + " records may be deleted";
                                                traces.Add(new TRACE
                                                {
                                                    WId = workstation.Id,
                                                    WName = workstation.Name,
                                                    UId = user.Id,
                                                    ULogin = user.Login,
                                                    Action = ACTION.VERIFY,
                                                    What = deleted.Length > 128 ? deleted.Substring(0, 128) : deleted,
                                                    Before = "Expected ID = " + (previous + 1).ToString(),
                                                    After = "Found ID = " + i.Id.ToString()
                                                });
                                            }

                                            // Set only after both checks, so the next row is
                                            // compared with this one.
                                            previous = i.Id;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Per-row failure: logged, and the loop goes on with the
                                        // next row.
                                        Error(name, ex);
                                    }
                                }

                                reader.Close();
                            }

                        }
                        catch(Exception ex)
                        {
                            // Nothing more was verified, so no summary trace is added.
                            Error(name, ex);
                            return traces;
                        }
                        finally
                        {
                            // Runs on every exit from the inner try, including the early return
                            // for an empty table.
                            busy = false;
                            cmd.Dispose();
                        }
                    } // if (cmd != null)

                }
                catch (Exception ex) 
                {
                    // Exceptions outside the inner try are logged here, and the summary step below
                    // still runs.
                    Error(name, ex);
                }
            } // if (Check())
            else return traces;

            // The summary is added only when no hash failure or gap was found. A non-empty result
            // from a finished scan that holds more than this one trace therefore lists problems.
            if (traces.Count == 0)
            {
                string msg;

                // Range text appears only when both bounds were given. Example: Verify(item, from:
                // d1) leaves to at MaxValue, so msg stays empty even though rows before d1 were
                // skipped.
                if (from == DateTime.MinValue || to == DateTime.MaxValue)
                {
                    msg = string.Empty;
                }
                else
                {
                    msg = " from " + from.ToString() + " to " + to.ToString();
                }

                // Names the runtime type of i, which by now is the last row read, or the argument
                // if no row was read.
                msg = "No " + i.GetType().ToString() + " have been hacked" + msg;

                traces.Add(new TRACE
                {
                    WId = workstation.Id,
                    WName = workstation.Name,
                    UId = user.Id,
                    ULogin = user.Login,
                    Action = ACTION.VERIFY,
                    What = msg.Length > 128 ? msg.Substring(0, 128) : msg
                });
            }

            return traces;
        }

        /// <summary>
        /// True only when LastDBError holds a MySqlException whose Number is one of the three
        /// duplicate-key codes. Any other exception, or no error at all, gives false.
        /// </summary>
        public override bool LastErrorIsDuplicated()
        {
            if ((LastDBError != null) && (LastDBError.exception != null) && (LastDBError.exception is MySqlConnector.MySqlException))
            {
                switch (((MySqlConnector.MySqlException)LastDBError.exception).Number)
                {
                    case (int)MySqlConnector.MySqlErrorCode.DuplicateKey:
                    case (int)MySqlConnector.MySqlErrorCode.DuplicateKeyEntry:
                    case (int)MySqlConnector.MySqlErrorCode.ForeignDuplicateKey:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for a MySqlException with the TruncatedWrongValue code. MySQL raises it when a
        /// value, such as a badly formed date, cannot be stored in the column.
        /// </summary>
        public override bool LastErrorIsIncorrectDateTime()
        {
            if ((LastDBError != null) && (LastDBError.exception != null) && (LastDBError.exception is MySqlConnector.MySqlException))
            {
                switch (((MySqlConnector.MySqlException)LastDBError.exception).Number)
                {
                    case (int)MySqlConnector.MySqlErrorCode.TruncatedWrongValue:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up one COMMAND by CID. If several rows match, the first that COMMAND.Get turns
        /// into an object is returned. No row, a failed connection or a failed query gives null.
        /// </summary>
        public override COMMAND Command(int cid)
        {
            if (!Check()) return null;
            try
            {
                busy = true;

                using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand())
                {
                    cmd.Connection = connection;
                    cmd.CommandText = "SELECT * FROM COMMANDS WHERE CID=@ID";
                    // cid is bound as a parameter rather than spliced into the SQL text.
                    if (!cmd.Parameters.Contains("@ID")) cmd.Parameters.AddWithValue("@ID", cid); else cmd.Parameters["@ID"].Value = cid;
                    cmd.Prepare();

                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return null;
                        }

                        // The loop keeps reading when Get returns null or throws, so a later
                        // matching row can still be returned.
                        while (reader.Read())
                        {
                            try
                            {
                                COMMAND c = COMMAND.Get(reader);
                                if (c != null)
                                {
                                    reader.Close();
                                    return c;
                                }
                            }
                            catch (Exception ex)
                            {
                                Error(name, ex);
                            }
                        }

                        reader.Close();
                    }
                }
            }
            catch(Exception ex)
            {
                Error(name, ex);
            }
            finally
            {
                // Cleared on every exit, including the returns from inside the using blocks.
                busy = false;
            }
            return null;
        }

        /// <summary>
        /// Brings the shared connection to an open, usable state and returns whether it is open; a
        /// null connection gives false. A connection that is not open is simply reopened. An open
        /// one is pinged after waiting on busy, and a failed ping leads to a close and reopen. An
        /// exception on that path leads to close, reopen and, last of all, a fresh clone.
        /// </summary>
        public override bool Check()
        {
            if (connection == null) return false;
            
            // Any state other than Open, such as Closed or Broken, goes to the plain reopen branch
            // at the end.
            if (connection.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    // This waits up to 15 seconds, polling every 500 ms, for another call to clear
                    // busy, before the ping, which fails on a connection that is still reading.
                    // After the timeout the caller goes ahead regardless.
                    if (busy)
                    {
                        OnLog(new LogArgs(name + ":BUSY"));
                        DateTime start = DateTime.Now;
                        // At most about 30 sleeps of 500 ms before the wait gives up.
                        while ((DateTime.Now - start).TotalSeconds < 15)
                        {
                            if (!busy) {  break; }
                            Thread.Sleep(500);
                        }
                        if (busy) OnLog(new LogArgs(name + ":STILL BUSY"));
                    }
                    // After a failed ping the connection is closed and reopened, and
                    // ChangeDatabase makes DATABASE_NAME the current database before the open
                    // state is reported.
                    if (!connection.Ping())
                    {
                        OnLog(new LogArgs(name + ":NO PING"));
                        try
                        {
                            // A close failure is only logged, so the reopen below is still tried.
                            connection.Close();
                        }
                        catch (Exception ex)
                        {
                            Error(name, ex);
                        }
                        try
                        {
                            connection.Open();
                            connection.ChangeDatabase(DATABASE_NAME);
                            return connection.State == System.Data.ConnectionState.Open;
                        }
                        catch(Exception ex)
                        {
                            Error(name, ex);
                            return false;
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Reached when the wait, the ping or the recovery steps throw outside their
                    // own handlers.
                    Error(name, ex);
                    
                    // Close errors are ignored here, and the reopen follows regardless.
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception) { }

                    try
                    {
                        connection.Open();
                        connection.ChangeDatabase(DATABASE_NAME);
                        return connection.State == System.Data.ConnectionState.Open;
                    }
                    catch(Exception ex2)
                    {
                        Error(name, ex2);
                        try
                        {
                            // Last attempt: Clone builds a new connection with the same settings
                            // and replaces the field. The Cloned suffix is appended to name on
                            // each such recovery and appears in later log entries.
                            connection = connection.Clone();
                            name += " Cloned";
                            connection.Open();
                            connection.ChangeDatabase(DATABASE_NAME);
                            return connection.State == System.Data.ConnectionState.Open;
                        }
                        catch(Exception ex3)
                        {
                            Error(name, ex3);
                            return false;
                        }
                    }
                }
            }
            else
            {
                // Not-open branch: a single open attempt; failure is logged and gives false.
                try
                {
                    connection.Open();
                    connection.ChangeDatabase(DATABASE_NAME);
                    return connection.State == System.Data.ConnectionState.Open;
                }
                catch (Exception ex)
                {
                    Error(name, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the STATUS rows whose SWHEN is at or after from, sorted by SBRANCH then SFRIDGE.
        /// A failed connection, an empty result or a query failure gives an empty list, and rows
        /// that fail to parse are logged and left out.
        /// </summary>
        public override List<STATUS> Status(DateTime from)
        {
            List<STATUS> l = new List<STATUS>();

            if (!Check()) return l;
            
            try
            {
                 // Set after Check, so this method's own Check call never waits on itself.
                 busy = true;

                using (MySqlConnector.MySqlCommand cmd = new MySqlConnector.MySqlCommand())
                {
                    cmd.Connection = connection;

                    cmd.CommandText = "SELECT * FROM STATUS WHERE SWHEN>=@WHEN ORDER BY SBRANCH,SFRIDGE";
                    if (!cmd.Parameters.Contains("@WHEN")) cmd.Parameters.AddWithValue("@WHEN", from); else cmd.Parameters["@WHEN"].Value = from;
                   
                    cmd.Prepare();

                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return l;
                        }

                        while (reader.Read())
                        {
                            try
                            {
                                var status = STATUS.Get(reader);
                                if (status != null)
                                {
                                    l.Add(status);
                                }
                            }
                            catch (Exception ex)
                            {
                                Error(name, ex);
                            }
                        }

                        reader.Close();
                    }
                }
                // The finally block still runs after this return and clears busy.
                return l;
            }
            catch (Exception ex)
            {
               Error(name, ex);
               return l;
            }
            finally
            {
                busy = false;
            }
        }
    }
}
