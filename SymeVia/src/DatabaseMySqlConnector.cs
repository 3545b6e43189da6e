/*
 * Writes one record of any of the supported record types as a new row in its own MySQL table, then
 * stamps that row with the record's hash. `Insert` first runs `Check()`. It then picks the INSERT
 * text by record type, binds the record's fields, and binds a zero id and an empty hash. It
 * executes the INSERT and reads back the generated id. Next it calls `DoHash` with the latest
 * `VERSION` and runs a second statement that writes `i.Hash` into the row's hash column. The
 * `connection`, `busy` and `LastDBError` members are shared with the rest of the partial class.
 * `busy` is raised for the whole call and always lowered in `finally`.
 */
using System;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using MySqlConnector;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {

        /// <summary>
        /// Returns true only when the INSERT adds exactly one row and the hash UPDATE then changes
        /// exactly one row. It returns false if `Check()` fails, if either statement reports
        /// another row count, or if anything throws. On success, `i.Id` holds the new row's id and
        /// `i.Hash` holds the stored hash.
        /// </summary>
        public override bool Insert(ITEM i)
        {
            // When `Check()` fails the method leaves at once, before `LastDBError` is cleared or
            // `busy` is raised. Those two members then keep whatever values they had before the
            // call.
            if (!Check()) return false;

            // Every exit inside this `try` passes through the `finally` below. That includes the
            // early return after a failed INSERT, the final return and any exception. So `busy` is
            // lowered on every path after it has been raised.
            try
            {
                // Cleared at the start so that a value left from an earlier call does not carry
                // over into this one.
                LastDBError = null;
                // Raised only after `Check()` has passed. The `finally` block resets it.
                busy = true;

                // The first of two commands on the same connection. Its `using` block disposes it
                // before the hash command is built.
                using (var q = new MySqlCommand() { Connection = connection })
                {
                    // Picks the SQL by the runtime type of `i`. Every statement names `@ID` and
                    // `@HASH`. Those two are bound for every type after the next switch, so the
                    // cases here bind only the other fields. If a type matches no case, no command
                    // text is set here.
                    switch (i)
                    {
                        // `STATUS` is the only INSERT that stores a `SUNIQUE` column. Its nullable
                        // and NaN-able fields are mapped to NULL in the parameter switch below.
                        case STATUS o: q.CommandText = "INSERT INTO STATUS (SID,SBRANCH,SFRIDGE,SNODE,SSENSOR,SCHANNEL,SUNIT,SFORMAT,SWHEN,SMIN,SVALUE,SMAX,SSTATUS,SBATTERY,SSIGNAL,SUNIQUE,SHASH) VALUES (@ID,@BRANCH,@FRIDGE,@NODE,@SENSOR,@CHANNEL,@UNIT,@FORMAT,@WHEN,@MIN,@VALUE,@MAX,@STATUS,@BATTERY,@SIGNAL,@UNIQUE,@HASH)"; break;
                        case RECEIVED_NODE o: q.CommandText = "INSERT INTO RECEIVED_NODES (RNID,RNWHEN,RNSERIAL,RNHASH) VALUES (@ID,@WHEN,@SERIAL,@HASH)"; break;
                        case LICENSE o: q.CommandText = "INSERT INTO LICENSES (LID,LMAC,LWHEN,LCOUNT,LEXPIRY,LHASH) VALUES (@ID,@MAC,@WHEN,@COUNT,@EXPIRY,@HASH)"; break;
                        // The command row stores the workstation and user identity (`CWID`,
                        // `CWNAME`, `CUID`, `CULOGIN`) next to the command itself. The same
                        // pairing appears in `TRACES`.
                        case COMMAND o: q.CommandText = "INSERT INTO COMMANDS (CID,CWHEN,CWHAT,CDATA,CSTATUS,CDESTINATION,CRESULT,CWID,CWNAME,CUID,CULOGIN,CHASH) VALUES (@ID,@WHEN,@WHAT,@DATA,@STATUS,@DESTINATION,@RESULT,@WID,@WNAME,@UID,@ULOGIN,@HASH)"; break;
                        case CONFIGURATION o: q.CommandText = "INSERT INTO CONFIGURATIONS (CID,CTYPE,CVERSION,CWHEN,CLEVEL,CDATA,CHASH) VALUES (@ID,@TYPE,@VERSION,@WHEN,@LEVEL,@DATA,@HASH)"; break;
                        case ALARM_GROUP o: q.CommandText = "INSERT INTO ALARM_GROUPS (AGID,AGNAME,AGDESCRIPTION,AGENABLED,AGDELETED,AGHASH) VALUES (@ID,@NAME,@DESCRIPTION,@ENABLED,@DELETED,@HASH)"; break;
                        case ALARM_GROUP_USER o: q.CommandText = "INSERT INTO ALARM_GROUP_USERS (AGUID,AGUAGID,AGUAUID,AGUHASH) VALUES (@ID,@AGID,@AUID,@HASH)"; break;
                        case ALARM_USER o: q.CommandText = "INSERT INTO ALARM_USERS (AUID,AUNAME,AUDESCRIPTION,AUEMAIL,AUPHONE,AUENABLED,AUDELETED,AUHASH) VALUES (@ID,@NAME,@DESCRIPTION,@EMAIL,@PHONE,@ENABLED,@DELETED,@HASH)"; break;
                        case ALARM_SHIFT o: q.CommandText = "INSERT INTO ALARM_SHIFTS (ASID,ASAUID,ASNAME,ASFROM,ASTO,ASMODE,ASTYPE,ASDATA,ASHASH) VALUES (@ID,@AUID,@NAME,@FROM,@TO,@MODE,@TYPE,@DATA,@HASH)"; break;
                        case ALARM_MUSK o: q.CommandText = "INSERT INTO ALARM_MUSKS (AMID,AMALARMTYPE,AMSOURCE,AMSOURCEID,AMSOURCECHANNEL,AMDESTINATION,AMDESTINATIONID,AMHASH) VALUES (@ID,@ALARMTYPE,@SOURCE,@SOURCEID,@SOURCECHANNEL,@DESTINATION,@DESTINATIONID,@HASH)"; break;
                        case GATEWAY o: q.CommandText = "INSERT INTO GATEWAYS (GID,GNAME,GTYPE,GDATA,GVERSION,GHASH) VALUES (@ID,@NAME,@TYPE,@DATA,@VERSION,@HASH)"; break;
                        case NODE o: q.CommandText = "INSERT INTO NODES (NID,NUID,NSENSOR,NTYPE,NDATA,NPENDING,NUPDATED,NFID,NDELETED,NHASH) VALUES (@ID,@UID,@SENSOR,@TYPE,@DATA,@PENDING,@UPDATED,@FID,@DELETED,@HASH)"; break;
                        case VERSION o: q.CommandText = "INSERT INTO VERSIONS (VID,VNAME,VFROM,VHASH) VALUES (@ID,@NAME,@FROM,@HASH)"; break;
                        case WORKSTATION o: q.CommandText = "INSERT INTO WORKSTATIONS (WID,WNAME,WDESCRIPTION,WWHEN,WTYPE,WENABLED,WLAST,WDELETED,WHASH) VALUES (@ID,@NAME,@DESCRIPTION,@WHEN,@TYPE,@ENABLED,@LAST,@DELETED,@HASH)"; break;
                        case PERMISSION o: q.CommandText = "INSERT INTO PERMISSIONS (PID,PUID,PDATA,PHASH) VALUES (@ID,@UID,@DATA,@HASH)"; break;
                        case USER o: q.CommandText = "INSERT INTO USERS (UID,ULOGIN,UFIRSTNAME,ULASTNAME,USIGNATURE,UPASSWORD,ULEVEL,UEXPIRY,UENABLED,ULAST,UDELETED,UHASH) VALUES (@ID,@LOGIN,@FIRSTNAME,@LASTNAME,@SIGNATURE,@PASSWORD,@LEVEL,@EXPIRY,@ENABLED,@LAST,@DELETED,@HASH)"; break;
                        // The parameter names here follow the column names with the `P` prefix
                        // removed. So `PPMAX` is bound from `@PMAX` and `PMAX` from `@MAX`. Any
                        // new column must keep that pairing.
                        case PROFILE o: q.CommandText = "INSERT INTO PROFILES (PID,PNAME,PLABEL,PRATE,PACTIVATIONENERGY,PABSOLUTEMAX,PMAX,PMIN,PABSOLUTEMIN,PHMAX,PHMIN,PMAXHYST,PMINHYST,PHMAXHYST,PHMINHYST,PPMAX,PPMIN,PPMAXHYST,PPMINHYST,PDELETED,PHASH) VALUES (@ID,@NAME,@LABEL,@RATE,@ACTIVATIONENERGY,@ABSOLUTEMAX,@MAX,@MIN,@ABSOLUTEMIN,@HMAX,@HMIN,@MAXHYST,@MINHYST,@HMAXHYST,@HMINHYST,@PMAX,@PMIN,@PMAXHYST,@PMINHYST,@DELETED,@HASH)"; break;
                        case TRACE o: q.CommandText = "INSERT INTO TRACES (TID,TWHEN,TWID,TWNAME,TUID,TULOGIN,TACTION,TWHAT,TBEFORE,TAFTER,TAUDITED,TAUDITEDON,TAUDITORID,TAUDITORNAME,THASH) VALUES (@ID,@WHEN,@WID,@WNAME,@UID,@ULOGIN,@ACTION,@WHAT,@BEFORE,@AFTER,@AUDITED,@AUDITEDON,@AUDITORID,@AUDITORNAME,@HASH)"; break;
                        case EVENT o: q.CommandText = "INSERT INTO EVENTS (EID,EWHEN,ETYPE,ESOURCE,EGROUP,EDESCRIPTION,EVIEWEDON,EVIEWER,ECOMMENT,EHASH) VALUES (@ID,@WHEN,@TYPE,@SOURCE,@GROUP,@DESCRIPTION,@VIEWEDON,@VIEWER,@COMMENT,@HASH)"; break;
                        case BRANCH o: q.CommandText = "INSERT INTO BRANCHES (BID,BNAME,BLABEL,BREFERENCE,BDELETED,BHASH) VALUES (@ID,@NAME,@LABEL,@REFERENCE,@DELETED,@HASH)"; break;
                        case FRIDGE o: q.CommandText = "INSERT INTO FRIDGES (FID,FBID,FPID,FNAME,FLABEL,FUNIT,FNOTE,FTEMPERATURE,FHUMIDITY,FDELTAPRESSURE,FDID,FDELETED,FHASH) VALUES (@ID,@BID,@PID,@NAME,@LABEL,@UNIT,@NOTE,@TEMPERATURE,@HUMIDITY,@DELTAPRESSURE,@DID,@DELETED,@HASH)"; break;
                        case DATALOGGER o: q.CommandText = "INSERT INTO DATALOGGERS (DID,DNAME,DEXPIRY,DBATTERYVALUE,DHASH) VALUES (@ID,@NAME,@EXPIRY,@BATTERYVALUE,@HASH)"; break;
                        case HISTORY o: q.CommandText = "INSERT INTO HISTORY (HID,HFID,HFROM,HTO,HNAME,HEXPIRY,HBATTERYVALUE,HHASH) VALUES (@ID,@FID,@FROM,@TO,@NAME,@EXPIRY,@BATTERYVALUE,@HASH)"; break;
                        case ERROR o: q.CommandText = "INSERT INTO ERRORS (EID,EFID,EWHEN,EDESCRIPTION,ECORRECTION,ECLOSED,ENOTE,EMODE,EHASH) VALUES (@ID,@FID,@WHEN,@DESCRIPTION,@CORRECTION,@CLOSED,@NOTE,@MODE,@HASH)"; break;
                        case FRIDGEPROFILE o: q.CommandText = "INSERT INTO FRIDGEPROFILES (FPID,FPFID,FPPID,FPHASH) VALUES (@ID,@FID,@PID,@HASH)"; break;
                        // `RECORDINGS` holds ten value columns, `RVALUE0` to `RVALUE9`. Their
                        // parameters are bound by a loop in the switch below rather than one by
                        // one.
                        case RECORDING o: q.CommandText = "INSERT INTO RECORDINGS (RID,RFID,RRECEIVED,RWHEN,RVALUE0,RVALUE1,RVALUE2,RVALUE3,RVALUE4,RVALUE5,RVALUE6,RVALUE7,RVALUE8,RVALUE9,RHASH) VALUES (@ID,@FID,@RECEIVED,@WHEN,@VALUE0,@VALUE1,@VALUE2,@VALUE3,@VALUE4,@VALUE5,@VALUE6,@VALUE7,@VALUE8,@VALUE9,@HASH)"; break;
                        case JOB o: q.CommandText = "INSERT INTO JOBS (JID,JNAME,JSERVER,JENABLED,JACTION,JDESTINATION,JFORMAT,JREPEATTYPE,JREPEAT,JPARAMETERS,JREPORT,JLASTRUN,JLASTRESULT,JNEXTRUN,JHASH) VALUES (@ID,@NAME,@SERVER,@ENABLED,@ACTION,@DESTINATION,@FORMAT,@REPEATTYPE,@REPEAT,@PARAMETERS,@REPORT,@LASTRUN,@LASTRESULT,@NEXTRUN,@HASH)"; break;
                    }
                    // Binds the type-specific fields. Every type given SQL above needs a matching
                    // case here and another in the hash switch further down. A type missing from
                    // one of them would reach the server without text or without the parameters
                    // its statement names.
                    switch (i)
                    {
                        // Status rows allow NULL in several columns. In this case a missing
                        // timestamp and NaN readings become `DBNull` instead of being bound as
                        // values.
                        case STATUS o:
                            q.Parameters.AddWithValue("@BRANCH", o.Branch);
                            q.Parameters.AddWithValue("@FRIDGE", o.Fridge);
                            q.Parameters.AddWithValue("@NODE", o.Node);
                            q.Parameters.AddWithValue("@SENSOR", o.Sensor);
                            q.Parameters.AddWithValue("@CHANNEL", o.Channel);
                            q.Parameters.AddWithValue("@UNIT", o.Unit);
                            q.Parameters.AddWithValue("@FORMAT", o.Format);
                            // A null `When` is written as SQL NULL rather than as a default date.
                            if (o.When.HasValue) q.Parameters.AddWithValue("@WHEN", o.When.Value); else q.Parameters.AddWithValue("@WHEN", DBNull.Value);
                            // NaN marks an absent reading. For example, `Min = double.NaN` binds
                            // `@MIN` to NULL, while `Min = 2.5` binds 2.5. `@VALUE`, `@MAX`,
                            // `@BATTERY` and `@SIGNAL` follow the same rule.
                            if (!double.IsNaN(o.Min)) q.Parameters.AddWithValue("@MIN", o.Min); else q.Parameters.AddWithValue("@MIN", DBNull.Value);
                            if (!double.IsNaN(o.Value)) q.Parameters.AddWithValue("@VALUE", o.Value); else q.Parameters.AddWithValue("@VALUE", DBNull.Value);
                            if (!double.IsNaN(o.Max)) q.Parameters.AddWithValue("@MAX", o.Max); else q.Parameters.AddWithValue("@MAX", DBNull.Value);
                            // The enum is cast so that its numeric value, not the enum object, is
                            // bound to `SSTATUS`.
                            q.Parameters.AddWithValue("@STATUS", (int)o.Alarm);
                            if (!double.IsNaN(o.Battery)) q.Parameters.AddWithValue("@BATTERY", o.Battery); else q.Parameters.AddWithValue("@BATTERY", DBNull.Value);
                            if (!double.IsNaN(o.Signal)) q.Parameters.AddWithValue("@SIGNAL", o.Signal); else q.Parameters.AddWithValue("@SIGNAL", DBNull.Value);
                            // `break` is placed on the last binding line of each case. Code added
                            // after it in the same case would not compile as part of the case.
                            q.Parameters.AddWithValue("@UNIQUE", o.Unique); break;
                        case RECEIVED_NODE o:
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            q.Parameters.AddWithValue("@SERIAL", o.Serial); break;
                        case LICENSE o:
                            // The `LMAC` column is filled from the `MID` member.
                            q.Parameters.AddWithValue("@MAC", o.MID);
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            q.Parameters.AddWithValue("@COUNT", o.Count);
                            q.Parameters.AddWithValue("@EXPIRY", o.Expiry); break;
                        case COMMAND o:
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            q.Parameters.AddWithValue("@WHAT", o.What);
                            // A null `Data` is bound explicitly as `DBNull`, so `CDATA` is stored
                            // as NULL rather than relying on how a null value parameter is
                            // treated.
                            if (o.Data != null) q.Parameters.AddWithValue("@DATA", o.Data); else q.Parameters.AddWithValue("@DATA", DBNull.Value);
                            q.Parameters.AddWithValue("@STATUS", (int)o.Status);
                            q.Parameters.AddWithValue("@DESTINATION", o.Destination);
                            q.Parameters.AddWithValue("@RESULT", o.Result);
                            q.Parameters.AddWithValue("@WID", o.CWId);
                            q.Parameters.AddWithValue("@WNAME", o.CWName);
                            q.Parameters.AddWithValue("@UID", o.CUId);
                            q.Parameters.AddWithValue("@ULOGIN", o.CULogin); break;
                        case CONFIGURATION o:
                            // The configuration type is stored as its integer value. `Version`,
                            // `When` and `Level` are bound as they are.
                            q.Parameters.AddWithValue("@TYPE", (int)o.Type);
                            q.Parameters.AddWithValue("@VERSION", o.Version);
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            q.Parameters.AddWithValue("@LEVEL", o.Level);
                            if (o.Data != null) q.Parameters.AddWithValue("@DATA", o.Data); else q.Parameters.AddWithValue("@DATA", DBNull.Value); break;
                        case ALARM_GROUP o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@DESCRIPTION", o.Description);
                            q.Parameters.AddWithValue("@ENABLED", o.Enabled);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case ALARM_GROUP_USER o:
                            // This link row joins an alarm group (`GId`) to an alarm user (`UId`).
                            // Only the two ids and the hash are stored.
                            q.Parameters.AddWithValue("@AGID", o.GId);
                            q.Parameters.AddWithValue("@AUID", o.UId); break;
                        case ALARM_USER o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@DESCRIPTION", o.Description);
                            q.Parameters.AddWithValue("@EMAIL", o.EMail);
                            q.Parameters.AddWithValue("@PHONE", o.Phone);
                            q.Parameters.AddWithValue("@ENABLED", o.Enabled);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case ALARM_SHIFT o:
                            q.Parameters.AddWithValue("@AUID", o.AUId);
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@FROM", o.From);
                            q.Parameters.AddWithValue("@TO", o.To);
                            // `Mode` and `Type` are cast to `ushort`. The parameter therefore
                            // carries an unsigned 16-bit value, unlike the `int` casts used for
                            // most other enums in this method.
                            q.Parameters.AddWithValue("@MODE", (ushort)o.Mode);
                            q.Parameters.AddWithValue("@TYPE", (ushort)o.Type);
                            // The repeat pattern comes from `Repeat.Data`, which may be null. In
                            // that case `ASDATA` is stored as NULL.
                            if (o.Repeat.Data != null) q.Parameters.AddWithValue("@DATA", o.Repeat.Data); else q.Parameters.AddWithValue("@DATA", DBNull.Value); break;
                        case ALARM_MUSK o:
                            // The three enum fields (alarm type, source and destination) are
                            // stored as integers. `SourceId`, `SourceChannel` and `DestinationId`
                            // are bound as they are.
                            q.Parameters.AddWithValue("@ALARMTYPE", (int)o.Type);
                            q.Parameters.AddWithValue("@SOURCE", (int)o.Source);
                            q.Parameters.AddWithValue("@SOURCEID", o.SourceId);
                            q.Parameters.AddWithValue("@SOURCECHANNEL", o.SourceChannel);
                            q.Parameters.AddWithValue("@DESTINATION", (int)o.Destination);
                            q.Parameters.AddWithValue("@DESTINATIONID", o.DestinationId); break;
                        case GATEWAY o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@TYPE", (int)o.Type);
                            if (o.Data != null) q.Parameters.AddWithValue("@DATA", o.Data); else q.Parameters.AddWithValue("@DATA", DBNull.Value);
                            q.Parameters.AddWithValue("@VERSION", o.Version); break;
                        case NODE o:
                            q.Parameters.AddWithValue("@UID", o.UId);
                            q.Parameters.AddWithValue("@SENSOR", o.Sensor);
                            // The enum is cast to `ushort` first and then widened to `int`. The
                            // stored number is therefore always in the range 0..65535. For
                            // example, an underlying value of 3 stays 3, while an underlying value
                            // of -1 would become 65535.
                            q.Parameters.AddWithValue("@TYPE", (int)(ushort)o.Type);
                            if (o.Data != null) q.Parameters.AddWithValue("@DATA", o.Data); else q.Parameters.AddWithValue("@DATA", DBNull.Value);
                            q.Parameters.AddWithValue("@PENDING", o.Pending);
                            q.Parameters.AddWithValue("@UPDATED", o.Updated);
                            q.Parameters.AddWithValue("@FID", o.FId);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case VERSION o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@FROM", o.From); break;
                        case WORKSTATION o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@DESCRIPTION", o.Description);
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            q.Parameters.AddWithValue("@TYPE", (int)o.Type);
                            q.Parameters.AddWithValue("@ENABLED", o.Enabled);
                            // A `Last` equal to `DateTime.MinValue` means no last time is known.
                            // It is written as NULL. Any other instant, even one tick later, is
                            // stored as it is.
                            if (o.Last.Ticks != DateTime.MinValue.Ticks) q.Parameters.AddWithValue("@LAST", o.Last); else q.Parameters.AddWithValue("@LAST", DBNull.Value);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case PERMISSION o:
                            q.Parameters.AddWithValue("@UID", o.UId);
                            // The `PDATA` column is filled from `SData`.
                            q.Parameters.AddWithValue("@DATA", o.SData); break;
                        case USER o:
                            q.Parameters.AddWithValue("@LOGIN", o.Login);
                            q.Parameters.AddWithValue("@FIRSTNAME", o.FirstName);
                            q.Parameters.AddWithValue("@LASTNAME", o.LastName);
                            // A null signature is stored as NULL. The other user fields are bound
                            // directly.
                            if (o.Signature != null) q.Parameters.AddWithValue("@SIGNATURE", o.Signature); else q.Parameters.AddWithValue("@SIGNATURE", DBNull.Value);
                            q.Parameters.AddWithValue("@PASSWORD", o.Password);
                            q.Parameters.AddWithValue("@LEVEL", (int)o.Level);
                            q.Parameters.AddWithValue("@EXPIRY", o.Expiry);
                            q.Parameters.AddWithValue("@ENABLED", o.Enabled);
                            // Same rule as for workstations: a `DateTime.MinValue` last time
                            // becomes NULL.
                            if (o.Last.Ticks != DateTime.MinValue.Ticks) q.Parameters.AddWithValue("@LAST", o.Last); else q.Parameters.AddWithValue("@LAST", DBNull.Value);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case PROFILE o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@LABEL", o.Label);
                            q.Parameters.AddWithValue("@RATE", o.Rate);
                            q.Parameters.AddWithValue("@ACTIVATIONENERGY", o.ActivationEnergy);
                            q.Parameters.AddWithValue("@ABSOLUTEMAX", o.AbsoluteMax);
                            q.Parameters.AddWithValue("@MAX", o.Max);
                            q.Parameters.AddWithValue("@MIN", o.Min);
                            q.Parameters.AddWithValue("@ABSOLUTEMIN", o.AbsoluteMin);
                            q.Parameters.AddWithValue("@HMAX", o.HMax);
                            q.Parameters.AddWithValue("@HMIN", o.HMin);
                            q.Parameters.AddWithValue("@MAXHYST", o.MaxHyst);
                            q.Parameters.AddWithValue("@MINHYST", o.MinHyst);
                            q.Parameters.AddWithValue("@HMAXHYST", o.HMaxHyst);
                            q.Parameters.AddWithValue("@HMINHYST", o.HMinHyst);
                            // `@PMIN` is bound before `@PMAX`, although the column list has them
                            // the other way round. This is harmless because parameters are matched
                            // by name, not by position.
                            q.Parameters.AddWithValue("@PMIN", o.PMin);
                            q.Parameters.AddWithValue("@PMAX", o.PMax);
                            q.Parameters.AddWithValue("@PMINHYST", o.PMinHyst);
                            q.Parameters.AddWithValue("@PMAXHYST", o.PMaxHyst);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case TRACE o:
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            q.Parameters.AddWithValue("@WID", o.WId);
                            q.Parameters.AddWithValue("@WNAME", o.WName);
                            q.Parameters.AddWithValue("@UID", o.UId);
                            q.Parameters.AddWithValue("@ULOGIN", o.ULogin);
                            // The trace action is stored as its integer value. `Before` and
                            // `After` are bound as they are.
                            q.Parameters.AddWithValue("@ACTION", (int)o.Action);
                            q.Parameters.AddWithValue("@WHAT", o.What);
                            q.Parameters.AddWithValue("@BEFORE", o.Before);
                            q.Parameters.AddWithValue("@AFTER", o.After);
                            q.Parameters.AddWithValue("@AUDITED", o.Audited);
                            q.Parameters.AddWithValue("@AUDITEDON", o.AuditedOn);
                            q.Parameters.AddWithValue("@AUDITORID", o.AuditorId);
                            q.Parameters.AddWithValue("@AUDITORNAME", o.AuditorName); break;
                        case EVENT o:
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            // The event type is stored as its integer value. The remaining event
                            // fields are bound without any NULL mapping.
                            q.Parameters.AddWithValue("@TYPE", (int)o.Type);
                            q.Parameters.AddWithValue("@SOURCE", o.Source);
                            q.Parameters.AddWithValue("@GROUP", o.Group);
                            q.Parameters.AddWithValue("@DESCRIPTION", o.Description);
                            q.Parameters.AddWithValue("@VIEWEDON", o.ViewedOn);
                            q.Parameters.AddWithValue("@VIEWER", o.Viewer);
                            q.Parameters.AddWithValue("@COMMENT", o.Comment); break;
                        case BRANCH o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@LABEL", o.Label);
                            q.Parameters.AddWithValue("@REFERENCE", o.Reference);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case FRIDGE o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            // A fridge refers to its branch through `BId`, to a profile through
                            // `PId` and to a datalogger through `DId`. All three ids are stored as
                            // given.
                            q.Parameters.AddWithValue("@BID", o.BId);
                            q.Parameters.AddWithValue("@PID", o.PId);
                            q.Parameters.AddWithValue("@LABEL", o.Label);
                            q.Parameters.AddWithValue("@UNIT", o.Unit);
                            q.Parameters.AddWithValue("@NOTE", o.Note);
                            q.Parameters.AddWithValue("@TEMPERATURE", o.Temperature);
                            q.Parameters.AddWithValue("@HUMIDITY", o.Humidity);
                            q.Parameters.AddWithValue("@DELTAPRESSURE", o.DeltaPressure);
                            q.Parameters.AddWithValue("@DID", o.DId);
                            q.Parameters.AddWithValue("@DELETED", o.Deleted); break;
                        case DATALOGGER o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@EXPIRY", o.Expiry);
                            // Unlike STATUS, a NaN battery value is stored as 0.0 here rather than
                            // NULL, so a read-back value of 0 cannot be told apart from "unknown".
                            // The record takes the 0 too, so the hash written below matches the row.
                            q.Parameters.AddWithValue("@BATTERYVALUE", double.IsNaN(o.BatteryValue) ? (o.BatteryValue = 0.0) : o.BatteryValue); break;
                        // A history row covers a period of a fridge (`FId`) from `From` to `To`,
                        // together with a name, an expiry and a battery value.
                        case HISTORY o:
                            q.Parameters.AddWithValue("@FID", o.FId);
                            q.Parameters.AddWithValue("@FROM", o.From);
                            // A `To` equal to `DateTime.MaxValue` marks a period with no end. It
                            // is written as NULL, while any real end date is stored. For example,
                            // `To = DateTime.MaxValue` binds `@TO` to NULL.
                            if (o.To != DateTime.MaxValue) q.Parameters.AddWithValue("@TO", o.To); else q.Parameters.AddWithValue("@TO", DBNull.Value);
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@EXPIRY", o.Expiry);
                            // NaN is turned into 0.0 both in the parameter and on the record
                            // itself, in the same way as for dataloggers above.
                            q.Parameters.AddWithValue("@BATTERYVALUE", double.IsNaN(o.BatteryValue) ? (o.BatteryValue = 0.0) : o.BatteryValue); break;
                        case ERROR o:
                            q.Parameters.AddWithValue("@FID", o.FId);
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            q.Parameters.AddWithValue("@DESCRIPTION", o.Description);
                            q.Parameters.AddWithValue("@CORRECTION", o.Correction);
                            q.Parameters.AddWithValue("@CLOSED", o.Closed);
                            q.Parameters.AddWithValue("@NOTE", o.Note);
                            // The same double cast as for nodes, so `EMODE` always receives a
                            // number in 0..65535.
                            q.Parameters.AddWithValue("@MODE", (int)(ushort)o.Mode); break;
                        case FRIDGEPROFILE o:
                            q.Parameters.AddWithValue("@FID", o.FId);
                            q.Parameters.AddWithValue("@PID", o.PId); break;
                        case RECORDING o:
                            // A recording refers to its fridge through `FId`.
                            q.Parameters.AddWithValue("@FID", o.FId);
                            q.Parameters.AddWithValue("@WHEN", o.When);
                            // Binds `@VALUE0` to `@VALUE9` from `What[0]` to `What[9]`, so `What`
                            // must hold at least ten elements. A shorter array throws, and the
                            // `catch` then returns false. NaN and both infinities become NULL. For
                            // example, with `What[3] = double.PositiveInfinity`, `@VALUE3` is NULL
                            // while finite entries are stored as they are.
                            for (int a = 0; a < 10; a++) { if (double.IsNaN(o.What[a]) || double.IsInfinity(o.What[a])) q.Parameters.AddWithValue("@VALUE" + a.ToString(), DBNull.Value); else q.Parameters.AddWithValue("@VALUE" + a.ToString(), o.What[a]); }
                            // A null `Received` time is stored as NULL.
                            if (!o.Received.HasValue) q.Parameters.AddWithValue("@RECEIVED", DBNull.Value); else q.Parameters.AddWithValue("@RECEIVED", o.Received.Value); break;
                        case JOB o:
                            q.Parameters.AddWithValue("@NAME", o.Name);
                            q.Parameters.AddWithValue("@SERVER", o.Server);
                            q.Parameters.AddWithValue("@ENABLED", o.Enabled);
                            q.Parameters.AddWithValue("@ACTION", (int)o.Action);
                            q.Parameters.AddWithValue("@DESTINATION", o.Destination);
                            q.Parameters.AddWithValue("@FORMAT", (int)o.Format);
                            // The repeat type is cast to `ushort`, as for alarm shifts. The repeat
                            // data, parameters and report become NULL when they are null.
                            q.Parameters.AddWithValue("@REPEATTYPE", (ushort)o.RepeatType);
                            if (o.Repeat.Data != null) q.Parameters.AddWithValue("@REPEAT", o.Repeat.Data); else q.Parameters.AddWithValue("@REPEAT", DBNull.Value);
                            // Bound from the lowercase `parameters` member.
                            if (o.parameters != null) q.Parameters.AddWithValue("@PARAMETERS", o.parameters); else q.Parameters.AddWithValue("@PARAMETERS", DBNull.Value);
                            if (o.Report != null) q.Parameters.AddWithValue("@REPORT", o.Report); else q.Parameters.AddWithValue("@REPORT", DBNull.Value);
                            // `LastRun` and `NextRun` are nullable. A job that has never run, or
                            // has no next run, gets NULL in those columns.
                            if (o.LastRun.HasValue) q.Parameters.AddWithValue("@LASTRUN", o.LastRun.Value); else q.Parameters.AddWithValue("@LASTRUN", DBNull.Value);
                            q.Parameters.AddWithValue("@LASTRESULT", o.LastResult);
                            if (o.NextRun.HasValue) q.Parameters.AddWithValue("@NEXTRUN", o.NextRun.Value); else q.Parameters.AddWithValue("@NEXTRUN", DBNull.Value); break;
                    }
                    // The id is bound as 0. The real id comes from `LastInsertedId` after
                    // execution, and that value is then used for the hash and the UPDATE.
                    q.Parameters.AddWithValue("@ID", 0);
                    // The hash is left empty for now. It can only be computed once the record
                    // carries its new id, so it is written in the second statement.
                    q.Parameters.AddWithValue("@HASH", string.Empty);
                    // The command is prepared only after all parameters are bound. Parameters
                    // added later would not be part of this execution.
                    q.Prepare();

                    // Any affected-row count other than one ends the call with false before an id
                    // is assigned or a hash is computed. `busy` is still reset by `finally`.
                    if (q.ExecuteNonQuery() != 1) return false;
                    // `LastInsertedId` is a 64-bit value and is cast to `int` here. The id is
                    // stored on the record so that `DoHash` and the UPDATE below both use it.
                    i.Id = (int)q.LastInsertedId;
                }

                // UPDATE HASH
                i.DoHash(VERSION.Last());
                // The hash is computed with the last `VERSION` after `Id` is set, so it reflects
                // the id together with any values changed during binding, such as a NaN battery
                // value set to 0. If the UPDATE below fails, the row already exists with an empty
                // hash. `i.Id` stays set, yet the method returns false.
                using (var q = new MySqlCommand() { Connection = connection })
                {
                    // Maps each type to the same table used by its INSERT. The hash and id columns
                    // carry that table's prefix, for example `SHASH` and `SID` for `STATUS`.
                    switch (i)
                    {
                        case STATUS o: q.CommandText = "UPDATE STATUS SET SHASH=@HASH WHERE SID=@ID"; break;
                        case RECEIVED_NODE o: q.CommandText = "UPDATE RECEIVED_NODES SET RNHASH=@HASH WHERE RNID=@ID"; break;
                        case LICENSE o: q.CommandText = "UPDATE LICENSES SET LHASH=@HASH WHERE LID=@ID"; break;
                        case COMMAND o: q.CommandText = "UPDATE COMMANDS SET CHASH=@HASH WHERE CID=@ID"; break;
                        case CONFIGURATION o: q.CommandText = "UPDATE CONFIGURATIONS SET CHASH=@HASH WHERE CID=@ID"; break;
                        case ALARM_GROUP o: q.CommandText = "UPDATE ALARM_GROUPS SET AGHASH=@HASH WHERE AGID=@ID"; break;
                        case ALARM_GROUP_USER o: q.CommandText = "UPDATE ALARM_GROUP_USERS SET AGUHASH=@HASH WHERE AGUID=@ID"; break;
                        case ALARM_USER o: q.CommandText = "UPDATE ALARM_USERS SET AUHASH=@HASH WHERE AUID=@ID"; break;
                        case ALARM_SHIFT o: q.CommandText = "UPDATE ALARM_SHIFTS SET ASHASH=@HASH WHERE ASID=@ID"; break;
                        case ALARM_MUSK o: q.CommandText = "UPDATE ALARM_MUSKS SET AMHASH=@HASH WHERE AMID=@ID"; break;
                        case GATEWAY o: q.CommandText = "UPDATE GATEWAYS SET GHASH=@HASH WHERE GID=@ID"; break;
                        case NODE o: q.CommandText = "UPDATE NODES SET NHASH=@HASH WHERE NID=@ID"; break;
                        case VERSION o: q.CommandText = "UPDATE VERSIONS SET VHASH=@HASH WHERE VID=@ID"; break;
                        case WORKSTATION o: q.CommandText = "UPDATE WORKSTATIONS SET WHASH=@HASH WHERE WID=@ID"; break;
                        case PERMISSION o: q.CommandText = "UPDATE PERMISSIONS SET PHASH=@HASH WHERE PID=@ID"; break;
                        case USER o: q.CommandText = "UPDATE USERS SET UHASH=@HASH WHERE UID=@ID"; break;
                        case PROFILE o: q.CommandText = "UPDATE PROFILES SET PHASH=@HASH WHERE PID=@ID"; break;
                        case TRACE o: q.CommandText = "UPDATE TRACES SET THASH=@HASH WHERE TID=@ID"; break;
                        case EVENT o: q.CommandText = "UPDATE EVENTS SET EHASH=@HASH WHERE EID=@ID"; break;
                        case BRANCH o: q.CommandText = "UPDATE BRANCHES SET BHASH=@HASH WHERE BID=@ID"; break;
                        case FRIDGE o: q.CommandText = "UPDATE FRIDGES SET FHASH=@HASH WHERE FID=@ID"; break;
                        case DATALOGGER o: q.CommandText = "UPDATE DATALOGGERS SET DHASH=@HASH WHERE DID=@ID"; break;
                        case HISTORY o: q.CommandText = "UPDATE HISTORY SET HHASH=@HASH WHERE HID=@ID"; break;
                        case ERROR o: q.CommandText = "UPDATE ERRORS SET EHASH=@HASH WHERE EID=@ID"; break;
                        case FRIDGEPROFILE o: q.CommandText = "UPDATE FRIDGEPROFILES SET FPHASH=@HASH WHERE FPID=@ID"; break;
                        case RECORDING o: q.CommandText = "UPDATE RECORDINGS SET RHASH=@HASH WHERE RID=@ID"; break;
                        case JOB o: q.CommandText = "UPDATE JOBS SET JHASH=@HASH WHERE JID=@ID"; break;
                    }
                    // The id read back from the INSERT selects exactly the row that was just
                    // added.
                    q.Parameters.AddWithValue("@ID", i.Id);
                    // The value that `DoHash` has just stored on the record.
                    q.Parameters.AddWithValue("@HASH", i.Hash);
                    q.Prepare();

                    // True only when exactly one row was changed. Zero or more than one both give
                    // false.
                    return q.ExecuteNonQuery() == 1;
                }
            }
            catch(Exception e)
            {
                // Errors whose message begins with "Duplicated" are also written to the console.
                // After that, every exception takes the same path below.
                if (e.Message.StartsWith("Duplicated")) {
                        Console.WriteLine(e.Message);
                }
                // Every exception is passed to `Error` along with `name`. This covers server
                // errors, a type with no command text and index errors from recordings.
                Error(name, e);
                // Any exception gives false, whichever statement raised it. If the INSERT had
                // already succeeded, its row remains in the table.
                return false;
            }
            finally
            {
                // Lowered on every exit from the `try`, whether it is a normal return, the early
                // false or an exception.
                busy = false;
            }
        }

}

}
