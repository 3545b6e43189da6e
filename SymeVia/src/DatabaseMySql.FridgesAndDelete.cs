/*
 * Reads and writes fridge, datalogger, error and license rows in a MySQL database, and deletes, or
 * finds free renamed names for, stored items; it is one part of the DatabaseMySql class. Most
 * methods first call Check() and return null, false, an empty string or an empty list if it fails.
 * They then set the shared busy flag for the lifetime of one MySqlCommand and clear it in a
 * finally block. Exceptions raised by the commands are passed to Error instead of being rethrown,
 * so a caller sees failure only through the return value. Rows become objects through each type's
 * static Get method, and a row whose conversion throws is reported and skipped. DataloggerToFridge
 * combines several of these calls in a fixed order: close open history, insert new history, update
 * the fridge, write a trace.
 */
using MySqlConnector;
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {
        #region Datalogger

        /// <summary>
        /// Looks up the datalogger whose DID equals the fridge's DId and returns it, or null if
        /// there is no connection, no fridge or no matching row. Rows are tried in reader order,
        /// and the first one that DATALOGGER.Get turns into a non-null object is returned. Rows
        /// whose conversion throws are reported and skipped, so a bad first row does not hide a
        /// good later one.
        /// </summary>
        public override DATALOGGER Datalogger(FRIDGE f)
        {
            if (!Check()) return null;
            if (f is null) return null;

            try
            {
                // busy stays true until the finally block runs, including on the early returns
                // inside the reader loop.
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "SELECT * FROM DATALOGGERS WHERE DID=@ID";
                using (c)
                {
                    // The command is new, so the Contains test is always false here and the
                    // parameter is added. The same add-or-overwrite pattern recurs for every
                    // parameter in this file.
                    if (!c.Parameters.Contains("@ID")) c.Parameters.AddWithValue("@ID", f.DId);
                    else c.Parameters["@ID"].Value = f.DId;

                    c.Prepare();

                    using (DbDataReader r = c.ExecuteReader())
                    {
                        // An empty result returns null at once without entering the loop. This is
                        // the same result as when every row fails to convert.
                        if (!r.HasRows)
                        {
                            r.Close();
                            return null;
                        }

                        while (r.Read())
                        {
                            try
                            {
                                DATALOGGER dl = DATALOGGER.Get(r);
                                if (dl != null)
                                {
                                    r.Close();
                                    return dl;
                                }
                            }
                            catch (Exception x)
                            {
                                // The conversion error is only logged, and the loop moves on to
                                // the next row.
                                Error(name, x);
                            }
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception x) { Error(name, x); }
            finally { busy = false; }

            return null;
        }
        /// <summary>
        /// Links a datalogger to a fridge and records the change. The step order matters: history
        /// rows are closed and opened before the FRIDGES row is updated, and the trace is written
        /// last. The result is the trace insert's result, so a failed trace insert gives false even
        /// when the fridge row has already been updated.
        /// </summary>
        public override bool DataloggerToFridge(FRIDGE fridge, DATALOGGER datalogger)
        {
            // A non-zero DId means the fridge already has a datalogger, so its history rows that
            // are still open are closed first. This runs before Check(), and it is not inside a
            // try block.
            if (fridge.DId != 0)
            {
                BindingList<HISTORY> l = History(fridge);
                foreach (HISTORY h2 in l)
                {
                    // An open history row is one whose To is DateTime.MaxValue. Setting To to now
                    // ends that period, so only the row inserted below stays open.
                    if (h2.To == DateTime.MaxValue)
                    {
                        h2.To = DateTime.Now;
                        Update(h2);
                    }
                }
            }

            // The new history row copies the datalogger's expiry, name and battery value at the
            // moment of assignment. It starts now and leaves To at its default.
            HISTORY h = new HISTORY();

            h.From = DateTime.Now;
            h.Expiry = datalogger.Expiry;
            h.FId = fridge.Id;
            h.Name = datalogger.Name;
            h.BatteryValue = datalogger.BatteryValue;

            // If the history insert fails, the method stops before the fridge row or the trace is
            // touched.
            if (!Insert(h)) return false;
            if (!Check()) return false;

            try
            {
                // DId is set before DoHash is called, so the hash written as FHASH is computed
                // after the new datalogger id is stored on the object.
                fridge.DId = datalogger.Id;
                fridge.DoHash(VERSION.Last());

                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                // FDID and FHASH are written in one statement, so the stored hash always arrives
                // with the id it was computed after.
                c.CommandText = "UPDATE FRIDGES SET FDID=@DID,FHASH=@HASH WHERE FID=@ID";
                using (c)
                {
                    if (!c.Parameters.Contains("@ID")) c.Parameters.AddWithValue("@ID", fridge.Id);
                    else c.Parameters["@ID"].Value = fridge.Id;

                    if (!c.Parameters.Contains("@DID")) c.Parameters.AddWithValue("@DID", datalogger.Id);
                    else c.Parameters["@DID"].Value = datalogger.Id;

                    if (!c.Parameters.Contains("@HASH")) c.Parameters.AddWithValue("@HASH", fridge.Hash);
                    else c.Parameters["@HASH"].Value = fridge.Hash;

                    c.Prepare();
                    c.ExecuteNonQuery();
                }
            }
            catch (Exception x)
            {
                // A failure here returns false, but the history changes made above are already in
                // the database.
                Error(name, x);
                return false;
            }
            finally { busy = false; }

            try
            {
                TRACE t = new TRACE();
                // The trace is attributed to the literal "SYSTEM" for both the workstation and the
                // login, not to a user.
                t.WName = "SYSTEM";
                t.ULogin = "SYSTEM";
                t.Action = TRACE.ACTION.INSERT;
                t.What = "Assigned datalogger " + datalogger.Name + " to fridge " + fridge.Name;
                return Insert(t);
            }
            catch(Exception x)
            {
                Error(name,x);
                return false;
            }
        }

        /// <summary>
        /// Stores a new battery value and a freshly computed hash for one datalogger, matched by
        /// DID. It returns true once ExecuteNonQuery completes, whether or not any row matched.
        /// </summary>
        public override bool DataloggerUpdateBattery(DATALOGGER datalogger)
        {
            if (!Check()) return false;

            try
            {
                // DoHash runs before the command is built, so the value sent as DHASH is the one
                // it has just produced.
                datalogger.DoHash(VERSION.Last());

                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "UPDATE DATALOGGERS SET DBATTERYVALUE=@BATTERYVALUE,DHASH=@HASH WHERE DID=@ID";
                using (c)
                {
                    if (!c.Parameters.Contains("@ID")) c.Parameters.AddWithValue("@ID", datalogger.Id);
                    else c.Parameters["@ID"].Value = datalogger.Id;

                    // NaN is written as 0, so a battery value that could not be read reaches the
                    // column as zero rather than as NaN.
                    if (!c.Parameters.Contains("@BATTERYVALUE")) c.Parameters.AddWithValue("@BATTERYVALUE", Double.IsNaN(datalogger.BatteryValue) ? 0 : datalogger.BatteryValue);
                    else c.Parameters["@BATTERYVALUE"].Value = Double.IsNaN(datalogger.BatteryValue) ? 0 : datalogger.BatteryValue;

                    if (!c.Parameters.Contains("@HASH")) c.Parameters.AddWithValue("@HASH", datalogger.Hash);
                    else c.Parameters["@HASH"].Value = datalogger.Hash;

                    c.Prepare();
                    c.ExecuteNonQuery();

                    return true;
                }
            }
            catch (Exception x)
            {
                Error(name, x);
                return false;
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Stores a new expiry and a fresh hash for one datalogger, matched by DID. Like the
        /// battery update, it reports true after the command runs, whatever the number of affected
        /// rows.
        /// </summary>
        public override bool DataloggerUpdateExpiry(DATALOGGER datalogger)
        {
            if (!Check()) return false;

            try
            {
                // As in DataloggerUpdateBattery, the hash is recomputed first so the DHASH
                // parameter carries the value DoHash has just produced.
                datalogger.DoHash(VERSION.Last());

                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "UPDATE DATALOGGERS SET DEXPIRY=@EXPIRY,DHASH=@HASH WHERE DID=@ID";
                using (c)
                {
                    if (!c.Parameters.Contains("@ID")) c.Parameters.AddWithValue("@ID", datalogger.Id);
                    else c.Parameters["@ID"].Value = datalogger.Id;

                    if (!c.Parameters.Contains("@EXPIRY")) c.Parameters.AddWithValue("@EXPIRY", datalogger.Expiry);
                    else c.Parameters["@EXPIRY"].Value = datalogger.Expiry;

                    if (!c.Parameters.Contains("@HASH")) c.Parameters.AddWithValue("@HASH", datalogger.Hash);
                    else c.Parameters["@HASH"].Value = datalogger.Hash;

                    c.Prepare();
                    c.ExecuteNonQuery();

                    return true;
                }
            }
            catch (Exception x)
            {
                Error(name, x);
                return false;
            }
            finally { busy = false; }
        }
        #endregion

        #region Delete
        public override bool Delete(ITEM i)
        {
            if (!Check()) return false;
            if (i is null) return false;
            try
            {
                LastDBError = null;

                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                using (c)
                {
                    // Type patterns are tested from top to bottom, so an object that matches more
                    // than one listed type takes the first case that fits. Some tables share a key
                    // column name: COMMANDS and CONFIGURATIONS both use CID, and PERMISSIONS and
                    // PROFILES both use PID.
                    switch (i)
                    {
                        case STATUS status:
                            c.CommandText = "DELETE FROM STATUS WHERE SID=@ID";
                            break;
                        case RECEIVED_NODE received_node:
                            c.CommandText = "DELETE FROM RECEIVED_NODES WHERE RNID=@ID";
                            break;
                        case LICENSE license:
                            c.CommandText = "DELETE FROM LICENSES WHERE LID=@ID";
                            break;
                        case COMMAND command:
                            c.CommandText = "DELETE FROM COMMANDS WHERE CID=@ID";
                            break;
                        case CONFIGURATION configuration:
                            c.CommandText = "DELETE FROM CONFIGURATIONS WHERE CID=@ID";
                            break;
                        case ALARM_GROUP alarm_group:
                            c.CommandText = "DELETE FROM ALARM_GROUPS WHERE AGID=@ID";
                            break;
                        case ALARM_GROUP_USER alarm_group_user:
                            c.CommandText = "DELETE FROM ALARM_GROUP_USERS WHERE AGUID=@ID";
                            break;
                        case ALARM_USER alarm_user:
                            c.CommandText = "DELETE FROM ALARM_USERS WHERE AUID=@ID";
                            break;
                        case ALARM_SHIFT alarm_shift:
                            c.CommandText = "DELETE FROM ALARM_SHIFTS WHERE ASID=@ID";
                            break;
                        case ALARM_MUSK alarm_musk:
                            c.CommandText = "DELETE FROM ALARM_MUSKS WHERE AMID=@ID";
                            break;
                        case GATEWAY gateway:
                            c.CommandText = "DELETE FROM GATEWAYS WHERE GID=@ID";
                            break;
                        case NODE node:
                            c.CommandText = "DELETE FROM NODES WHERE NID=@ID";
                            break;
                        case WORKSTATION workstation:
                            c.CommandText = "DELETE FROM WORKSTATIONS WHERE WID=@ID";
                            break;
                        case PERMISSION permission:
                            c.CommandText = "DELETE FROM PERMISSIONS WHERE PID=@ID";
                            break;
                        case USER user:
                            c.CommandText = "DELETE FROM USERS WHERE UID=@ID";
                            break;
                        case PROFILE profile:
                            c.CommandText = "DELETE FROM PROFILES WHERE PID=@ID";
                            break;
                        case TRACE trace:
                            c.CommandText = "DELETE FROM TRACES WHERE TID=@ID";
                            break;
                        case EVENT event_msg:
                            c.CommandText = "DELETE FROM EVENTS WHERE EID=@ID";
                            break;
                        case BRANCH branch:
                            c.CommandText = "DELETE FROM BRANCHES WHERE BID=@ID";
                            break;
                        case FRIDGE fridge:
                            c.CommandText = "DELETE FROM FRIDGES WHERE FID=@ID";
                            break;
                        case DATALOGGER datalogger:
                            c.CommandText = "DELETE FROM DATALOGGERS WHERE DID=@ID";
                            break;
                        case HISTORY history:
                            c.CommandText = "DELETE FROM HISTORY WHERE HID=@ID";
                            break;
                        case ERROR error:
                            c.CommandText = "DELETE FROM ERRORS WHERE EID=@ID";
                            break;
                        case FRIDGEPROFILE fridgeprofile:
                            c.CommandText = "DELETE FROM FRIDGEPROFILES WHERE FPID=@ID";
                            break;
                        case RECORDING recording:
                            c.CommandText = "DELETE FROM RECORDINGS WHERE RID=@ID";
                            break;
                        case JOB job:
                            c.CommandText = "DELETE FROM JOBS WHERE JID=@ID";
                            break;
                    }

                    if (!c.Parameters.Contains("@ID")) c.Parameters.AddWithValue("@ID", i.Id);
                    else c.Parameters["@ID"].Value = i.Id;

                    c.Prepare();

                    // ExecuteNonQuery returns the number of affected rows. For example, 1 gives
                    // true, while 0 (no such id) gives false.
                    return c.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception x)
            {
                Error(name, x);
                return false;
            }
            finally { busy = false; }
        }
        #endregion

        #region DeletedName
        /// <summary>
        /// Finds a name of the form base plus "{j}" that no row of the item's table uses yet,
        /// trying j = 1, 2, 3 and so on. It returns the first free candidate. The base is the
        /// trimmed name, login or unique id, or the text of a group or user id for the two alarm
        /// link types. Types with no base, such as STATUS and ALARM_MUSK, and any type not listed,
        /// return an empty string.
        /// </summary>
        public override string DeletedName(ITEM i)
        {
            string ret = string.Empty;
            if (!Check()) return ret;
            try
            {
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                using (c)
                {
                    // The loop has no upper bound and ends only by returning a free name,
                    // returning empty, or throwing. For example, if "Cold{1}" and "Cold{2}" exist
                    // in FRIDGES, the third pass returns "Cold{3}".
                    for (int j = 1; ; j++)
                    {
                        // newName is rebuilt from the item on every pass, so each candidate
                        // carries a single suffix rather than one suffix added to another.
                        string newName = string.Empty;
                        string suffix = "{" + j.ToString() + "}";

                        switch (i)
                        {
                            // STATUS sets a query but no base name, so the empty-name check below
                            // returns an empty string before that query is ever run.
                            case STATUS status:
                                c.CommandText = "SELECT * FROM STATUS WHERE SUNIQUE=@NAME";
                                break;
                            case ALARM_GROUP alarm_group:
                                newName = alarm_group.Name.Trim();
                                c.CommandText = "SELECT * FROM ALARM_GROUPS WHERE AGNAME=@NAME";
                                break;
                            case ALARM_GROUP_USER alarm_group_user:
                                // Alarm group users and alarm shifts are matched by id, not by a
                                // name. The id's text form plus a suffix is compared against the
                                // id column read as text.
                                newName = alarm_group_user.GId.ToString();
                                c.CommandText = "SELECT * FROM ALARM_GROUP_USERS WHERE CAST(AGUAGID AS CHAR)=@NAME";
                                break;
                            case ALARM_USER alarm_user:
                                newName = alarm_user.Name.Trim();
                                c.CommandText = "SELECT * FROM ALARM_USERS WHERE AUNAME=@NAME";
                                break;
                            case ALARM_SHIFT alarm_shift:
                                newName = alarm_shift.AUId.ToString();
                                c.CommandText = "SELECT * FROM ALARM_SHIFTS WHERE CAST(ASAUID AS CHAR)=@NAME";
                                break;
                            case ALARM_MUSK alarm_musk:
                                break;
                            case GATEWAY gateway:
                                newName = gateway.Name.Trim();
                                c.CommandText = "SELECT * FROM GATEWAYS WHERE GNAME=@NAME";
                                break;
                            case NODE node:
                                newName = node.UId.Trim();
                                c.CommandText = "SELECT * FROM NODES WHERE NUID=@NAME";
                                break;
                            case PROFILE profile:
                                newName = profile.Name.Trim();
                                c.CommandText = "SELECT * FROM PROFILES WHERE PNAME=@NAME";
                                break;
                            case USER user:
                                newName = user.Login.Trim();
                                c.CommandText = "SELECT * FROM USERS WHERE ULOGIN=@NAME";
                                break;
                            case WORKSTATION workstation:
                                newName = workstation.Name.Trim();
                                c.CommandText = "SELECT * FROM WORKSTATIONS WHERE WNAME=@NAME";
                                break;
                            case BRANCH branch:
                                newName = branch.Name.Trim();
                                c.CommandText = "SELECT * FROM BRANCHES WHERE BNAME=@NAME";
                                break;
                            case FRIDGE fridge:
                                newName = fridge.Name.Trim();
                                c.CommandText = "SELECT * FROM FRIDGES WHERE FNAME=@NAME";
                                break;
                        }

                        // An empty base means there is nothing to suffix, so the method returns
                        // empty. This also covers a name made only of spaces, since it is empty
                        // after Trim.
                        if (newName.Equals(String.Empty)) return string.Empty;
                        // The base is cut so that base plus suffix is exactly 64 characters. For
                        // example, a 62-character name with suffix "{1}" gives 62 + 3 = 65, which
                        // is 64 or more. The name is cut to 61 characters, and the result is 64
                        // long. A 61-character name also meets the test, but it is cut to its own
                        // length and stays unchanged.
                        if (newName.Length + suffix.Length >= 64)
                        {
                            newName = newName.Trim().Substring(0, 64 - suffix.Length);
                        }
                        newName += suffix;

                        // The command object is reused across passes. From the second pass on,
                        // @NAME already exists and only its value is replaced before Prepare runs
                        // again.
                        if (!c.Parameters.Contains("@NAME")) c.Parameters.AddWithValue("@NAME", newName);
                        else c.Parameters["@NAME"].Value = newName;

                        c.Prepare();
                        using (DbDataReader r = c.ExecuteReader())
                        {
                            // Any row means the candidate is taken, and the loop goes on to the
                            // next j. No rows means the candidate is free, and it is returned.
                            if (!r.HasRows)
                            {
                                r.Close();
                                return newName;
                            }
                        }
                    }
                }
            }
            catch (Exception x) { Error(ret, x); }
            finally { busy = false; }

            return ret;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Releases the connection and sets the field to null. A second call finds null and does
        /// nothing.
        /// </summary>
        public override void dispose()
        {
            if (Object.ReferenceEquals(null, connection) == false)
            {
                connection.Dispose();
                connection = null;
            }
        }
        #endregion

        #region Errors
        /// <summary>
        /// Returns the error rows recorded for one fridge, newest first by EWHEN. It returns an
        /// empty list when there is no connection, no fridge, no rows or a failure. Rows that fail
        /// to convert are left out, and the others are kept.
        /// </summary>
        public override BindingList<ERROR> Errors(FRIDGE f)
        {
            BindingList<ERROR> ret = new BindingList<ERROR>();
            if (!Check()) return ret;
            if (f == null) return ret;

            try
            {
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "SELECT * FROM ERRORS WHERE EFID=@FID ORDER BY EWHEN DESC";
                using (c)
                {
                    if (!c.Parameters.Contains("@FID")) c.Parameters.AddWithValue("@FID", f.Id);
                    else c.Parameters["@FID"].Value = f.Id;

                    c.Prepare();

                    using (DbDataReader r = c.ExecuteReader())
                    {
                        if (!r.HasRows)
                        {
                            r.Close();
                            return ret;
                        }

                        while (r.Read())
                        {
                            try
                            {
                                ERROR error = ERROR.Get(r);
                                if (error != null) ret.Add(error);
                            }
                            catch (Exception x)
                            {
                                Error(name, x);
                            }
                        }

                        r.Close();
                    }
                }
            }
            catch (Exception x) { Error(name, x); }
            finally { busy = false; }
            return ret;
        }
        #endregion

        #region Fridge
        /// <summary>
        /// Loads one fridge by FID. It returns null if there is no connection, no row, or
        /// FRIDGE.Get throws; in the last case the error is reported first.
        /// </summary>
        public override FRIDGE Fridge(int fid)
        {
            if (!Check()) return null;

            try
            {
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "select * from FRIDGES where FID=@ID";
                using (c)
                {
                    if (!c.Parameters.Contains("@ID")) c.Parameters.AddWithValue("@ID", fid);
                    else c.Parameters["@ID"].Value = fid;

                    c.Prepare();

                    using (DbDataReader r = c.ExecuteReader())
                    {
                        // HasRows and Read are combined, so the object is built only from the
                        // first row. Any further rows with the same FID are ignored.
                        if (!r.HasRows || !r.Read())
                        {
                            r.Close();
                            return null;
                        }

                        FRIDGE f = null ;

                        try
                        {
                            f = FRIDGE.Get(r);
                        }
                        catch (Exception x)
                        {
                            Error(name, x);
                        }

                        r.Close();
                        return f;
                    }
                }
            }
            catch (Exception x) { Error(name, x); return null; }
            finally { busy = false; }
        }

        /// <summary>
        /// Returns the profiles linked to a fridge through FRIDGEPROFILES. Each joined row carries
        /// both the link and the PROFILES columns, and PROFILE.Get builds the profile from that
        /// combined row. The list is empty when no link exists.
        /// </summary>
        public override BindingList<PROFILE> FridgeProfiles(FRIDGE f)
        {
            BindingList<PROFILE> ret = new BindingList<PROFILE>();
            if (!Check()) return ret;
            if (f == null) return ret;

            try
            {
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "select * from FRIDGEPROFILES join PROFILES on FPPID=PID where FPFID=@FID";
                using (c)
                {
                    if (!c.Parameters.Contains("@FID")) c.Parameters.AddWithValue("@FID", f.Id);
                    else c.Parameters["@FID"].Value = f.Id;

                    c.Prepare();

                    using (DbDataReader r = c.ExecuteReader())
                    {
                        if (!r.HasRows)
                        {
                            r.Close();
                            return ret;
                        }

                        while (r.Read())
                        {
                            try
                            {
                                PROFILE p = PROFILE.Get(r);
                                if (p != null) ret.Add(p);
                            }
                            catch (Exception x)
                            {
                                Error(name, x);
                            }
                        }

                        r.Close();
                    }
                }
            }
            catch (Exception x) { Error(name, x); }
            finally { busy = false; }

            return ret;
        }

        public override BindingList<FRIDGE> Fridges()
        {
            BindingList<FRIDGE> ret = new BindingList<FRIDGE>();
            if (!Check()) return ret;

            try
            {
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "SELECT * FROM FRIDGES WHERE FDELETED=@DELETED ORDER BY FNAME";
                using (c)
                {
                    if (!c.Parameters.Contains("@DELETED")) c.Parameters.AddWithValue("@DELETED", false);
                    else c.Parameters["@DELETED"].Value=false;

                    c.Prepare();

                    using (DbDataReader r = c.ExecuteReader())
                    {
                        if (!r.HasRows)
                        {
                            r.Close();
                            return ret;
                        }

                        while (r.Read())
                        {
                            try
                            {
                                FRIDGE f = FRIDGE.Get(r);
                                if (f != null) ret.Add(f);
                            }
                            catch (Exception x)
                            {
                                Error(name, x);
                            }
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception x) { Error(name, x); }
            finally { busy = false; }

            return ret;
        }

        /// <summary>
        /// Returns the fridges of one branch, sorted by name. With hidden true (the default),
        /// deleted fridges are included because the query has no FDELETED filter. With hidden
        /// false, only fridges whose FDELETED is false are returned.
        /// </summary>
        public override BindingList<FRIDGE> Fridges(BRANCH b, bool hidden = true)
        {
            BindingList<FRIDGE> ret = new BindingList<FRIDGE>();
            if (!Check()) return ret;

            try
            {
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = hidden ? "SELECT * FROM FRIDGES WHERE FBID=@BID ORDER BY FNAME" : "SELECT * FROM FRIDGES WHERE FDELETED=@DELETED AND FBID=@BID ORDER BY FNAME";
                using (c)
                {
                    // @DELETED is bound only for the query text that uses it, so the hidden form
                    // carries just @BID.
                    if (!hidden)
                    {
                        if (!c.Parameters.Contains("@DELETED")) c.Parameters.AddWithValue("@DELETED", false);
                        else c.Parameters["@DELETED"].Value = false;
                    }

                    // A null branch makes b.Id throw inside the try block, so the error is
                    // reported and an empty list is returned.
                    if (!c.Parameters.Contains("@BID")) c.Parameters.AddWithValue("@BID", b.Id);
                    else c.Parameters["@BID"].Value = b.Id;

                    c.Prepare();

                    using (DbDataReader r = c.ExecuteReader())
                    {
                        if (!r.HasRows)
                        {
                            r.Close();
                            return ret;
                        }

                        while (r.Read())
                        {
                            try
                            {
                                FRIDGE f = FRIDGE.Get(r);
                                if (f != null) ret.Add(f);
                            }
                            catch (Exception x)
                            {
                                Error(name, x);
                            }
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception x) { Error(name, x); }
            finally { busy = false; }

            return ret;
        }
        #endregion

        #region Licence
        /// <summary>
        /// Returns one license for the given MAC, or null. Rows come in ascending LWHEN order, so
        /// the result is the earliest-dated row that LICENSE.Get converts to a non-null object.
        /// Rows that throw during conversion are reported and skipped.
        /// </summary>
        public override LICENSE Licence(string mac)
        {
            if (!Check()) return null;

            try
            {
                busy = true;
                MySqlCommand c = new MySqlCommand();
                c.Connection = connection;
                c.CommandText = "SELECT * FROM LICENSES WHERE LMAC=@MAC ORDER BY LWHEN";
                using (c)
                {
                    if (!c.Parameters.Contains("@MAC")) c.Parameters.AddWithValue("@MAC", mac);
                    else c.Parameters["@MAC"].Value = mac;

                    c.Prepare();

                    using (DbDataReader r = c.ExecuteReader())
                    {
                        if (!r.HasRows)
                        {
                            r.Close();
                            return null;
                        }

                        while (r.Read())
                        {
                            try
                            {
                                LICENSE l = LICENSE.Get(r);
                                if (l != null)
                                {
                                    r.Close();
                                    return l;
                                }
                            }
                            catch (Exception x)
                            {
                                Error(name, x);
                            }
                        }
                        r.Close();
                    }
                }
            }
            catch (Exception x) { Error(name, x); }
            finally { busy = false; }

            // This is reached when every row failed to convert or the command threw, and both give
            // the same null as a MAC with no license.
            return null;
        }
        #endregion
    }
}
