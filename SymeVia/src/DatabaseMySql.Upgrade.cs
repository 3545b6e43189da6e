/*
 * Brings a MySQL database from its last recorded version up to the newest version the software
 * knows, and also updates datalogger rows and replaces user permissions. UpgradeDatabase reads the
 * last VERSION, walks forward one version at a time with VERSION.Next, and runs each step's
 * embedded SQL through TablesUpdate. It then calls RehashRecords and inserts the reached VERSION.
 * Rehash and RehashRecords read tables in ascending-id pages of 1000 through ItemsFromIdLimited,
 * with ItemsCount and Progress turning the work into percentages. Messages go to the OnLog event
 * and, when one is given, to the progress interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Data.Common;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {

        #region Members

        /// <summary>
        /// Returns last database version 
        /// </summary>
        /// <returns></returns>
        VERSION LastDatabaseVersion()
        {
            // The last element of Versions is taken as the current database version.
            VERSION v;
            // A database with no version rows is treated as V_1, so an empty Versions list still
            // gives a start point for the upgrade walk.
            if (Versions.Count <= 0)
            {
                v = new VERSION();
                v.Name = VERSION.VERSIONS.V_1.ToString();
            }
            else
                v = Versions[Versions.Count - 1];
            return v;

        }

        /// <summary>
        /// Checks if database update is requiored
        /// </summary>
        /// <returns>True if required</returns>
        public override bool UpgradeDatabaseRequired()
        {
            // Compares version enum values: true when the stored version comes before
            // VERSION.Last(), false when it is equal or later.
            return (LastDatabaseVersion().Versions < VERSION.Last());
        }

        /// <summary>
        /// Logs upgrading
        /// </summary>
        void UpgradeDatabaseLog(DatabaseUpgradeProgressInterface dup,string s)
        {
            // The log event is always raised; the progress interface is optional here, since null
            // is checked.
            OnLog(new LogArgs(s));
            if (dup!=null)
                dup.Log(s);
        }

        /// <summary>
        /// Returns progress
        /// </summary>
        /// <param name="n">actual</param>
        /// <param name="t">total</param>
        /// <returns>percent</returns>
        int Progress(int n,int t)
        {
            // An empty table (t == 0) reports 100 without dividing by zero, and n above t is
            // capped at 100. Example: n = 250, t = 1000 gives 25000 / 1000 = 25.
            if (t == 0 || n>t) return 100;
            return ((100 * n) / t);
        }

        /// <summary>
        /// Returns id name in table
        /// </summary>
        /// <param name="t">type</param>
        /// <returns>name</returns>
        string IdName(Type t)
        {
            // Maps each item type to its primary-key column, used for filtering and ordering in
            // ItemsFromIdLimited. Types are matched exactly, so a subclass does not match its
            // base. Some types share a column name because each lives in its own table. Any other
            // type returns an empty string.
            if (t == typeof(ALARM_GROUP_USER)) return "AGUID";
            if (t == typeof(ALARM_GROUP)) return "AGID";
            if (t == typeof(ALARM_MUSK)) return "AMID";
            if (t == typeof(ALARM_SHIFT)) return "ASID";
            if (t == typeof(ALARM_USER)) return "AUID";
            if (t == typeof(BRANCH)) return "BID";
            if (t == typeof(COMMAND)) return "CID";
            if (t == typeof(CONFIGURATION)) return "CID";
            if (t == typeof(DATALOGGER)) return "DID";
            if (t == typeof(ERROR)) return "EID";
            if (t == typeof(EVENT)) return "EID";
            if (t == typeof(FRIDGEPROFILE)) return "FPID";
            if (t == typeof(FRIDGE)) return "FID";
            if (t == typeof(GATEWAY)) return "GID";
            if (t == typeof(HISTORY)) return "HID";
            if (t == typeof(JOB)) return "JID";
            if (t == typeof(LICENSE)) return "LID";
            if (t == typeof(NODE)) return "NID";
            if (t == typeof(PERMISSION)) return "PID";
            if (t == typeof(PROFILE)) return "PID";
            if (t == typeof(RECEIVED_NODE)) return "RNID";
            if (t == typeof(RECORDING)) return "RID";
            if (t == typeof(STATUS)) return "SID";
            if (t == typeof(TRACE)) return "TID";
            if (t == typeof(USER)) return "UID";
            if (t == typeof(VERSION)) return "VID";
            if (t == typeof(WORKSTATION)) return "WID";
            return string.Empty;

        }

        /// <summary>
        /// Returns number of items
        /// </summary>
        /// <param name="t">type</param>
        /// <returns></returns>
        int ItemsCount(Type t)
        {
            // When Check() fails, 0 is returned, and Progress then treats the table as complete.
            if (!Check()) return 0;

            try
            {
                using (var cmd = new MySqlCommand())
                {
                    cmd.Connection = connection;
                    // The table name is concatenated because identifiers cannot be SQL parameters.
                    cmd.CommandText = "select count(*) from " + TableName(t);
                    // MySQL COUNT(*) is a 64-bit value, so the boxed result is unboxed as long
                    // before narrowing. A direct (int) unbox of a boxed long throws
                    // InvalidCastException.
                    return (int)(long)cmd.ExecuteScalar();
                }

            }
            catch (Exception ex)
            {
                // Errors are reported and 0 is returned instead of rethrowing.
                Error(name, ex);
            }
            return 0;
        }

        /// <summary>
        /// Returns recordings
        /// </summary>
        /// <param name="t">type</param>
        /// <param name="id">ir</param>
        /// <returns></returns>
        BindingList<ITEM> ItemsFromIdLimited(Type t,int id,int limit)
        {   
            // The list is created before Check() so every exit returns a list, possibly empty, and
            // never null.
            BindingList<ITEM> items = new BindingList<ITEM>();
            if (!Check()) return items;

            try
            {
                using (var cmd = new MySqlCommand())
                {
                    cmd.Connection = connection;
                    // Keyset paging: up to limit rows whose id is strictly greater than id, in
                    // ascending id order. A caller passes the largest id it has seen to get the
                    // next page. Only the id is a parameter; table and column names are
                    // concatenated.
                    cmd.CommandText = "select * from " + TableName(t) + " where " + IdName(t)+ ">@ID ORDER BY " + IdName(t) + " limit " + limit.ToString();
                    if (!cmd.Parameters.Contains("@ID"))
                        cmd.Parameters.AddWithValue("@ID", id);
                    else
                        cmd.Parameters["@ID"].Value = id;
                    cmd.Prepare();
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        // An empty result returns an empty list, which ends the paging loops in
                        // Rehash and RehashRecords.
                        if (!reader.HasRows)
                        {
                            reader.Close();
                            return items;
                        }
                        while (reader.Read())
                        {
                            try
                            {
                                // Each row is read by the static Get of t, as Items does.
                                ITEM x = (ITEM)t.GetMethod("Get").Invoke(null, new object[] { reader });
                                // A row whose Get returns null or throws is left out, so a page
                                // can be shorter than limit. If every row of a page fails, the
                                // page comes back empty and callers stop paging at that point.
                                if (x != null)
                                    items.Add(x);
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
            catch (Exception ex)
            {
                Error(name, ex);
            }
            return items;
        }



        /// <summary>
        /// Rehashing
        /// </summary>
        /// <param name="T">TYpe to update</param>
        /// <param name="dup">Upgrading progress</param>
        /// <param name="to">Version to calculate hash</param>
        /// <param name="onlyValid">Update only valid items</param>
        /// <param name="validVersion">Valid using version</param>
        public override void Rehash(Type T,DatabaseUpgradeProgressInterface dup,VERSION.VERSIONS to,bool onlyValid,VERSION.VERSIONS validVersion)
        {
            try
            {
                // Example header: " all to V_2" when onlyValid is false, or " only valid in V_1 to
                // V_2" when it is true.
                UpgradeDatabaseLog(dup,"\tUpgrading hashes" + (!onlyValid ? " all" : " only valid in " + validVersion.ToString()) + " to " + to.ToString());
                UpgradeDatabaseLog(dup, "\t\tTable:" + TableName(T));
                int n = 0;
                int total = ItemsCount(T);
                UpgradeDatabaseLog(dup, "\t\t\t" + total.ToString() + " records found");
                // Starting below zero means the first page includes every id from 0 upward.
                int iLast = -1;
                int iBad = 0;
                // ok is reassigned only when onlyValid is set, so with onlyValid false it stays
                // true and every item is updated.
                bool ok = true;
                // Pages of 1000 are fetched past iLast until an empty page comes back. Example:
                // ids 1 to 2500 give pages 1–1000, 1001–2000 and 2001–2500, then an empty page
                // ends the loop.
                for (BindingList<ITEM> items = ItemsFromIdLimited(T, iLast, 1000); items.Count > 0; items = ItemsFromIdLimited(T, iLast, 1000))
                {
                    foreach (ITEM item in items)
                    {
                        if (onlyValid)
                            ok = item.IsValid(validVersion);
                        if (ok)
                        {
                            // Writes the item back through Update with the target version to.
                            Update(item, to);
                            n++;
                        }
                        if (!ok)
                            iBad++;
                        // Only updated items count toward n, so skipped invalid items keep the
                        // percentage below 100.
                        dup.CurrentProgress(Progress(n,total));
                        // iLast moves past every item, valid or not, so the next page never
                        // returns the same rows again.
                        if (item.Id > iLast)
                            iLast = item.Id;
                    }
                }
                UpgradeDatabaseLog(dup, "\t\t\t" + n.ToString() + " updated records");
                if (onlyValid)
                    UpgradeDatabaseLog(dup, "\t\t\t" + iBad.ToString() + " records were not valid");
            }
            catch (Exception ex)
            {
               // An exception ends this table's pass; it is logged, not rethrown.
               UpgradeDatabaseLog(dup, "\t\tException:" + ex.Message);
            }

        }

        /// <summary>
        /// Updates hashes
        /// </summary>
        void RehashRecords(DatabaseUpgradeProgressInterface dup,VERSION from,VERSION to,bool invalid=false)
        {
            UpgradeDatabaseLog(dup, "\tUpgrading hashes" + (invalid?" all":string.Empty) + " from " + from.Versions.ToString() + " to " + to.Versions.ToString());
            // Finds every ITEM subclass in ITEM's assembly by reflection, so a new item type takes
            // part without being listed here.
            IEnumerable<Type> types = typeof(ITEM).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(ITEM)));
            foreach (Type T in types)
            {
                try
                {
                    // Only a V_1 start version leads to rehashing, and then only for PROFILE and
                    // FRIDGE. With any other start version every type is skipped and only the
                    // header is logged.
                    switch (from.Versions)
                    {
                        case VERSION.VERSIONS.V_1:
                            if (T != typeof(PROFILE) && T != typeof(FRIDGE)) {//this versions change TSHash length
                                continue;
                                }
                            break;
                        default:
                            continue;
                    }
                    UpgradeDatabaseLog(dup, "\t\tTable:" + TableName(T));
                    int n = 0;
                    int total = ItemsCount(T);
                    UpgradeDatabaseLog(dup, "\t\t\t" + total.ToString() + " records found");
                    int iLast = -1;
                    // Same ascending-id paging of 1000 rows as in Rehash, ending on the first
                    // empty page.
                    for (BindingList<ITEM> items = ItemsFromIdLimited(T, iLast, 1000); items.Count > 0; items = ItemsFromIdLimited(T, iLast, 1000))
                    {
                        foreach (ITEM item in items)
                        {
                            // With invalid set, every record is rewritten; otherwise only those
                            // that IsValid accepts under the start version.
                            if (invalid || item.IsValid(from.Versions))
                            {
                                Update(item, to.Versions);
                                n++;
                            }
                            dup.CurrentProgress(Progress(n, total));
                            // Advancing past every item, updated or not, keeps later pages from
                            // returning the same rows again.
                            if (item.Id > iLast)
                                iLast = item.Id;
                        }
                    }
                    UpgradeDatabaseLog(dup, "\t\t\t" + n.ToString() + " updated records");
                }
                catch(Exception ex)
                {
                    // A failure on one type is logged and the loop goes on with the next type.
                    UpgradeDatabaseLog(dup, "\t\tException:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Table structures update
        /// </summary>
        /// <returns>True if ok</returns>
        bool TablesUpdate(DatabaseUpgradeProgressInterface dup,VERSION from,VERSION to)
        {
            try
            {
                UpgradeDatabaseLog(dup, "\tUpgrading structures from " + from.Versions.ToString() + " to " + to.Versions.ToString());
                // Each call runs the script or scripts for one step, chosen by the start version.
                // A version with no case here runs nothing and returns true.
                switch (from.Versions)
                {
                    case VERSION.VERSIONS.V_3:
                        using (var cmd = new MySqlCommand())
                        {
                            cmd.Connection = connection;
                            var assembly = Assembly.GetExecutingAssembly();
                            string res = string.Empty; 
                            try
                            {
                                // The embedded script is read whole and sent in one
                                // ExecuteNonQuery, so a script may hold several statements. If the
                                // resource is missing, the null stream makes StreamReader throw,
                                // which is logged and returns false.
                                using (TextReader tr = new StreamReader(assembly.GetManifestResourceStream("SymeVia.Library.Database.MySql.DatabaseUpgrade_V3_V4.sql")))
                                {
                                    res = tr.ReadToEnd();
                                }
                                cmd.CommandText = res;
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception exc)
                            {
                                UpgradeDatabaseLog(dup, exc.Message);
                                return false;
                            }
                        }
                        break;
                    case VERSION.VERSIONS.V_2:
                        using (var cmd = new MySqlCommand())
                        {
                            cmd.Connection = connection;
                            var assembly = Assembly.GetExecutingAssembly();
                            string res = string.Empty;
                            try
                            {
                                using (TextReader tr = new StreamReader(assembly.GetManifestResourceStream("SymeVia.Library.Database.MySql.DatabaseUpgrade_V2_V3.sql")))
                                {
                                    res = tr.ReadToEnd();
                                }
                                cmd.CommandText = res;
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception exc)
                            {
                                UpgradeDatabaseLog(dup, exc.Message);
                                return false;
                            }
                        }
                        break;
                    case VERSION.VERSIONS.V_1:
                        using (var cmd = new MySqlCommand())
                        {
                            cmd.Connection = connection;
                            var assembly = Assembly.GetExecutingAssembly();
                            string res = string.Empty;
                            try
                            {
                                // The V_1 step is split into two scripts; a failure of the first
                                // ends the step with false.
                                using (TextReader tr = new StreamReader(assembly.GetManifestResourceStream("SymeVia.Library.Database.MySql.DatabaseUpgrade_V1_V2_1.sql")))
                                {
                                    res = tr.ReadToEnd();
                                }
                                cmd.CommandText = res;
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception exc)
                            {
                                UpgradeDatabaseLog(dup, exc.Message);
                                return false;
                            }
                            try
                            {
                                // Any exception from this second V_1 script is swallowed, so the
                                // step still returns true when it fails.
                                using (TextReader tr = new StreamReader(assembly.GetManifestResourceStream("SymeVia.Library.Database.MySql.DatabaseUpgrade_V1_V2_2.sql")))
                                {
                                    res = tr.ReadToEnd();
                                }
                                cmd.CommandText = res;
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception )
                            {
                            }
                        }
                        break;

                }

            }
            catch (Exception ex)
            {
               // Catches failures outside the per-script handlers, such as building the log text,
               // and reports the step as failed.
               UpgradeDatabaseLog(dup, "Exception:" + ex.Message);
               return false;
            }
            return true;
        }

        /// <summary>
        /// Updates database
        /// </summary>
       public override bool UpgradeDatabase(DatabaseUpgradeProgressInterface dup)
        {
            UpgradeDatabaseLog(dup,"Upgrade database started");
            try
            {
                // Logs the newest version the software knows, next to the stored start version
                // logged below.
                UpgradeDatabaseLog(dup, "Current software database version is:" + VERSION.Last().ToString());
                VERSION from = LastDatabaseVersion();
                UpgradeDatabaseLog(dup, "Start database version is:" + from.Versions.ToString());
                VERSION to;
                // A single VERSION object is renamed on each pass and, after the loop, is the
                // version inserted.
                to = new VERSION();
                VERSION current = LastDatabaseVersion();
                for (; ;)
                {
                    // Names the step's target as the version after current. Example: stored V_2
                    // runs the V_2→V_3 script, then V_3→V_4, for as long as Next gives a different
                    // name.
                    to.Name = VERSION.Next(current.Versions).ToString();
                    // The loop ends when Next returns current's own name, meaning no later version
                    // exists.
                    if (current != null && current.Name.Equals(to.Name) )
                    {
                        break;
                    }
                    // A failed script stops the upgrade before later steps, the rehash and
                    // recording the new version, so the database keeps its old version.
                    if (!TablesUpdate(dup, current, to)) return false;
                    // Moves current forward by name so the next pass chooses the following step's
                    // script.
                    current.Name = to.Name;
                }
                
                // Rehashing runs only after every structure step has succeeded.
                RehashRecords(dup,from, to);
                UpgradeDatabaseLog(dup,"Adding updated version");
                // Records the reached version as a new VERSION row.
                Insert(to);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends the upgrade with false, and no new version row is inserted.
                UpgradeDatabaseLog(dup, ex.Message);
                return false;
            }
        }

        #endregion

        #region Datalogger

        /// <summary>
        /// Updates datalogger
        /// </summary>
        /// <param name="fridge">Fridge fo datalogger</param>
        /// <param name="datalogger">Datalogger</param>
        /// <returns>True on success</returns>
        public override bool UpdateDatalogger(FRIDGE fridge, DATALOGGER datalogger)
        {
            if (!Check()) return false;

            DATALOGGER old = null;
            try
            {
                // busy is set only around the lookup query and cleared in finally, even when the
                // query throws.
                busy = true;
                using (var cmd = new MySqlCommand())
                {
                    cmd.Connection = connection;
                    // The datalogger is looked up by name, and only the first matching row is
                    // read.
                    cmd.CommandText = "select * from DATALOGGERS where DNAME=@NAME";
                    if (!cmd.Parameters.Contains("@NAME"))
                        cmd.Parameters.AddWithValue("@NAME", datalogger.Name);
                    else
                        cmd.Parameters["@NAME"].Value = datalogger.Name;
                    cmd.Prepare();
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            try
                            {
                                if (reader.Read())
                                {
                                    old = DATALOGGER.Get(reader);
                                }
                            }
                            catch (Exception ex)
                            {
                                Error(name, ex);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error(name, ex);
                return false;
            }
            finally
            {
                busy = false;
            }

            // Not found: the datalogger is inserted, a TRACE row is written under workstation
            // GATEWAY and login SYSTEM, and it is linked to the fridge when one is given.
            if (old == null)
            {
                //does not exists insert
                if (!Insert(datalogger))
                    return false;
                TRACE trace = new TRACE();
                trace.WName = "GATEWAY";
                trace.ULogin = "SYSTEM";
                trace.Action = TRACE.ACTION.INSERT;
                trace.What = "Added datalogger " + datalogger.Name;
                Insert(trace);
                if (fridge!=null)
                {
                    if (!DataloggerToFridge(fridge, datalogger))
                        return false;
                }
                return true;
            }
            else
            {
                // A battery change of more than 0.15 rewrites only the battery and returns. Any
                // expiry or fridge change in the same call is not applied. Example: old 3.00 and
                // new 3.10 differ by 0.10, too little; new 3.20 differs by 0.20 and is written.
                if (Math.Abs(datalogger.BatteryValue - old.BatteryValue) > 0.15)
                {
                    old.BatteryValue = datalogger.BatteryValue;
                    if (!DataloggerUpdateBattery(old))
                        return false;
                    return true;
                }
                else
                {
                    // The fridge counts as changed when its DId differs from the stored
                    // datalogger's id.
                    bool fridgeChange = (fridge != null && fridge.DId != old.Id) || datalogger.Expiry != old.Expiry;
                    // An expiry change is handled before the fridge link, and the method returns
                    // right after it.
                    if (datalogger.Expiry != old.Expiry)
                    {
                        old.Expiry = datalogger.Expiry;
                        if (!DataloggerUpdateExpiry(old))
                            return false;
                        return true;
                    }

                    // Reached only when expiry is unchanged, so here fridgeChange means a fridge
                    // link difference alone.
                    if (fridgeChange)
                    {
                        // old is passed because it carries the id read from the database.
                        if (!DataloggerToFridge(fridge, old))
                            return false;
                        return true;
                    }

                    // false here means nothing changed that needed writing, not only that an error
                    // occurred.
                    return false;
                }
            }

        }
        #endregion

        #region Permissions
        /// <summary>
        /// Sets user permissions
        /// </summary>
        /// <param name="user">User to set</param>
        /// <param name="Permissions">Binding list of available permissions</param>
        /// <returns>True on success</returns>
        public override bool UpdatePermissions(USER user, BindingList<PERMISSION> Permissions)
        {
            if (!Check()) return false;
            //first delete user permissions
            try
            {
                busy = true;
                using (var cmd = new MySqlCommand())
                {
                    cmd.Connection = connection;
                    // Every existing permission of the user is removed first, so the passed list
                    // replaces them in full.
                    cmd.CommandText = "delete from PERMISSIONS where PUID=@UID";
                    if (!cmd.Parameters.Contains("@UID"))
                        cmd.Parameters.AddWithValue("@UID", user.Id);
                    else
                        cmd.Parameters["@UID"].Value = user.Id;
                    cmd.Prepare();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Error(name, ex);
                return false;
            }
            finally
            {
                busy = false;
            }
            //now insert all
            try
            {
                // The delete and each insert run as separate commands. If an insert fails, the
                // rows inserted before it stay and the method returns false. An empty list leaves
                // the user with no permissions and returns true.
                foreach (PERMISSION p in Permissions)
                {
                    // The passed PERMISSION objects are changed in place to carry the user's id.
                    p.UId = user.Id;
                    if (!Insert(p)) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Error(name, ex);
                return false;
            }
        }

        #endregion

    }
}
