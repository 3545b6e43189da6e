/*
 * Backs up the MySQL database to a time-stamped SQL file, reads single JOB and BRANCH rows by id,
 * builds a fresh database from an embedded script and seeds it, and turns a DateTime into an
 * STR_TO_DATE expression. Backup stores the caller's progress callback in the
 * backupRestoreProgress field, and the export event handler reads it from there. The row readers
 * share the connection and the busy flag with the rest of the class. Failures are passed to Error
 * or appended to the caller's log rather than thrown, so callers see an empty string, null or
 * false instead.
 */
using MySqlConnector;
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text;

#nullable enable

namespace SymeVia
{
    /// <summary>
    /// Database class logic for MYSQL
    /// </summary>
    public partial class DatabaseMySql : Database
    {
        #region backup/restore

        /// <summary>
        /// Caps the reported percentage at 100, so a reported 104 reaches the callback as 100; no
        /// table name is passed on import.
        /// </summary>
        private void Mb_ImportProgressChanged(object sender, ImportProgressArgs e)
        {
            if (backupRestoreProgress != null && e != null)
                backupRestoreProgress(e.PercentageCompleted > 100 ? 100 : e.PercentageCompleted, string.Empty);
        }

        public override string Backup(string folder, BackupRestoreProgress progress = null)
        {
            // Fallback version for the file name, used when reading the stored version throws.
            string vs = VERSION.Last().ToString();
            try
            {
                vs = LastDatabaseVersion().Versions.ToString();
            }
            catch (Exception)
            {             
                // doesn't have a version yet
            }

            try
            {
                string fileName = string.Empty;
                // Kept in a field rather than a local because the export progress handler reads
                // it; it stays set after Backup returns.
                backupRestoreProgress = progress;
                using (MySqlCommand cmd = new MySqlCommand())
                {
                    cmd.Connection = connection;
                    using (MySqlBackup mb = new MySqlBackup(cmd))
                    {
                        // The original state is remembered so that only a connection opened here
                        // is closed again, leaving a caller's open connection untouched.
                        ConnectionState cs = connection.State;
                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                            connection.ChangeDatabase(DATABASE_NAME);
                        }
                        // The stamp is year, month, day, hour, minute and second in that order, so 5
                        // March 2024 at 14:00:00 gives "20240305140000" and names sort by time.
                        fileName = System.IO.Path.Combine(folder, "TSLog21_" + vs + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".sql");

                        // The handler converts row counts into a percentage for the stored
                        // callback.
                        mb.ExportProgressChanged += Mb_ExportProgressChanged;
                        try
                        {
                            mb.ExportToFile(fileName);
                        }
                        finally
                        {
                            // Runs even when the export throws, so a connection opened for the
                            // backup is not left open.
                            if (cs != ConnectionState.Open)
                                connection.Close();
                        }
                    }
                }
                return fileName;
            }
            catch (Exception e)
            {
                // Any failure, including opening the connection or writing the file, yields an
                // empty file name, so callers must treat empty as failure.
                Error(name, e);
                return string.Empty;
            }
        }

        private void Mb_ExportProgressChanged(object sender, ExportProgressArgs e)
        {
            // The zero check avoids dividing by zero when there are no rows; 100d makes the
            // division floating point, so row 50 of 200 reports 25.0 rather than a truncated
            // value.
            if (backupRestoreProgress != null && e != null && e.TotalRowsInAllTables != 0)
                backupRestoreProgress(100d * e.CurrentRowIndexInAllTables / e.TotalRowsInAllTables, e.CurrentTableName);
        }

        #endregion backup/restore

        #region job

