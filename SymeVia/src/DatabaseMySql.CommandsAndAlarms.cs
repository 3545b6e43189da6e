/*
 * Data access on a MySQL connection for commands, fridge history, alarm groups, alarm users, alarm
 * masks, alarm shifts and nodes. Each query method first calls Check() and returns an empty list,
 * null or false when it fails. It sets busy for the duration of the query, binds every value as a
 * named parameter, prepares and runs the statement, and turns each row into an object through that
 * type's static Get. Rows that fail to convert are reported through Error and skipped, so callers
 * get a partial list rather than an exception. A few methods call their siblings first
 * (AlarmMusksUser, AlarmGroupUsers, CommandsClear), and each inner call finishes its own reader
 * before the outer one opens another on the same connection.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Text;

using MySqlConnector;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {
        /// <summary>
        /// Returns every command whose destination is uid, newest first. It yields an empty list
        /// when Check() fails, when there are no rows, or when the query throws.
        /// </summary>
        public override BindingList<COMMAND> Commands(string uid)
        {
            // The list is created before any check, so every exit path hands back a usable,
            // possibly empty, list rather than null.
            BindingList<COMMAND> res = new BindingList<COMMAND>();
            if (!Check()) return res;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    command.CommandText = "SELECT * FROM COMMANDS WHERE CDESTINATION=@DESTINATION ORDER BY CWHEN DESC";
                    // The command was just created, so its parameter collection starts empty and
                    // the value is added; the else branch only assigns a value when the name is
                    // already present.
                    if (!command.Parameters.Contains("@DESTINATION")) command.Parameters.AddWithValue("@DESTINATION", uid);
                    else command.Parameters["@DESTINATION"].Value = uid;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // With no rows the method returns the empty list at once; the finally
                        // below still resets busy.
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return res;
                        }
                        while (reader.Read())
                        {
                            // Each row has its own try, so one row that COMMAND.Get cannot convert
                            // is reported and skipped while the remaining rows are still read.
                            // Rows for which Get returns null are dropped silently.
                            try
                            {
                                COMMAND d = COMMAND.Get(reader);
                                if (d != null) res.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return res;
        }
        /// <summary>
        /// Returns commands whose status is any of the given ones, oldest first. An empty array
        /// returns an empty list without touching the database, because the text would otherwise
        /// end in a bare "WHERE " and fail to parse.
        /// </summary>
        public override BindingList<COMMAND> Commands(COMMAND.STATUS[] s)
        {
            BindingList<COMMAND> res = new BindingList<COMMAND>();
            if (!Check() || s.Length == 0) return res;
            try
            {
                busy = true;
                string sql = "SELECT * FROM COMMANDS WHERE ";
                string conditions = string.Empty;
                int n = 1;
                // Builds one numbered OR term per status. For s = { RUNNING, POSTED } the
                // condition becomes "CSTATUS=@STATUS1 OR CSTATUS=@STATUS2". A repeated status only
                // adds a redundant term.
                foreach (COMMAND.STATUS status in s)
                {
                    if (n > 1) conditions += " OR ";
                    conditions += "CSTATUS=@STATUS" + n.ToString();
                    n++;
                }
                sql += conditions + " ORDER BY CWHEN";
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    command.CommandText = sql;
                    // The numbering restarts at 1 and walks s in the same order, so the n-th
                    // placeholder receives the n-th status as its integer value.
                    n = 1;
                    foreach (COMMAND.STATUS status in s)
                    {
                        if (!command.Parameters.Contains("@STATUS" + n.ToString())) command.Parameters.AddWithValue("@STATUS" + n.ToString(), (int)status);
                        else command.Parameters["@STATUS" + n.ToString()].Value = (int)status;
                        n++;
                    }
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return res;
                        }
                        while (reader.Read())
                        {
                            try
                            {
                                COMMAND d = COMMAND.Get(reader);
                                if (d != null) res.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return res;
        }
        /// <summary>
        /// Returns the commands for destination uid, limited to the given statuses and newest
        /// first. Unlike the status-only overload, an empty array is allowed here and simply drops
        /// the status filter, returning every command for that destination.
        /// </summary>
        public override BindingList<COMMAND> Commands(string uid, COMMAND.STATUS[] s)
        {
            BindingList<COMMAND> res = new BindingList<COMMAND>();
            if (!Check()) return res;
            try
            {
                busy = true;
                // The status terms are wrapped in parentheses because AND binds tighter than OR.
                // Without them, "CDESTINATION=@DESTINATION AND CSTATUS=@STATUS1 OR
                // CSTATUS=@STATUS2" would also match rows of any destination that have the second
                // status.
                string filter = s.Length != 0 ? " AND (" : string.Empty;
                int n = 1;
                foreach (COMMAND.STATUS status in s)
                {
                    if (n > 1) filter += " OR ";
                    filter += "CSTATUS=@STATUS" + n.ToString();
                    n++;
                }
                filter += s.Length != 0 ? ")" : string.Empty;
                // With statuses { RUNNING, EXECUTED } the text becomes "... WHERE
                // CDESTINATION=@DESTINATION AND (CSTATUS=@STATUS1 OR CSTATUS=@STATUS2) ORDER BY
                // CWHEN DESC". With an empty array the filter is the empty string.
                string sql = "SELECT * FROM COMMANDS WHERE CDESTINATION=@DESTINATION" + filter + " ORDER BY CWHEN DESC";
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    command.CommandText = sql;
                    if (!command.Parameters.Contains("@DESTINATION")) command.Parameters.AddWithValue("@DESTINATION", uid);
                    else command.Parameters["@DESTINATION"].Value = uid;
                    n = 1;
                    foreach (COMMAND.STATUS status in s)
                    {
                        if (!command.Parameters.Contains("@STATUS" + n.ToString())) command.Parameters.AddWithValue("@STATUS" + n.ToString(), (int)status);
                        else command.Parameters["@STATUS" + n.ToString()].Value = (int)status;
                        n++;
                    }
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return res;
                        }
                        while (reader.Read())
                        {
                            try
                            {
                                COMMAND d = COMMAND.Get(reader);
                                if (d != null) res.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return res;
        }
        /// <summary>
        /// Returns commands with status s whose CWHEN is strictly later than after, oldest first. A
        /// command stamped exactly at after is excluded.
        /// </summary>
        public override BindingList<COMMAND> Commands(DateTime after, COMMAND.STATUS s)
        {
            BindingList<COMMAND> res = new BindingList<COMMAND>();
            if (!Check()) return res;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    // The ascending order lets a caller take the CWHEN of the last returned
                    // command as the next call's after value.
                    command.CommandText = "SELECT * FROM COMMANDS WHERE CWHEN>@WHEN AND CSTATUS=@STATUS ORDER BY CWHEN";
                    if (!command.Parameters.Contains("@WHEN")) command.Parameters.AddWithValue("@WHEN", after);
                    else command.Parameters["@WHEN"].Value = after;
                    if (!command.Parameters.Contains("@STATUS")) command.Parameters.AddWithValue("@STATUS", (int)s);
                    else command.Parameters["@STATUS"].Value = (int)s;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return res;
                        }
                        while (reader.Read())
                        {
                            try
                            {
                                COMMAND d = COMMAND.Get(reader);
                                if (d != null) res.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return res;
        }    
        /// <summary>
        /// Marks every command in the RUNNING, EXECUTED or POSTED state as ABORTED. The matching
        /// rows are read in full first and only written back after the reader is closed, since a
        /// connection cannot run an update while a reader is still open on it.
        /// </summary>
        public override void CommandsClear()
        {
            // The check comes before the list is allocated because nothing is returned; a failed
            // check just leaves the table unchanged.
            if (!Check()) return;
            BindingList<COMMAND> l = new BindingList<COMMAND>();
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    // The three statuses are fixed here rather than passed in, so this selects
                    // exactly the RUNNING, EXECUTED and POSTED rows.
                    command.CommandText = "SELECT * FROM COMMANDS WHERE CSTATUS=@STATUS1 OR CSTATUS=@STATUS2 OR CSTATUS=@STATUS3";
                    if (!command.Parameters.Contains("@STATUS1")) command.Parameters.AddWithValue("@STATUS1", (int)COMMAND.STATUS.RUNNING);
                    else command.Parameters["@STATUS1"].Value = (int)COMMAND.STATUS.RUNNING;
                    if (!command.Parameters.Contains("@STATUS2")) command.Parameters.AddWithValue("@STATUS2", (int)COMMAND.STATUS.EXECUTED);
                    else command.Parameters["@STATUS2"].Value = (int)COMMAND.STATUS.EXECUTED;
                    if (!command.Parameters.Contains("@STATUS3")) command.Parameters.AddWithValue("@STATUS3", (int)COMMAND.STATUS.POSTED);
                    else command.Parameters["@STATUS3"].Value = (int)COMMAND.STATUS.POSTED;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return;
                        }
                        while (reader.Read())
                        {
                            try
                            {
                                COMMAND d = COMMAND.Get(reader);
                                if (d != null) l.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        // If the read loop throws partway, the outer catch reports it and l keeps
                        // the commands read so far, so the update loop below still aborts those.
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            // This runs after the finally, so busy is already false while the updates are issued.
            try
            {
                foreach (COMMAND c in l)
                {
                    // Each update has its own try, so a command that fails to update is reported
                    // and the rest are still marked ABORTED.
                    try
                    {
                        c.Status = COMMAND.STATUS.ABORTED;
                        c.Result = "Set to ABORTED by commands clear procedure";
                        // Status and Result are changed on the in-memory object first, and Update
                        // then writes that object back.
                        Update(c, VERSION.VERSIONS.V_NONE);
                    }
                    catch (Exception e) { Error(name, e); }
                }
            }
            catch (Exception e) { Error(name, e); }
        }
        /// <summary>
        /// Returns the history rows for fridge f ordered by HFROM. A null fridge yields an empty
        /// list without querying.
        /// </summary>
        public override BindingList<HISTORY> History(FRIDGE f)
        {
            BindingList<HISTORY> l = new BindingList<HISTORY>();
            if (!Check() || f == null) return l;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    command.CommandText = "SELECT * FROM HISTORY WHERE HFID=@FID ORDER BY HFROM";
                    // Only f.Id is used to match rows; the rest of the fridge object plays no
                    // part.
                    if (!command.Parameters.Contains("@FID")) command.Parameters.AddWithValue("@FID", f.Id);
                    else command.Parameters["@FID"].Value = f.Id;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                HISTORY m = HISTORY.Get(reader);
                                if (m != null) l.Add(m);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
        /// <summary>
        /// Returns the alarm groups user id belongs to, found by joining the membership table to
        /// the groups table on the group id. The query has no ORDER BY, so the order is whatever
        /// the server returns.
        /// </summary>
        public override BindingList<ALARM_GROUP> AlarmGroupsUser(int id)
        {
            BindingList<ALARM_GROUP> l = new BindingList<ALARM_GROUP>();
            if (!Check()) return l;
            try
            {
                busy = true;
                // Every column of both joined tables is selected, and ALARM_GROUP.Get reads the
                // group from that combined row.
                using (MySqlCommand command = new MySqlCommand("select * from ALARM_GROUP_USERS join ALARM_GROUPS on AGUAGID=AGID where AGUAUID=@AUID", connection))
                {
                    if (!command.Parameters.Contains("@AUID")) command.Parameters.AddWithValue("@AUID", id);
                    else command.Parameters["@AUID"].Value = id;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                ALARM_GROUP d = ALARM_GROUP.Get(reader);
                                if (d != null)
                                {
                                    l.Add(d);
                                }
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
        /// <summary>
        /// Returns only the group ids of user id's memberships, reading the membership table alone
        /// with no join. Each row becomes an ALARM_GROUP_USER, and only its GId is kept.
        /// </summary>
        public override BindingList<int> AlarmGroupsIdUser(int id)
        {
            BindingList<int> l = new BindingList<int>();
            if (!Check()) return l;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM ALARM_GROUP_USERS WHERE AGUAUID=@AUID", connection))
                {
                    if (!command.Parameters.Contains("@AUID")) command.Parameters.AddWithValue("@AUID", id);
                    else command.Parameters["@AUID"].Value = id;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                ALARM_GROUP_USER d = ALARM_GROUP_USER.Get(reader);
                                if (d != null)
                                {
                                    l.Add(d.GId);
                                }
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
        /// <summary>
        /// Returns the alarm masks that apply to user id: those addressed to the user directly plus
        /// those addressed to any group the user belongs to.
        /// </summary>
        public override BindingList<ALARM_MUSK> AlarmMusksUser(int id)
        {
            // The group ids are fetched first, through a query that opens and closes its own
            // reader and resets busy before this method continues. If that lookup fails it returns
            // an empty list, and only the user's own masks are matched.
            BindingList<int> groupIds = AlarmGroupsIdUser(id);
            BindingList<ALARM_MUSK> res = new BindingList<ALARM_MUSK>();
            if (!Check()) return res;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand())
                {
                    command.Connection = connection;
                    // One OR term per group id. For groups 4 and 7 the text becomes "... WHERE
                    // (AMDESTINATION=@USER AND AMDESTINATIONID=@AUID) OR (AMDESTINATION=@GROUP AND
                    // AMDESTINATIONID=@AGID1) OR (...@AGID2)". With no groups only the user's own masks are matched.
                    StringBuilder sb = new StringBuilder("SELECT * FROM ALARM_MUSKS WHERE (AMDESTINATION=@USER AND AMDESTINATIONID=@AUID)");
                    int n = 1;
                    foreach (int groupId in groupIds)
                    {
                        sb.Append(" OR (AMDESTINATION=@GROUP AND AMDESTINATIONID=@AGID" + n.ToString() + ")");
                        n++;
                    }
                    command.CommandText = sb.ToString();
                    if (!command.Parameters.Contains("@AUID")) command.Parameters.AddWithValue("@AUID", id);
                    else command.Parameters["@AUID"].Value = id;
                    // These two parameters carry the integer values of the USER and GROUP
                    // destination kinds used by every term built above. @GROUP is shared by all
                    // group terms, so it is bound once.
                    command.Parameters.AddWithValue("@USER", (int)ALARM_MUSK.DESTINATION.USER);
                    command.Parameters.AddWithValue("@GROUP", (int)ALARM_MUSK.DESTINATION.GROUP);
                    // The @AGID numbering restarts at 1 and follows groupIds in the same order as
                    // the text was built, so @AGID1 receives the first id, @AGID2 the second, and
                    // so on.
                    n = 1;
                    foreach (int groupId in groupIds)
                    {
                        if (!command.Parameters.Contains("@AGID" + n.ToString())) command.Parameters.AddWithValue("@AGID" + n.ToString(), groupId);
                        else command.Parameters["@AGID" + n.ToString()].Value = groupId;
                        n++;
                    }
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return res;
                        }
                        while (reader.Read())
                        {
                            try
                            {
                                ALARM_MUSK d = ALARM_MUSK.Get(reader);
                                if (d != null)
                                {
                                    res.Add(d);
                                }
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return res;
        }
        /// <summary>
        /// Returns the alarm group with this id only when AGDELETED is false. It returns null when
        /// the group is missing, marked deleted, or could not be read.
        /// </summary>
        public override ALARM_GROUP AlarmGroup(int id)
        {
            ALARM_GROUP res = null;
            if (!Check()) return res;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM ALARM_GROUPS WHERE AGID=@ID AND AGDELETED=@DELETED", connection))
                {
                    if (!command.Parameters.Contains("@ID")) command.Parameters.AddWithValue("@ID", id);
                    else command.Parameters["@ID"].Value = id;
                    if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", false);
                    else command.Parameters["@DELETED"].Value = false;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return res;
                        }
                        // Only the first row is used; break stops the loop once Get returns. If
                        // Get throws, the error is reported and the loop moves on to the next row,
                        // if there is one.
                        while (reader.Read())
                        {
                            try
                            {
                                res = ALARM_GROUP.Get(reader);
                                break;
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return res;
        }
        /// <summary>
        /// Returns every alarm mask addressed to one destination kind and id, for example all masks
        /// of one group, ordered by alarm type.
        /// </summary>
        public override BindingList<ALARM_MUSK> AlarmMusks(ALARM_MUSK.DESTINATION destination, int destinationId)
        {
            BindingList<ALARM_MUSK> l = new BindingList<ALARM_MUSK>();
            if (!Check()) return l;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM ALARM_MUSKS WHERE AMDESTINATION=@DESTINATION AND AMDESTINATIONID=@DESTINATIONID ORDER BY AMALARMTYPE", connection))
                {
                    if (!command.Parameters.Contains("@DESTINATION")) command.Parameters.AddWithValue("@DESTINATION", (int)destination);
                    else command.Parameters["@DESTINATION"].Value = (int)destination;
                    if (!command.Parameters.Contains("@DESTINATIONID")) command.Parameters.AddWithValue("@DESTINATIONID", destinationId);
                    else command.Parameters["@DESTINATIONID"].Value = destinationId;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                ALARM_MUSK m = ALARM_MUSK.Get(reader);
                                if (m != null)
                                {
                                    l.Add(m);
                                }
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
        /// <summary>
        /// Returns the masks that match one alarm type raised by one source, source id and channel.
        /// All four values must match exactly; no wildcard value is handled here.
        /// </summary>
        public override BindingList<ALARM_MUSK> AlarmMusks(ALARM_STATUS.ALARM_TYPE type, ALARM_MUSK.SOURCE source, int sourceId, int sourceChannel)
        {
            BindingList<ALARM_MUSK> l = new BindingList<ALARM_MUSK>();
            if (!Check()) return l;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM ALARM_MUSKS WHERE AMALARMTYPE=@ALARMTYPE AND AMSOURCE=@SOURCE AND AMSOURCEID=@SOURCEID AND AMSOURCECHANNEL=@SOURCECHANNEL", connection))
                {
                    if (!command.Parameters.Contains("@ALARMTYPE")) command.Parameters.AddWithValue("@ALARMTYPE", (int)type);
                    else command.Parameters["@ALARMTYPE"].Value = (int)type;
                    if (!command.Parameters.Contains("@SOURCE")) command.Parameters.AddWithValue("@SOURCE", (int)source);
                    else command.Parameters["@SOURCE"].Value = (int)source;
                    if (!command.Parameters.Contains("@SOURCEID")) command.Parameters.AddWithValue("@SOURCEID", sourceId);
                    else command.Parameters["@SOURCEID"].Value = sourceId;
                    if (!command.Parameters.Contains("@SOURCECHANNEL")) command.Parameters.AddWithValue("@SOURCECHANNEL", sourceChannel);
                    else command.Parameters["@SOURCECHANNEL"].Value = sourceChannel;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                ALARM_MUSK m = ALARM_MUSK.Get(reader);
                                if (m != null)
                                {
                                    l.Add(m);
                                }
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
        /// <summary>
        /// Deletes user auid's membership in group agid. The result is true only when exactly one
        /// row was removed; no matching row, more than one row, a failed check or an exception all
        /// return false.
        /// </summary>
        public override bool RemoveUserFromGroup(int agid, int auid)
        {
            if (!Check()) return false;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand("DELETE FROM ALARM_GROUP_USERS WHERE AGUAGID=@AGID AND AGUAUID=@AUID", connection))
                {
                    if (!command.Parameters.Contains("@AGID")) command.Parameters.AddWithValue("@AGID", agid);
                    else command.Parameters["@AGID"].Value = agid;
                    if (!command.Parameters.Contains("@AUID")) command.Parameters.AddWithValue("@AUID", auid);
                    else command.Parameters["@AUID"].Value = auid;
                    command.Prepare();
                    // The return sits inside try, so the finally still resets busy after the
                    // delete runs.
                    return command.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception e) { Error(name, e); return false; }
            finally { busy = false; }
        }
        /// <summary>
        /// Returns the users who are members of group agid, sorted by AUNAME. It returns an empty
        /// list when the group cannot be found or is flagged deleted.
        /// </summary>
        public override BindingList<ALARM_USER> AlarmGroupUsers(int agid)
        {
            BindingList<ALARM_USER> l = new BindingList<ALARM_USER>();
            if (!Check()) return l;
            try
            {
                // The group lookup runs before busy is set. That call sets busy and clears it
                // again in its own finally, so busy must be set only after it returns.
                ALARM_GROUP g = AlarmGroup(agid);
                if (g == null || g.Deleted) return l;
                busy = true;
                // Joining ALARM_USERS to the membership table on the user id gives one row per
                // member, and ALARM_USER.Get builds each user from it.
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM ALARM_USERS JOIN ALARM_GROUP_USERS ON AGUAUID=AUID WHERE AGUAGID=@AGID ORDER BY AUNAME", connection))
                {
                    if (!command.Parameters.Contains("@AGID")) command.Parameters.AddWithValue("@AGID", agid);
                    else command.Parameters["@AGID"].Value = agid;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                ALARM_USER d = ALARM_USER.Get(reader);
                                if (d != null) l.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
        /// <summary>
        /// Returns the alarm user with this id only when AUDELETED is false, or null when the user
        /// is missing, marked deleted, or could not be read. Only the first row is taken, in the
        /// same way as AlarmGroup.
        /// </summary>
        public override ALARM_USER AlarmUser(int id)
        {
            ALARM_USER res = null;
            if (!Check()) return res;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM ALARM_USERS WHERE AUID=@ID AND AUDELETED=@DELETED", connection))
                {
                    if (!command.Parameters.Contains("@ID")) command.Parameters.AddWithValue("@ID", id);
                    else command.Parameters["@ID"].Value = id;
                    if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", false);
                    else command.Parameters["@DELETED"].Value = false;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return res;
                        }
                        while (reader.Read())
                        {
                            try
                            {
                                res = ALARM_USER.Get(reader);
                                break;
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return res;
        }
        /// <summary>
        /// Returns user auid's shifts ordered by ASFROM. Passing DateTime.MaxValue as when means no
        /// time limit and returns every shift of the user.
        /// </summary>
        public override BindingList<ALARM_SHIFT> AlarmShifts(int auid, DateTime when)
        {
            BindingList<ALARM_SHIFT> l = new BindingList<ALARM_SHIFT>();
            if (!Check()) return l;
            try
            {
                // Otherwise only shifts whose range contains when are kept, with both ends
                // inclusive. A shift from 08:00 to 16:00 matches when = 16:00 but not 16:01.
                string timeFilter = !when.Equals(DateTime.MaxValue) ? " AND ASFROM<=@WHEN AND ASTO>=@WHEN" : string.Empty;
                busy = true;
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM ALARM_SHIFTS WHERE ASAUID=@AUID" + timeFilter + " ORDER BY ASFROM", connection))
                {
                    if (!command.Parameters.Contains("@AUID")) command.Parameters.AddWithValue("@AUID", auid);
                    else command.Parameters["@AUID"].Value = auid;
                    // @WHEN occurs twice in the text but is bound once, and only when the filter
                    // was actually added, so the parameter list always matches the placeholders.
                    if (!when.Equals(DateTime.MaxValue))
                    {
                        if (!command.Parameters.Contains("@WHEN")) command.Parameters.AddWithValue("@WHEN", when);
                        else command.Parameters["@WHEN"].Value = when;
                    }
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                ALARM_SHIFT d = ALARM_SHIFT.Get(reader);
                                if (d != null) l.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
        /// <summary>
        /// Returns the non-deleted nodes whose NUID equals uid, ordered by NSENSOR. The parameters
        /// are bound in the reverse order of their appearance in the text, which is harmless
        /// because they are matched by name.
        /// </summary>
        public override BindingList<NODE> NodesByUId(string uid)
        {
            BindingList<NODE> l = new BindingList<NODE>();
            if (!Check()) return l;
            try
            {
                busy = true;
                using (MySqlCommand command = new MySqlCommand("SELECT * FROM NODES WHERE NUID=@NUID AND NDELETED=@DELETED ORDER BY NSENSOR", connection))
                {
                    if (!command.Parameters.Contains("@DELETED")) command.Parameters.AddWithValue("@DELETED", false);
                    else command.Parameters["@DELETED"].Value = false;
                    if (!command.Parameters.Contains("@NUID")) command.Parameters.AddWithValue("@NUID", uid);
                    else command.Parameters["@NUID"].Value = uid;
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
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
                                NODE d = NODE.Get(reader);
                                if (d != null) l.Add(d);
                            }
                            catch (Exception e) { Error(name, e); }
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception e) { Error(name, e); }
            finally { busy = false; }
            return l;
        }
    }
}
