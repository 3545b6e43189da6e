/*
 * Checks the stored rows of one record kind for tampering and for missing ids, and returns the
 * findings as TRACE entries. The runtime type of the item passed in selects the table, and that
 * table is read in ascending id order through the shared connection. Each row is rebuilt into a
 * record by the kind's static Get, optionally filtered by timestamp, then checked against its hash
 * and against the id of the row before it. The method relies on Check, Error, connection, busy and
 * name from the rest of the partial class, and busy stays set only while the reader is open.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;
using SymeVia;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {

        /// <summary>
        /// Checks every stored record of the same kind as i, in ascending id order. hash turns on
        /// the integrity check against VERSION.Last() and id turns on the gap check. from and to
        /// limit only the kinds that carry a timestamp; every other kind is checked in full. If
        /// nothing is reported, the result holds one summary entry; a failed connection or read
        /// gives an empty list. workstation and user are copied into every entry and must not be
        /// null.
        /// </summary>
        public override List<TRACE> Verify(WORKSTATION workstation, USER user, ITEM i, bool hash, bool id, DateTime from, DateTime to)
        {
            // Id of the previous row read, or -1 before any row, so the gap check is skipped for
            // the first row; rows outside the time range still move it forward.
            int last = -1;
            // Collects every finding and, at the end, the summary entry; it is the return value on
            // every path.
            List<TRACE> errors = new List<TRACE>();

            // Verification runs only when Check() finds a working connection. Otherwise no query
            // is issued and the empty list is returned.
            if (Check())
            {
                try
                {
                    // Stays null when i matches none of the kinds below; then nothing is read, and
                    // the method goes straight to the summary entry.
                    MySqlCommand query = null;

                    // Case order matters because C# tests type patterns top to bottom, so the
                    // first listed kind that matches decides the table. Each query returns whole
                    // rows for the kind's Get to read, ordered by the table's id column so that
                    // consecutive ids can be compared.
                    switch (i)
                    {
                        case RECEIVED_NODE u:
                            query = new MySqlCommand("SELECT * FROM RECEIVED_NODES ORDER BY RNID", connection);
                            break;

                        case LICENSE u:
                            query = new MySqlCommand("SELECT * FROM LICENSES ORDER BY LID", connection);
                            break;

                        case COMMAND u:
                            query = new MySqlCommand("SELECT * FROM COMMANDS ORDER BY CID", connection);
                            break;

                        case CONFIGURATION u:
                            query = new MySqlCommand("SELECT * FROM CONFIGURATIONS ORDER BY CID", connection);
                            break;

                        case ALARM_GROUP u:
                            query = new MySqlCommand("SELECT * FROM ALARM_GROUPS ORDER BY AGID", connection);
                            break;

                        case ALARM_GROUP_USER u:
                            query = new MySqlCommand("SELECT * FROM ALARM_GROUP_USERS ORDER BY AGUID", connection);
                            break;

                        case ALARM_USER u:
                            query = new MySqlCommand("SELECT * FROM ALARM_USERS ORDER BY AUID", connection);
                            break;

                        case ALARM_SHIFT u:
                            query = new MySqlCommand("SELECT * FROM ALARM_SHIFTS ORDER BY ASID", connection);
                            break;

                        case ALARM_MUSK u:
                            query = new MySqlCommand("SELECT * FROM ALARM_MUSKS ORDER BY AMID", connection);
                            break;

                        case GATEWAY u:
                            query = new MySqlCommand("SELECT * FROM GATEWAYS ORDER BY GID", connection);
                            break;

                        case NODE u:
                            query = new MySqlCommand("SELECT * FROM NODES ORDER BY NID", connection);
                            break;

                        case WORKSTATION u:
                            query = new MySqlCommand("SELECT * FROM WORKSTATIONS ORDER BY WID", connection);
                            break;

                        case USER u:
                            query = new MySqlCommand("SELECT * FROM USERS ORDER BY UID", connection);
                            break;

                        case PERMISSION u:
                            query = new MySqlCommand("SELECT * FROM PERMISSIONS ORDER BY PID", connection);
                            break;

                        case BRANCH u:
                            query = new MySqlCommand("SELECT * FROM BRANCHES ORDER BY BID", connection);
                            break;

                        case FRIDGE u:
                            query = new MySqlCommand("SELECT * FROM FRIDGES ORDER BY FID", connection);
                            break;

                        case FRIDGEPROFILE u:
                            query = new MySqlCommand("SELECT * FROM FRIDGEPROFILES ORDER BY FPID", connection);
                            break;

                        case RECORDING u:
                            query = new MySqlCommand("SELECT * FROM RECORDINGS ORDER BY RID", connection);
                            break;

                        case ERROR u:
                            query = new MySqlCommand("SELECT * FROM ERRORS ORDER BY EID", connection);
                            break;

                        case PROFILE u:
                            query = new MySqlCommand("SELECT * FROM PROFILES ORDER BY PID", connection);
                            break;

                        case DATALOGGER u:
                            query = new MySqlCommand("SELECT * FROM DATALOGGERS ORDER BY DID", connection);
                            break;

                        case HISTORY u:
                            query = new MySqlCommand("SELECT * FROM HISTORY ORDER BY HID", connection);
                            break;

                        case TRACE u:
                            query = new MySqlCommand("SELECT * FROM TRACES ORDER BY TID", connection);
                            break;

                        case EVENT u:
                            query = new MySqlCommand("SELECT * FROM EVENTS ORDER BY EID", connection);
                            break;

                        case JOB u:
                            query = new MySqlCommand("SELECT * FROM JOBS ORDER BY JID", connection);
                            break;
                    }

                    // The command is disposed in the finally below whether the read succeeds,
                    // fails or returns early.
                    if (query != null)
                    {
                        try
                        {
                            // Set before the reader opens and cleared in the finally, so it is
                            // true only while this query is running.
                            busy = true;
                            using (DbDataReader r = query.ExecuteReader())
                            {
                                // An empty table returns the empty list at once. The finally block
                                // still clears busy and disposes the command, and no summary entry
                                // is added.
                                if (!r.HasRows)
                                {
                                    r.Close();
                                    return errors;
                                }

                                // One pass per row. A failure on one row is logged by the inner
                                // catch, and the loop moves on to the next row.
                                while (r.Read())
                                {
                                    try
                                    {
                                        // i is replaced by each rebuilt record, so on later rows
                                        // this switch matches the kind of the record just read.
                                        // For the timestamped kinds, continue applies to the
                                        // enclosing while loop and skips both checks for that row.
                                        switch (i)
                                        {
                                            case RECEIVED_NODE u:
                                                i = RECEIVED_NODE.Get(r);
                                                break;

                                            case LICENSE u:
                                                i = LICENSE.Get(r);
                                                break;

                                            case COMMAND u:
                                                i = COMMAND.Get(r);
                                                break;

                                            case CONFIGURATION u:
                                                i = CONFIGURATION.Get(r);
                                                break;

                                            case ALARM_GROUP u:
                                                i = ALARM_GROUP.Get(r);
                                                break;

                                            case ALARM_GROUP_USER u:
                                                i = ALARM_GROUP_USER.Get(r);
                                                break;

                                            case ALARM_USER u:
                                                i = ALARM_USER.Get(r);
                                                break;

                                            case ALARM_SHIFT u:
                                                i = ALARM_SHIFT.Get(r);
                                                break;

                                            case ALARM_MUSK u:
                                                i = ALARM_MUSK.Get(r);
                                                break;

                                            case GATEWAY u:
                                                i = GATEWAY.Get(r);
                                                break;

                                            case NODE u:
                                                i = NODE.Get(r);
                                                break;

                                            case WORKSTATION u:
                                                i = WORKSTATION.Get(r);
                                                // The bounds are inclusive: a record whose When
                                                // equals from or to is checked. last is updated
                                                // before skipping, so a skipped row is not later
                                                // reported as a missing id. With ids 5, 6, 7 and
                                                // only 6 out of range, 7 is compared with 6 + 1 and
                                                // nothing is reported.
                                                if (((WORKSTATION)i).When < from || ((WORKSTATION)i).When > to)
                                                {
                                                    last = i.Id;
                                                    continue;
                                                }
                                                break;

                                            case USER u:
                                                i = USER.Get(r);
                                                break;

                                            case PERMISSION u:
                                                i = PERMISSION.Get(r);
                                                break;

                                            case BRANCH u:
                                                i = BRANCH.Get(r);
                                                break;

                                            case FRIDGE u:
                                                i = FRIDGE.Get(r);
                                                break;

                                            case FRIDGEPROFILE u:
                                                i = FRIDGEPROFILE.Get(r);
                                                break;

                                            case RECORDING u:
                                                i = RECORDING.Get(r);
                                                if (((RECORDING)i).When < from || ((RECORDING)i).When > to)
                                                {
                                                    last = i.Id;
                                                    continue;
                                                }
                                                break;

                                            case ERROR u:
                                                i = ERROR.Get(r);
                                                if (((ERROR)i).When < from || ((ERROR)i).When > to)
                                                {
                                                    last = i.Id;
                                                    continue;
                                                }
                                                break;

                                            case PROFILE u:
                                                i = PROFILE.Get(r);
                                                break;

                                            case DATALOGGER u:
                                                i = DATALOGGER.Get(r);
                                                break;

                                            case HISTORY u:
                                                i = HISTORY.Get(r);
                                                // History rows are filtered on their From time, not
                                                // on a When value.
                                                if (((HISTORY)i).From < from || ((HISTORY)i).From > to)
                                                {
                                                    last = i.Id;
                                                    continue;
                                                }
                                                break;

                                            case TRACE u:
                                                i = TRACE.Get(r);
                                                if (((TRACE)i).When < from || ((TRACE)i).When > to)
                                                {
                                                    last = i.Id;
                                                    continue;
                                                }
                                                break;

                                            case EVENT u:
                                                i = EVENT.Get(r);
                                                break;

                                            case JOB u:
                                                i = JOB.Get(r);
                                                break;
                                        }

                                        // A null record gets no checks and does not move last.
                                        if (i != null)
                                        {
                                            if (hash)
                                            {
                                                // Each record is validated against the newest entry
                                                // of VERSION. A failing record produces one entry
                                                // naming its type and its ToString text.
                                                if (!i.IsValid(VERSION.Last()))
                                                {
                                                    // Every What text in this method is cut to its first
                                                    // 128 characters before it is stored.
                                                    string what = i.GetType().ToString() + " Record " + i.ToString() + " has been hacked";
                                                    errors.Add(new TRACE
                                                    {
                                                        WId = workstation.Id,
                                                        WName = workstation.Name,
                                                        UId = user.Id,
                                                        ULogin = user.Login,
                                                        Action = TRACE.ACTION.VERIFY,
                                                        What = what.Length > 128 ? what.Substring(0, 128) : what
                                                    });
                                                }
                                            }

                                            // Gap checking needs a previous id. The first row
                                            // read, or the first row after a skipped null record,
                                            // is never compared.
                                            if (last != -1)
                                            {
                                                if (id)
                                                {
                                                    // Any id other than the previous one plus one is
                                                    // reported, including a jump forward, a repeat or a
                                                    // drop. With last = 10 and Id = 13, the entry holds
                                                    // Before "Expected ID = 11" and After "Found ID =
                                                    // 13".
                                                    if (last + 1 != i.Id)
                                                    {
                                                        string what = "Some " + i.GetType().ToString() + " records may be deleted";
                                                        errors.Add(new TRACE
                                                        {
                                                            WId = workstation.Id,
                                                            WName = workstation.Name,
                                                            UId = user.Id,
                                                            ULogin = user.Login,
                                                            Action = TRACE.ACTION.VERIFY,
                                                            What = what.Length > 128 ? what.Substring(0, 128) : what,
                                                            Before = "Expected ID = " + (last + 1).ToString(),
                                                            After = "Found ID = " + i.Id.ToString()
                                                        });
                                                    }
                                                }
                                            }

                                            // Updated after both checks and whether or not id is
                                            // set, so the next row is compared with this one.
                                            last = i.Id;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // The row is logged under name and otherwise skipped. last
                                        // keeps the earlier id, so with id on, the next row is
                                        // reported as a gap. If the failed row had ids 10, 11, 12
                                        // with 11 failing, row 12 is compared with 10 + 1.
                                        Error(name, e);
                                    }
                                }

                                // The reader is closed here as well as by the using block once all
                                // rows have been read.
                                r.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            // Nothing more was verified, so no summary entry is added.
                            Error(name, e);
                            // Entries already collected before the failure are still returned to
                            // the caller.
                            return errors;
                        }
                        finally
                        {
                            // Runs on every exit from the read, including the early return for an
                            // empty table, so busy cannot stay true after this method leaves.
                            busy = false;
                            query.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure outside the read is logged and falls through to the summary below.
                    // If nothing had been reported, the caller then gets the "No … have been
                    // hacked" entry.
                    Error(name, e);
                }
            }
            else return errors;

            // Only a run with no findings gets the summary entry. Once any tamper or gap entry
            // exists, the caller sees just those entries.
            if (errors.Count == 0)
            {
                string range = String.Empty;
                // The range is mentioned only when both bounds differ from the DateTime extremes.
                // A call with from = DateTime.MinValue and any real to gives no range text.
                if (from != DateTime.MinValue && to != DateTime.MaxValue)
                {
                    range = " from " + from.ToString() + " to " + to.ToString();
                }

                // The type name comes from i, which by now holds the last record read, or the
                // original argument if no row was rebuilt.
                string what = "No " + i.GetType().ToString() + " have been hacked" + range;
                errors.Add(new TRACE
                {
                    WId = workstation.Id,
                    WName = workstation.Name,
                    UId = user.Id,
                    ULogin = user.Login,
                    Action = TRACE.ACTION.VERIFY,
                    What = what.Length > 128 ? what.Substring(0, 128) : what
                });
            }

            // The list is never empty unless the table had no rows or could not be read.
            return errors;
        }
    }
}