        /// <summary>
        /// select JOB based on id
        /// </summary>
        /// <param name="jid"></param>
        /// <returns></returns>
        public override JOB? Job(int jid)
        {
            // Check gates the query; when it fails the method returns null without touching the
            // connection.
            if (!Check())
                return null;

            try
            {
                // busy is raised for the whole query and lowered in the finally block, even on an
                // early return or exception.
                busy = true;
                using (var cmd = new MySqlCommand { Connection = connection, CommandText = "select * from JOBS where JID=@ID" })
                {
                    if (!cmd.Parameters.Contains("@ID"))
                        cmd.Parameters.AddWithValue("@ID", jid);
                    else
                        cmd.Parameters["@ID"].Value = jid;

                    cmd.Prepare();
                    using (DbDataReader rd = cmd.ExecuteReader())
                    {
                        // A missing row returns null, the same value as a failure, so callers
                        // cannot tell "not found" from an error.
                        if (!rd.HasRows || !rd.Read())
                        {
                            rd.Close();
                            return null;
                        }

                        JOB? job = null;
                        try
                        {
                            // If mapping the row throws, the error is logged and null is returned
                            // instead of a partly built job.
                            job = JOB.Get(rd);
                        }
                        catch (Exception e2)
                        {
                            Error(name, e2);
                        }

                        rd.Close();
                        return job;
                    }

                }
            }
            catch (Exception e1)
            {
                Error(name, e1);
                return null;
            }
            finally
            {
                busy = false;
            }
        }

        #endregion job

        #region branches

        /// <summary>
        /// select based on  id
        /// </summary>
        /// <param name="bid">bid</param>
        /// <returns></returns>
        public override BRANCH? Branch(int bid)
        {
            // Mirrors Job, but reads from BRANCHES by BID and maps with BRANCH.Get; the same null
            // and busy rules apply.
            if (!Check())
                return null;

            try
            {
                busy = true;
                using (var cmd = new MySqlCommand { Connection = connection, CommandText = "select * from BRANCHES where BID=@ID" })
                {
                    if (!cmd.Parameters.Contains("@ID"))
                        cmd.Parameters.AddWithValue("@ID", bid);
                    else
                        cmd.Parameters["@ID"].Value = bid;

                    cmd.Prepare();
                    using (DbDataReader rd = cmd.ExecuteReader())
                    {
                        if (!rd.HasRows || !rd.Read())
                        {
                            rd.Close();
                            return null;
                        }

                        BRANCH? branch = null;
                        try
                        {
                            branch = BRANCH.Get(rd);
                        }
                        catch (Exception e2)
                        {
                            Error(name, e2);
                        }

                        rd.Close();
                        return branch;
                    }

                }
            }
            catch (Exception e1)
            {
                Error(name, e1);
                return null;
            }
            finally
            {
                busy = false;
            }
        }

        #endregion branches

        #region install

