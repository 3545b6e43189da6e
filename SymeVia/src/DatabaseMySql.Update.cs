/*
 * Writes one in-memory record back to its MySQL row, found by its Id. Update returns false at once
 * if Check fails; otherwise it marks the object busy and picks an UPDATE statement by the record's
 * runtime type. It then binds that type's fields as named parameters, recomputes the record's hash
 * under the requested or latest version, and stores the hash in the same statement. Absent values
 * (null references, NaN doubles, empty nullables and some sentinel dates) are written as SQL NULL.
 * The call succeeds only when exactly one row is affected; any exception is passed to Error and
 * becomes false, and the busy flag is cleared on every path through the try block.
 */
using System;
using MySqlConnector;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {
        /// <summary>
        /// Saves every mapped field of i plus a freshly computed hash. v selects the hash version:
        /// the default V_NONE means VERSION.Last(), and any other value is passed to DoHash
        /// unchanged. Returns false in three cases: Check fails, the statement does not affect
        /// exactly one row, or anything throws. A null i matches no type pattern, so i.Id throws
        /// inside the try and the call returns false through the catch.
        /// </summary>
        public override bool Update(ITEM i, VERSION.VERSIONS v = VERSION.VERSIONS.V_NONE)
        {
            // This check sits outside the try block, so a failure here leaves LastDBError and busy
            // exactly as they were and calls nothing else.
            if (!Check())
                return false;

            try
            {
                // Cleared at the start of each attempt, so an error left from an earlier call does
                // not linger into this one.
                LastDBError = null;
                // busy is raised inside the try so that the finally block below lowers it again on
                // every exit, whether by a normal return or through the catch.
                busy = true;

                // The command runs on the connection field shared by this partial class. It is
                // created just before the using block and disposed by it, so every exit path
                // releases it.
                MySqlCommand c = new MySqlCommand
                {
                    Connection = connection
                };
                using (c)
                {
                    // This first switch only chooses the SQL text; the second switch further down
                    // binds the values. Both switches must list the same types, and each
                    // placeholder here must be bound under the same name there. Cases are tested
                    // from top to bottom, and the first matching type pattern wins. Every text
                    // ends in a WHERE on the table's key column compared with @ID, and one shared
                    // ID parameter fills it.
                    switch (i)
                    {
                        case STATUS _:
                            // Column names carry the table's letter prefix (S here), while
                            // placeholders drop it. SSTATUS receives the integer form of the Alarm
                            // enum, and SUNIQUE receives Unique.
                            c.CommandText = "UPDATE STATUS SET " +
                                            "SBRANCH=@BRANCH,SFRIDGE=@FRIDGE,SNODE=@NODE,SSENSOR=@SENSOR,SCHANNEL=@CHANNEL,SUNIT=@UNIT,SFORMAT=@FORMAT," +
                                            "SWHEN=@WHEN,SMIN=@MIN,SVALUE=@VALUE,SMAX=@MAX,SSTATUS=@STATUS,SBATTERY=@BATTERY,SSIGNAL=@SIGNAL," +
                                            "SUNIQUE=@UNIQUE,SHASH=@HASH " +
                                            "WHERE SID=@ID";
                            break;
                        case VERSION _:
                            // Only the name, the from value and the hash can change; the key VID
                            // selects the row.
                            c.CommandText = "UPDATE VERSIONS SET " +
                                            "VNAME=@NAME,VFROM=@FROM,VHASH=@HASH " +
                                            "WHERE VID=@ID";
                            break;
                        case RECEIVED_NODE _:
                            // Only the timestamp, the serial and the hash are rewritten for a
                            // received node.
                            c.CommandText = "UPDATE RECEIVED_NODES SET " +
                                            "RNWHEN=@WHEN,RNSERIAL=@SERIAL,RNHASH=@HASH " +
                                            "WHERE RNID=@ID";
                            break;
                        case LICENSE _:
                            // The LMAC column is filled from the record's MID property, bound as
                            // @MAC below.
                            c.CommandText = "UPDATE LICENSES SET " +
                                            "LMAC=@MAC,LWHEN=@WHEN,LCOUNT=@COUNT,LEXPIRY=@EXPIRY,LHASH=@HASH " +
                                            "WHERE LID=@ID";
                            break;
                        case COMMAND _:
                            // Besides the command's own fields, the statement rewrites the
                            // workstation and user stamps (CWID, CWNAME, CUID, CULOGIN) taken from
                            // the COMMAND record.
                            c.CommandText = "UPDATE COMMANDS SET " +
                                            "CWHEN=@WHEN,CWHAT=@WHAT,CDATA=@DATA,CSTATUS=@STATUS,CDESTINATION=@DESTINATION,CRESULT=@RESULT," +
                                            "CWID=@WID,CWNAME=@WNAME,CUID=@UID,CULOGIN=@ULOGIN," +
                                            "CHASH=@HASH " +
                                            "WHERE CID=@ID";
                            break;
                        case CONFIGURATION _:
                            // CID is the key column of CONFIGURATIONS here, in the same way it is
                            // for COMMANDS above; the two statements target different tables.
                            c.CommandText = "UPDATE CONFIGURATIONS SET " +
                                            "CTYPE=@TYPE,CVERSION=@VERSION,CWHEN=@WHEN,CLEVEL=@LEVEL,CDATA=@DATA,CHASH=@HASH " +
                                            "WHERE CID=@ID";
                            break;
                        case ALARM_GROUP _:
                            c.CommandText = "UPDATE ALARM_GROUPS SET " +
                                            "AGNAME=@NAME,AGDESCRIPTION=@DESCRIPTION,AGENABLED=@ENABLED,AGDELETED=@DELETED,AGHASH=@HASH " +
                                            "WHERE AGID=@ID";
                            break;
                        case ALARM_GROUP_USER _:
                            // Both foreign keys of the link row can change: @AGID takes the group
                            // id and @AUID takes the user id.
                            c.CommandText = "UPDATE ALARM_GROUP_USERS SET " +
                                            "AGUAGID=@AGID,AGUAUID=@AUID,AGUHASH=@HASH " +
                                            "WHERE AGUID=@ID";
                            break;
                        case ALARM_USER _:
                            c.CommandText = "UPDATE ALARM_USERS SET " +
                                            "AUNAME=@NAME,AUDESCRIPTION=@DESCRIPTION,AUEMAIL=@EMAIL,AUPHONE=@PHONE,AUENABLED=@ENABLED,AUDELETED=@DELETED,AUHASH=@HASH " +
                                            "WHERE AUID=@ID";
                            break;
                        case ALARM_SHIFT _:
                            // ASDATA is filled from the shift's Repeat.Data, or NULL when that is
                            // null.
                            c.CommandText = "UPDATE ALARM_SHIFTS SET " +
                                            "ASAUID=@AUID,ASNAME=@NAME,ASFROM=@FROM,ASTO=@TO,ASMODE=@MODE,ASTYPE=@TYPE,ASDATA=@DATA,ASHASH=@HASH " +
                                            "WHERE ASID=@ID";
                            break;
                        case ALARM_MUSK _:
                            // The alarm type, source and destination columns receive the integer
                            // forms of their enums; the id and channel columns receive the values
                            // as they are.
                            c.CommandText = "UPDATE ALARM_MUSKS SET " +
                                            "AMALARMTYPE=@ALARMTYPE,AMSOURCE=@SOURCE,AMSOURCEID=@SOURCEID,AMSOURCECHANNEL=@SOURCECHANNEL,AMDESTINATION=@DESTINATION,AMDESTINATIONID=@DESTINATIONID,AMHASH=@HASH " +
                                            "WHERE AMID=@ID";
                            break;
                        case GATEWAY _:
                            c.CommandText = "UPDATE GATEWAYS SET " +
                                            "GNAME=@NAME,GTYPE=@TYPE,GDATA=@DATA,GVERSION=@VERSION,GHASH=@HASH " +
                                            "WHERE GID=@ID";
                            break;
                        case NODE _:
                            // NPENDING, NUPDATED and NFID are written as given. NDATA is NULL when
                            // the node's Data is null.
                            c.CommandText = "UPDATE NODES SET " +
                                            "NUID=@UID,NSENSOR=@SENSOR,NTYPE=@TYPE,NDATA=@DATA,NPENDING=@PENDING,NUPDATED=@UPDATED,NFID=@FID,NDELETED=@DELETED,NHASH=@HASH " +
                                            "WHERE NID=@ID";
                            break;
                        case WORKSTATION _:
                            // WLAST becomes NULL when the workstation's Last equals
                            // DateTime.MinValue.
                            c.CommandText = "UPDATE WORKSTATIONS SET " +
                                            "WNAME=@NAME,WDESCRIPTION=@DESCRIPTION,WWHEN=@WHEN,WTYPE=@TYPE,WENABLED=@ENABLED,WLAST=@LAST,WDELETED=@DELETED,WHASH=@HASH " +
                                            "WHERE WID=@ID";
                            break;
                        case PERMISSION _:
                            c.CommandText = "UPDATE PERMISSIONS SET " +
                                            "PUID=@UID,PDATA=@DATA,PHASH=@HASH " +
                                            "WHERE PID=@ID";
                            break;
                        case USER _:
                            // USIGNATURE and ULAST may become NULL (null signature, Last equal to
                            // DateTime.MinValue). Every other user column is written as given,
                            // UPASSWORD included.
                            c.CommandText = "UPDATE USERS SET " +
                                            "ULOGIN=@LOGIN,UFIRSTNAME=@FIRSTNAME,ULASTNAME=@LASTNAME,USIGNATURE=@SIGNATURE,UPASSWORD=@PASSWORD,ULEVEL=@LEVEL,UEXPIRY=@EXPIRY,UENABLED=@ENABLED,ULAST=@LAST,UDELETED=@DELETED,UHASH=@HASH " +
                                            "WHERE UID=@ID";
                            break;
                        case PROFILE _:
                            // The placeholder order here differs from the binding order below (for
                            // example, PMIN is bound before PMAX). This is harmless because
                            // parameters are matched by name, not by position.
                            c.CommandText = "UPDATE PROFILES SET " +
                                            "PNAME=@NAME,PLABEL=@LABEL,PRATE=@RATE,PACTIVATIONENERGY=@ACTIVATIONENERGY," +
                                            "PABSOLUTEMAX=@ABSOLUTEMAX,PMAX=@MAX,PMIN=@MIN,PABSOLUTEMIN=@ABSOLUTEMIN,PHMAX=@HMAX,PHMIN=@HMIN," +
                                            "PMAXHYST=@MAXHYST,PMINHYST=@MINHYST,PHMAXHYST=@HMAXHYST,PHMINHYST=@HMINHYST,PPMAX=@PMAX,PPMIN=@PMIN,PPMINHYST=@PMINHYST,PPMAXHYST=@PMAXHYST," +
                                            "PDELETED=@DELETED,PHASH=@HASH " +
                                            "WHERE PID=@ID";
                            break;
                        case TRACE _:
                            // Besides the trace content, the statement rewrites the audit columns
                            // (audited flag, date, auditor id and name), so a change to those
                            // fields is saved through this path.
                            c.CommandText = "UPDATE TRACES SET " +
                                            "TWHEN=@WHEN,TWID=@WID,TWNAME=@WNAME,TUID=@UID,TULOGIN=@ULOGIN,TACTION=@ACTION,TWHAT=@WHAT,TBEFORE=@BEFORE,TAFTER=@AFTER," +
                                            "TAUDITED=@AUDITED,TAUDITEDON=@AUDITEDON,TAUDITORID=@AUDITORID,TAUDITORNAME=@AUDITORNAME," +
                                            "THASH=@HASH " +
                                            "WHERE TID=@ID";
                            break;
                        case EVENT _:
                            c.CommandText = "UPDATE EVENTS SET " +
                                            "EWHEN=@WHEN,ETYPE=@TYPE,ESOURCE=@SOURCE,EGROUP=@GROUP,EDESCRIPTION=@DESCRIPTION,EVIEWEDON=@VIEWEDON,EVIEWER=@VIEWER,ECOMMENT=@COMMENT,EHASH=@HASH " +
                                            "WHERE EID=@ID";
                            break;
                        case BRANCH _:
                            c.CommandText = "UPDATE BRANCHES SET " +
                                            "BNAME=@NAME,BLABEL=@LABEL,BREFERENCE=@REFERENCE,BDELETED=@DELETED,BHASH=@HASH " +
                                            "WHERE BID=@ID";
                            break;
                        case FRIDGE _:
                            // FBID, FPID and FDID are written from BId, PId and DId as they are,
                            // together with the temperature, humidity and delta-pressure values.
                            c.CommandText = "UPDATE FRIDGES SET " +
                                            "FNAME=@NAME,FBID=@BID,FPID=@PID,FLABEL=@LABEL,FUNIT=@UNIT,FNOTE=@NOTE,FTEMPERATURE=@TEMPERATURE,FHUMIDITY=@HUMIDITY,FDELTAPRESSURE=@DELTAPRESSURE,FDID=@DID,FDELETED=@DELETED,FHASH=@HASH " +
                                            "WHERE FID=@ID";
                            break;
                        case DATALOGGER _:
                            c.CommandText = "UPDATE DATALOGGERS SET " +
                                            "DNAME=@NAME,DEXPIRY=@EXPIRY,DBATTERYVALUE=@BATTERYVALUE,DHASH=@HASH " +
                                            "WHERE DID=@ID";
                            break;
                        case HISTORY _:
                            // HTO becomes NULL when the record's To equals DateTime.MaxValue.
                            c.CommandText = "UPDATE HISTORY SET " +
                                            "HFID=@FID,HFROM=@FROM,HTO=@TO,HNAME=@NAME,HEXPIRY=@EXPIRY,HBATTERYVALUE=@BATTERYVALUE,HHASH=@HASH " +
                                            "WHERE HID=@ID";
                            break;
                        case ERROR _:
                            c.CommandText = "UPDATE ERRORS SET " +
                                            "EFID=@FID,EWHEN=@WHEN,EDESCRIPTION=@DESCRIPTION,ECORRECTION=@CORRECTION,ECLOSED=@CLOSED,ENOTE=@NOTE,EMODE=@MODE,EHASH=@HASH " +
                                            "WHERE EID=@ID";
                            break;
                        case FRIDGEPROFILE _:
                            c.CommandText = "UPDATE FRIDGEPROFILES SET " +
                                            "FPFID=@FID,FPPID=@PID,FPHASH=@HASH " +
                                            "WHERE FPID=@ID";
                            break;
                        case RECORDING _:
                            // The ten value columns RVALUE0 to RVALUE9 are filled by a loop in the
                            // second switch, using placeholders built as "@VALUE" plus the index.
                            c.CommandText = "UPDATE RECORDINGS SET " +
                                            "RFID=@FID,RRECEIVED=@RECEIVED,RWHEN=@WHEN,RVALUE0=@VALUE0,RVALUE1=@VALUE1,RVALUE2=@VALUE2,RVALUE3=@VALUE3,RVALUE4=@VALUE4,RVALUE5=@VALUE5,RVALUE6=@VALUE6,RVALUE7=@VALUE7,RVALUE8=@VALUE8,RVALUE9=@VALUE9,RHASH=@HASH " +
                                            "WHERE RID=@ID";
                            break;
                        case JOB _:
                            // The four optional JOB columns below become NULL when their source is
                            // null or empty: JREPEAT, JPARAMETERS, JREPORT, and the run dates
                            // JLASTRUN and JNEXTRUN.
                            c.CommandText = "UPDATE JOBS SET " +
                                            "JNAME=@NAME,JSERVER=@SERVER,JENABLED=@ENABLED,JACTION=@ACTION," +
                                            "JDESTINATION=@DESTINATION,JFORMAT=@FORMAT," +
                                            "JREPEATTYPE=@REPEATTYPE,JREPEAT=@REPEAT,JPARAMETERS=@PARAMETERS,JREPORT=@REPORT," +
                                            "JLASTRUN=@LASTRUN,JLASTRESULT=@LASTRESULT,JNEXTRUN=@NEXTRUN," +
                                            "JHASH=@HASH " +
                                            "WHERE JID=@ID";
                            break;
                    }

                    // Added once for every type, since each WHERE clause compares its key column
                    // with @ID. ID is written without the @ prefix used by the per-type names;
                    // HASH below is written the same way.
                    c.Parameters.AddWithValue("ID", i.Id);
                    switch (i)
                    {
                        // Six STATUS values may be absent: an empty When, or NaN in Min, Value,
                        // Max, Battery or Signal. Each of these is bound as DBNull, so the column
                        // holds NULL instead of a NaN or a default.
                        case STATUS _STATUS:
                            c.Parameters.AddWithValue("@BRANCH", _STATUS.Branch);
                            c.Parameters.AddWithValue("@FRIDGE", _STATUS.Fridge);
                            c.Parameters.AddWithValue("@NODE", _STATUS.Node);
                            c.Parameters.AddWithValue("@SENSOR", _STATUS.Sensor);
                            c.Parameters.AddWithValue("@CHANNEL", _STATUS.Channel);
                            c.Parameters.AddWithValue("@UNIT", _STATUS.Unit);
                            c.Parameters.AddWithValue("@FORMAT", _STATUS.Format);
                            if (_STATUS.When.HasValue)
                                c.Parameters.AddWithValue("@WHEN", _STATUS.When);
                            else
                                c.Parameters.AddWithValue("@WHEN", DBNull.Value);
                            // Example: Min = double.NaN takes the else branch and SMIN becomes
                            // NULL; Min = 2.5 is stored as 2.5. Value, Max, Battery and Signal
                            // follow the same test.
                            if (!double.IsNaN(_STATUS.Min))
                                c.Parameters.AddWithValue("@MIN", _STATUS.Min);
                            else
                                c.Parameters.AddWithValue("@MIN", DBNull.Value);
                            if (!double.IsNaN(_STATUS.Value))
                                c.Parameters.AddWithValue("@VALUE", _STATUS.Value);
                            else
                                c.Parameters.AddWithValue("@VALUE", DBNull.Value);
                            if (!double.IsNaN(_STATUS.Max))
                                c.Parameters.AddWithValue("@MAX", _STATUS.Max);
                            else
                                c.Parameters.AddWithValue("@MAX", DBNull.Value);
                            // The Alarm enum is stored as its integer value under the placeholder
                            // @STATUS, which matches neither the property name nor the type name.
                            c.Parameters.AddWithValue("@STATUS", (int)_STATUS.Alarm);
                            if (!double.IsNaN(_STATUS.Battery))
                                c.Parameters.AddWithValue("@BATTERY", _STATUS.Battery);
                            else
                                c.Parameters.AddWithValue("@BATTERY", DBNull.Value);
                            if (!double.IsNaN(_STATUS.Signal))
                                c.Parameters.AddWithValue("@SIGNAL", _STATUS.Signal);
                            else
                                c.Parameters.AddWithValue("@SIGNAL", DBNull.Value);
                            c.Parameters.AddWithValue("@UNIQUE", _STATUS.Unique);
                            break;
                        case VERSION _VERSION:
                            c.Parameters.AddWithValue("@NAME", _VERSION.Name);
                            c.Parameters.AddWithValue("@FROM", _VERSION.From);
                            break;
                        case RECEIVED_NODE _RECEIVED_NODE:
                            c.Parameters.AddWithValue("@WHEN", _RECEIVED_NODE.When);
                            c.Parameters.AddWithValue("@SERIAL", _RECEIVED_NODE.Serial);
                            break;
                        case LICENSE _LICENCE:
                            // The LICENSE property read here is MID, not a property named after
                            // the MAC column.
                            c.Parameters.AddWithValue("@MAC", _LICENCE.MID);
                            c.Parameters.AddWithValue("@WHEN", _LICENCE.When);
                            c.Parameters.AddWithValue("@COUNT", _LICENCE.Count);
                            c.Parameters.AddWithValue("@EXPIRY", _LICENCE.Expiry);
                            break;
                        case COMMAND _COMMAND:
                            c.Parameters.AddWithValue("@WHEN", _COMMAND.When);
                            c.Parameters.AddWithValue("@WHAT", _COMMAND.What);
                            // A null Data is written as NULL; a non-null value is passed on as it
                            // is.
                            if (_COMMAND.Data != null)
                                c.Parameters.AddWithValue("@DATA", _COMMAND.Data);
                            else
                                c.Parameters.AddWithValue("@DATA", DBNull.Value);
                            // The Status enum is stored as its integer value in CSTATUS.
                            c.Parameters.AddWithValue("@STATUS", (int)_COMMAND.Status);
                            c.Parameters.AddWithValue("@DESTINATION", _COMMAND.Destination);
                            c.Parameters.AddWithValue("@RESULT", _COMMAND.Result);
                            c.Parameters.AddWithValue("@WID", _COMMAND.CWId);
                            c.Parameters.AddWithValue("@WNAME", _COMMAND.CWName);
                            c.Parameters.AddWithValue("@UID", _COMMAND.CUId);
                            c.Parameters.AddWithValue("@ULOGIN", _COMMAND.CULogin);
                            break;
                        case CONFIGURATION _CONFIGURATION:
                            // The configuration Type enum is stored as an integer. Version, When
                            // and Level are passed as they are.
                            c.Parameters.AddWithValue("@TYPE", (int)_CONFIGURATION.Type);
                            c.Parameters.AddWithValue("@VERSION", _CONFIGURATION.Version);
                            c.Parameters.AddWithValue("@WHEN", _CONFIGURATION.When);
                            c.Parameters.AddWithValue("@LEVEL", _CONFIGURATION.Level);
                            if (_CONFIGURATION.Data != null)
                                c.Parameters.AddWithValue("@DATA", _CONFIGURATION.Data);
                            else
                                c.Parameters.AddWithValue("@DATA", DBNull.Value);
                            break;
                        case ALARM_GROUP _ALARM_GROUP:
                            c.Parameters.AddWithValue("@NAME", _ALARM_GROUP.Name);
                            c.Parameters.AddWithValue("@DESCRIPTION", _ALARM_GROUP.Description);
                            c.Parameters.AddWithValue("@ENABLED", _ALARM_GROUP.Enabled);
                            c.Parameters.AddWithValue("@DELETED", _ALARM_GROUP.Deleted);
                            break;
                        case ALARM_GROUP_USER _ALARM_GROUP_USER:
                            c.Parameters.AddWithValue("@AGID", _ALARM_GROUP_USER.GId);
                            c.Parameters.AddWithValue("@AUID", _ALARM_GROUP_USER.UId);
                            break;
                        case ALARM_USER _ALARM_USER:
                            c.Parameters.AddWithValue("@NAME", _ALARM_USER.Name);
                            c.Parameters.AddWithValue("@DESCRIPTION", _ALARM_USER.Description);
                            c.Parameters.AddWithValue("@EMAIL", _ALARM_USER.EMail);
                            c.Parameters.AddWithValue("@PHONE", _ALARM_USER.Phone);
                            c.Parameters.AddWithValue("@ENABLED", _ALARM_USER.Enabled);
                            c.Parameters.AddWithValue("@DELETED", _ALARM_USER.Deleted);
                            break;
                        case ALARM_SHIFT _ALARM_SHIFT:
                            c.Parameters.AddWithValue("@AUID", _ALARM_SHIFT.AUId);
                            c.Parameters.AddWithValue("@NAME", _ALARM_SHIFT.Name);
                            c.Parameters.AddWithValue("@FROM", _ALARM_SHIFT.From);
                            c.Parameters.AddWithValue("@TO", _ALARM_SHIFT.To);
                            c.Parameters.AddWithValue("@MODE", _ALARM_SHIFT.Mode);
                            c.Parameters.AddWithValue("@TYPE", _ALARM_SHIFT.Type);
                            // The value for ASDATA comes from the Data member of the shift's
                            // Repeat object. Only a null Data is turned into NULL.
                            if (_ALARM_SHIFT.Repeat.Data != null)
                                c.Parameters.AddWithValue("@DATA", _ALARM_SHIFT.Repeat.Data);
                            else
                                c.Parameters.AddWithValue("@DATA", DBNull.Value);
                            break;
                        case ALARM_MUSK _MUSK:
                            // Type, Source and Destination are enums and are cast to int.
                            // SourceId, SourceChannel and DestinationId are passed as they are.
                            c.Parameters.AddWithValue("@ALARMTYPE", (int)_MUSK.Type);
                            c.Parameters.AddWithValue("@SOURCE", (int)_MUSK.Source);
                            c.Parameters.AddWithValue("@SOURCEID", _MUSK.SourceId);
                            c.Parameters.AddWithValue("@SOURCECHANNEL", _MUSK.SourceChannel);
                            c.Parameters.AddWithValue("@DESTINATION", (int)_MUSK.Destination);
                            c.Parameters.AddWithValue("@DESTINATIONID", _MUSK.DestinationId);
                            break;
                        case GATEWAY _GATEWAY:
                            c.Parameters.AddWithValue("@NAME", _GATEWAY.Name);
                            // The gateway Type enum is stored as an integer. A null Data becomes
                            // NULL, and Version follows unchanged.
                            c.Parameters.AddWithValue("@TYPE", (int)_GATEWAY.Type);
                            if (_GATEWAY.Data != null)
                                c.Parameters.AddWithValue("@DATA", _GATEWAY.Data);
                            else
                                c.Parameters.AddWithValue("@DATA", DBNull.Value);
                            c.Parameters.AddWithValue("@VERSION", _GATEWAY.Version);
                            break;
                        case NODE _NODE:
                            c.Parameters.AddWithValue("@UID", _NODE.UId);
                            c.Parameters.AddWithValue("@SENSOR", _NODE.Sensor);
                            // The node Type is stored as an integer. Pending, Updated, FId and
                            // Deleted are passed as they are.
                            c.Parameters.AddWithValue("@TYPE", (int)_NODE.Type);
                            if (_NODE.Data != null)
                                c.Parameters.AddWithValue("@DATA", _NODE.Data);
                            else
                                c.Parameters.AddWithValue("@DATA", DBNull.Value);
                            c.Parameters.AddWithValue("@PENDING", _NODE.Pending);
                            c.Parameters.AddWithValue("@UPDATED", _NODE.Updated);
                            c.Parameters.AddWithValue("@FID", _NODE.FId);
                            c.Parameters.AddWithValue("@DELETED", _NODE.Deleted);
                            break;
                        case WORKSTATION _WORKSTATION:
                            c.Parameters.AddWithValue("@NAME", _WORKSTATION.Name);
                            c.Parameters.AddWithValue("@DESCRIPTION", _WORKSTATION.Description);
                            c.Parameters.AddWithValue("@WHEN", _WORKSTATION.When);
                            c.Parameters.AddWithValue("@TYPE", (int)_WORKSTATION.Type);
                            c.Parameters.AddWithValue("@ENABLED", _WORKSTATION.Enabled);
                            // DateTime.MinValue is treated as no value and stored as NULL; any
                            // other date is stored unchanged. USER applies the same rule to its
                            // Last field.
                            if (_WORKSTATION.Last != DateTime.MinValue)
                                c.Parameters.AddWithValue("@LAST", _WORKSTATION.Last);
                            else
                                c.Parameters.AddWithValue("@LAST", DBNull.Value);
                            c.Parameters.AddWithValue("@DELETED", _WORKSTATION.Deleted);
                            break;
                        case PERMISSION _PERMISSION:
                            c.Parameters.AddWithValue("@UID", _PERMISSION.UId);
                            // PDATA is filled from the SData member of PERMISSION rather than from
                            // a Data property.
                            c.Parameters.AddWithValue("@DATA", _PERMISSION.SData);
                            break;
                        case USER _USER:
                            c.Parameters.AddWithValue("@LOGIN", _USER.Login);
                            c.Parameters.AddWithValue("@FIRSTNAME", _USER.FirstName);
                            c.Parameters.AddWithValue("@LASTNAME", _USER.LastName);
                            // A null Signature becomes NULL; otherwise the value is passed as it
                            // is.
                            if (_USER.Signature != null)
                                c.Parameters.AddWithValue("@SIGNATURE", _USER.Signature);
                            else
                                c.Parameters.AddWithValue("@SIGNATURE", DBNull.Value);
                            c.Parameters.AddWithValue("@PASSWORD", _USER.Password);
                            // The user Level enum is stored as its integer value in ULEVEL.
                            c.Parameters.AddWithValue("@LEVEL", (int)_USER.Level);
                            c.Parameters.AddWithValue("@EXPIRY", _USER.Expiry);
                            c.Parameters.AddWithValue("@ENABLED", _USER.Enabled);
                            if (_USER.Last != DateTime.MinValue)
                                c.Parameters.AddWithValue("@LAST", _USER.Last);
                            else
                                c.Parameters.AddWithValue("@LAST", DBNull.Value);
                            c.Parameters.AddWithValue("@DELETED", _USER.Deleted);
                            break;
                        // Every PROFILE limit and hysteresis value is passed as it is. Unlike
                        // STATUS, this branch applies no NaN-to-NULL conversion.
                        case PROFILE _PROFILE:
                            c.Parameters.AddWithValue("@NAME", _PROFILE.Name);
                            c.Parameters.AddWithValue("@LABEL", _PROFILE.Label);
                            c.Parameters.AddWithValue("@RATE", _PROFILE.Rate);
                            c.Parameters.AddWithValue("@ACTIVATIONENERGY", _PROFILE.ActivationEnergy);
                            c.Parameters.AddWithValue("@ABSOLUTEMAX", _PROFILE.AbsoluteMax);
                            c.Parameters.AddWithValue("@MAX", _PROFILE.Max);
                            c.Parameters.AddWithValue("@MIN", _PROFILE.Min);
                            c.Parameters.AddWithValue("@ABSOLUTEMIN", _PROFILE.AbsoluteMin);
                            c.Parameters.AddWithValue("@HMAX", _PROFILE.HMax);
                            c.Parameters.AddWithValue("@HMIN", _PROFILE.HMin);
                            c.Parameters.AddWithValue("@MAXHYST", _PROFILE.MaxHyst);
                            c.Parameters.AddWithValue("@MINHYST", _PROFILE.MinHyst);
                            c.Parameters.AddWithValue("@HMAXHYST", _PROFILE.HMaxHyst);
                            c.Parameters.AddWithValue("@HMINHYST", _PROFILE.HMinHyst);
                            c.Parameters.AddWithValue("@PMIN", _PROFILE.PMin);
                            c.Parameters.AddWithValue("@PMAX", _PROFILE.PMax);
                            c.Parameters.AddWithValue("@PMINHYST", _PROFILE.PMinHyst);
                            c.Parameters.AddWithValue("@PMAXHYST", _PROFILE.PMaxHyst);
                            c.Parameters.AddWithValue("@DELETED", _PROFILE.Deleted);
                            break;
                        case TRACE _TRACE:
                            c.Parameters.AddWithValue("@WHEN", _TRACE.When);
                            c.Parameters.AddWithValue("@WID", _TRACE.WId);
                            c.Parameters.AddWithValue("@WNAME", _TRACE.WName);
                            c.Parameters.AddWithValue("@UID", _TRACE.UId);
                            c.Parameters.AddWithValue("@ULOGIN", _TRACE.ULogin);
                            // The trace Action enum is stored as an integer. The audit fields
                            // below are passed as they are, with no null conversion.
                            c.Parameters.AddWithValue("@ACTION", (int)_TRACE.Action);
                            c.Parameters.AddWithValue("@WHAT", _TRACE.What);
                            c.Parameters.AddWithValue("@BEFORE", _TRACE.Before);
                            c.Parameters.AddWithValue("@AFTER", _TRACE.After);
                            c.Parameters.AddWithValue("@AUDITED", _TRACE.Audited);
                            c.Parameters.AddWithValue("@AUDITEDON", _TRACE.AuditedOn);
                            c.Parameters.AddWithValue("@AUDITORID", _TRACE.AuditorId);
                            c.Parameters.AddWithValue("@AUDITORNAME", _TRACE.AuditorName);
                            break;
                        case EVENT _EVENT:
                            c.Parameters.AddWithValue("@WHEN", _EVENT.When);
                            // The event Type is stored as an integer. ViewedOn, Viewer and Comment
                            // are passed as they are.
                            c.Parameters.AddWithValue("@TYPE", (int)_EVENT.Type);
                            c.Parameters.AddWithValue("@SOURCE", _EVENT.Source);
                            c.Parameters.AddWithValue("@GROUP", _EVENT.Group);
                            c.Parameters.AddWithValue("@DESCRIPTION", _EVENT.Description);
                            c.Parameters.AddWithValue("@VIEWEDON", _EVENT.ViewedOn);
                            c.Parameters.AddWithValue("@VIEWER", _EVENT.Viewer);
                            c.Parameters.AddWithValue("@COMMENT", _EVENT.Comment);
                            break;
                        case BRANCH _BRANCH:
                            c.Parameters.AddWithValue("@NAME", _BRANCH.Name);
                            c.Parameters.AddWithValue("@LABEL", _BRANCH.Label);
                            c.Parameters.AddWithValue("@REFERENCE", _BRANCH.Reference);
                            c.Parameters.AddWithValue("@DELETED", _BRANCH.Deleted);
                            break;
                        case FRIDGE _FRIDGE:
                            c.Parameters.AddWithValue("@NAME", _FRIDGE.Name);
                            // BId, PId and DId fill the FBID, FPID and FDID columns. The
                            // measurement fields and Deleted follow unchanged.
                            c.Parameters.AddWithValue("@BID", _FRIDGE.BId);
                            c.Parameters.AddWithValue("@PID", _FRIDGE.PId);
                            c.Parameters.AddWithValue("@LABEL", _FRIDGE.Label);
                            c.Parameters.AddWithValue("@UNIT", _FRIDGE.Unit);
                            c.Parameters.AddWithValue("@NOTE", _FRIDGE.Note);
                            c.Parameters.AddWithValue("@TEMPERATURE", _FRIDGE.Temperature);
                            c.Parameters.AddWithValue("@HUMIDITY", _FRIDGE.Humidity);
                            c.Parameters.AddWithValue("@DELTAPRESSURE", _FRIDGE.DeltaPressure);
                            c.Parameters.AddWithValue("@DID", _FRIDGE.DId);
                            c.Parameters.AddWithValue("@DELETED", _FRIDGE.Deleted);
                            break;
                        case DATALOGGER _DATALOGGER:
                            c.Parameters.AddWithValue("@NAME", _DATALOGGER.Name);
                            c.Parameters.AddWithValue("@EXPIRY", _DATALOGGER.Expiry);
                            // Unlike STATUS, a NaN battery value is written as 0 rather than NULL.
                            // After a round trip, a stored 0 cannot be told apart from a missing
                            // value. The record takes the 0 too, so its hash matches the row.
                            // HISTORY below follows the same rule.
                            c.Parameters.AddWithValue("@BATTERYVALUE",
                                                      double.IsNaN(_DATALOGGER.BatteryValue) ? (_DATALOGGER.BatteryValue = 0) : _DATALOGGER.BatteryValue);
                            break;
                        case HISTORY _HISTORY:
                            c.Parameters.AddWithValue("@FID", _HISTORY.FId);
                            c.Parameters.AddWithValue("@FROM", _HISTORY.From);
                            // DateTime.MaxValue is treated as no value and stored as NULL; any
                            // earlier date is stored unchanged.
                            if (_HISTORY.To != DateTime.MaxValue)
                                c.Parameters.AddWithValue("@TO", _HISTORY.To);
                            else
                                c.Parameters.AddWithValue("@TO", DBNull.Value);
                            c.Parameters.AddWithValue("@NAME", _HISTORY.Name);
                            c.Parameters.AddWithValue("@EXPIRY", _HISTORY.Expiry);
                            // Example: a BatteryValue of NaN sets _HISTORY.BatteryValue to 0 and
                            // binds 0; 3.1 stays 3.1. Because the record field itself changes,
                            // DoHash later hashes the 0.
                            c.Parameters.AddWithValue("@BATTERYVALUE",
                                                      double.IsNaN(_HISTORY.BatteryValue) ? (_HISTORY.BatteryValue = 0) : _HISTORY.BatteryValue);
                            break;
                        case ERROR _ERROR:
                            c.Parameters.AddWithValue("@FID", _ERROR.FId);
                            c.Parameters.AddWithValue("@WHEN", _ERROR.When);
                            c.Parameters.AddWithValue("@DESCRIPTION", _ERROR.Description);
                            c.Parameters.AddWithValue("@CORRECTION", _ERROR.Correction);
                            c.Parameters.AddWithValue("@CLOSED", _ERROR.Closed);
                            c.Parameters.AddWithValue("@NOTE", _ERROR.Note);
                            // The error Mode enum is stored as its integer value in EMODE.
                            c.Parameters.AddWithValue("@MODE", (int)_ERROR.Mode);
                            break;
                        case FRIDGEPROFILE _FRIDGEPROFILE:
                            c.Parameters.AddWithValue("@FID", _FRIDGEPROFILE.FId);
                            c.Parameters.AddWithValue("@PID", _FRIDGEPROFILE.PId);
                            break;
                        case RECORDING _RECORDING:
                            c.Parameters.AddWithValue("@FID", _RECORDING.FId);
                            c.Parameters.AddWithValue("@WHEN", _RECORDING.When);
                            // The loop reads What[0] to What[9], so What must hold at least ten
                            // entries. A shorter array throws IndexOutOfRangeException, which ends
                            // in the catch and returns false. Example: with n = 4 and What[4] =
                            // NaN, @VALUE4 is bound to NULL and RVALUE4 is cleared.
                            for (int n = 0; n < 10; n++)
                            {
                                if (!double.IsNaN(_RECORDING.What[n]))
                                    c.Parameters.AddWithValue("@VALUE" + n, _RECORDING.What[n]);
                                else
                                    c.Parameters.AddWithValue("@VALUE" + n, DBNull.Value);
                            }
                            // An empty Received becomes NULL; otherwise its Value is bound as is.
                            if (!_RECORDING.Received.HasValue)
                                c.Parameters.AddWithValue("@RECEIVED", DBNull.Value);
                            else
                                c.Parameters.AddWithValue("@RECEIVED", _RECORDING.Received.Value);
                            break;
                        case JOB _JOB:
                            c.Parameters.AddWithValue("@NAME", _JOB.Name);
                            c.Parameters.AddWithValue("@SERVER", _JOB.Server);
                            c.Parameters.AddWithValue("@ENABLED", _JOB.Enabled);
                            // Action, Format and RepeatType are enums and are stored as integers
                            // in JACTION, JFORMAT and JREPEATTYPE.
                            c.Parameters.AddWithValue("@ACTION", (int)_JOB.Action);
                            c.Parameters.AddWithValue("@DESTINATION", _JOB.Destination);
                            c.Parameters.AddWithValue("@FORMAT", (int)_JOB.Format);
                            c.Parameters.AddWithValue("@REPEATTYPE", (int)_JOB.RepeatType);
                            if (_JOB.Repeat.Data != null)
                                c.Parameters.AddWithValue("@REPEAT", _JOB.Repeat.Data);
                            else
                                c.Parameters.AddWithValue("@REPEAT", DBNull.Value);
                            // The lowercase parameters member feeds JPARAMETERS, and a null value
                            // becomes NULL.
                            if (_JOB.parameters != null)
                                c.Parameters.AddWithValue("@PARAMETERS", _JOB.parameters);
                            else
                                c.Parameters.AddWithValue("@PARAMETERS", DBNull.Value);
                            if (_JOB.Report != null)
                                c.Parameters.AddWithValue("@REPORT", _JOB.Report);
                            else
                                c.Parameters.AddWithValue("@REPORT", DBNull.Value);
                            // LastRun and NextRun are nullable. Each is bound through .Value when
                            // set, or as DBNull when empty; LastResult between them is passed as
                            // it is.
                            if (_JOB.LastRun.HasValue)
                                c.Parameters.AddWithValue("@LASTRUN", _JOB.LastRun.Value);
                            else
                                c.Parameters.AddWithValue("@LASTRUN", DBNull.Value);
                            c.Parameters.AddWithValue("@LASTRESULT", _JOB.LastResult);
                            if (_JOB.NextRun.HasValue)
                                c.Parameters.AddWithValue("@NEXTRUN", _JOB.NextRun.Value);
                            else
                                c.Parameters.AddWithValue("@NEXTRUN", DBNull.Value);
                            break;
                    }

                    // The hash is computed only after every other value is bound. By then the
                    // DATALOGGER and HISTORY branches may have replaced a NaN battery value with
                    // 0, so the hash covers what is written. DoHash is expected to set i.Hash,
                    // which the next line reads.
                    i.DoHash(v == VERSION.VERSIONS.V_NONE ? VERSION.Last() : v);
                    // Each SQL text ends its SET list with the table's hash column assigned from
                    // @HASH, so this single binding serves every type.
                    c.Parameters.AddWithValue("HASH", i.Hash);

                    // Prepare is called after all parameters, including HASH, have been added.
                    c.Prepare();
                    // ExecuteNonQuery returns a row count, and only a count of exactly 1 counts as
                    // success. If no row carries i.Id, the count is 0 and the method returns
                    // false. Leaving here runs the using disposal and then the finally block.
                    return c.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception e)
            {
                // Every exception raised after Check is reported through Error together with name
                // and becomes a false return, so callers see a bool rather than an exception. This
                // covers building, binding, hashing, preparing and executing the command.
                Error(name, e);
                return false;
            }
            finally
            {
                // Runs on every exit from the try block, normal or through the catch, so busy is
                // lowered once Update has entered the try.
                busy = false;
            }
        }
    }
}