        /// <summary>
        /// Create new Database
        /// </summary>
        /// <param name="log">loggin information while creating the database</param>
        /// <param name="connectionString">connectionstring to try</param>
        /// <returns>boolean if the connection is successful</returns>
        public override bool CreateDatabase(StringBuilder log, string connectionString)
        {
            try
            {
                // Uses the candidate connection string, not the stored one, which is only adopted
                // once the script has run.
                using (MySqlConnection conn = new MySqlConnection(connectionString))
                {
                    try
                    {
                        conn.Open();
                        string cmdText;
                        MySqlCommand cmd;

                        // remove previous database
                        try
                        {
                            // Dropping first destroys any existing data in that database; failure,
                            // such as on a first install where it does not exist, is only logged
                            // and creation continues.
                            cmd = new MySqlCommand("DROP DATABASE `TSLog21`;", conn);
                            cmd.Prepare();
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            log.AppendLine(e.Message);
                        }

                        // create database
                        try
                        {
                            // A failed CREATE or USE is logged but not fatal; a real problem then
                            // surfaces when the script runs.
                            cmd = new MySqlCommand("CREATE DATABASE `TSLog21`;", conn);
                            cmd.Prepare();
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            log.AppendLine(e.Message);
                        }

                        // use TSLog21
                        try
                        {
                            cmd = new MySqlCommand("USE `TSLog21`;", conn);
                            cmd.Prepare();
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            log.AppendLine(e.Message);
                        }

                        Assembly assembly = Assembly.GetExecutingAssembly();
                        // The whole embedded script is read and sent as a single command; if it
                        // throws, the inner catch logs the error and returns false before any
                        // seeding.
                        using (System.IO.TextReader tr = new System.IO.StreamReader(assembly.GetManifestResourceStream("SymeVia.Library.Database.MySql.CreateDatabaseMySql.sql")))
                            cmdText = tr.ReadToEnd();
                        cmd = new MySqlCommand(cmdText, conn);
                        cmd.Prepare();
                        cmd.ExecuteNonQuery();

                        conn.Close();

                    }
                    catch (Exception e)
                    {
                        log.AppendLine(e.Message);
                        return false;
                    }
                }

                // install worked well
                // connect to the database
                this.connectionString = connectionString;
                // Seeding needs the class's own connection, so a failed Connect stops here even
                // though the schema already exists.
                if (!Connect())
                    return false;

                // insert version 
                VERSION vs = new VERSION();
                // The new database is stamped with the newest version in VERSION.
                vs.Name = VERSION.Last().ToString();
                Insert(vs);

                // insert due date for first install
                WORKSTATION ws = new WORKSTATION();
                ws.Type = WORKSTATION.TYPE.DEFAULT;
                ws.Name = "INSTALL WORKSTATION";
                ws.Description = "Workstation created during installation process";
                Insert(ws);
                // The seeded workstation and user become this instance's current ones, before the
                // trace is added at the end.
                workstation = ws;

                // insert first user
                USER user = new USER();
                user.Enabled = true;
                // The install account expires one day after installation.
                user.Expiry = DateTime.Now.AddDays(1);
                user.FirstName = "Zalnotec";
                user.LastName = "Install";
                user.Login = "INSTALL USER";
                user.Level = USER.LEVEL.INSTALL;
                user.Password = USER.HashPassword("CHANGE_ME_INSTALL_PASSWORD");
                Insert(user); // insert user
                this.user = user;

                // insert global profile
                PROFILE ps = new PROFILE();
                ps.Name = "INSTALL PROFILE";
                Insert(ps); // insert profile

                // insert trace
                AddTrace(TRACE.ACTION.INSTALL, "NEW INSTALLATION PROCEDURE EXECUTED", string.Empty, string.Empty);

                return true;
            }
            catch (Exception e)
            {
                // Exceptions from Connect or the seeding inserts land here; the database may
                // already exist in a partly seeded state.
                log.AppendLine(e.Message);
                return false;
            }
        }
        #endregion install

        #region MySQL

        /// <summary>
        /// Mysql DateTime to string with the format the BD can undertand
        /// </summary>
        /// <param name="dateTime">DateTime to convert</param>
        /// <returns>String in the mysql format</returns>
        private string DateTimeToField(DateTime dateTime)
        {
            // Values outside this window are clamped rather than rejected, so a date in 1900 is
            // written as 1970-01-01 00:00:02.
            DateTime lowerBound = new DateTime(1970, 1, 1, 0, 0, 2);
            DateTime upperBound = new DateTime(2038, 1, 19, 3, 14, 6);

            if (dateTime < lowerBound)
                dateTime = lowerBound;
            if (dateTime > upperBound)
                dateTime = upperBound;

            // The result is an SQL expression to embed in command text, not a quoted value for a
            // parameter. Components are not zero-padded, so 5 March 2024 14:07:09.250 becomes
            // STR_TO_DATE("3-5-2024 14:7:9.250000", "%m-%d-%Y %H:%i:%s.%f").
            StringBuilder sb = new StringBuilder("STR_TO_DATE(\"");
            sb.Append(dateTime.Month.ToString());
            sb.Append("-");
            sb.Append(dateTime.Day.ToString());
            sb.Append("-");
            sb.Append(dateTime.Year.ToString());
            sb.Append(" ");
            sb.Append(dateTime.Hour.ToString());
            sb.Append(":");
            sb.Append(dateTime.Minute.ToString());
            sb.Append(":");
            sb.Append(dateTime.Second.ToString());
            sb.Append(".");
            // MySQL's %f reads microseconds, so milliseconds are scaled by 1000 and padded to six
            // digits: 123 ms becomes ".123000" and 5 ms ".005000".
            sb.Append((dateTime.Millisecond * 1000).ToString("D6"));
            // This format string must list the fields in the same month-day-year order as the
            // appended parts above.
            sb.Append("\", \"%m-%d-%Y %H:%i:%s.%f\")");

            return sb.ToString();
        }

        #endregion MySQL
    }

}
