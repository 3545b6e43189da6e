/*
 * Represents one command addressed to a destination, together with the workstation and user that
 * created it. A command is built by one of the constructors or read back by Get. Hashing
 * fingerprints every field except Id and Hash. CommandString turns the What code into a localized
 * label. The string constants are the What codes and the OK/ERROR result texts. STATUS lists the
 * states a command can be in and is stored as an int.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Resources;

namespace SymeVia
{
    public class COMMAND : ITEM
    {
        #region Constants

        public static string CMD_GW_REBOOT = "GW_REBOOT";
        public static string CMD_GW_GET_DATETIME = "GW_GETDATETIME";
        public static string CMD_GW_SET_DATETIME = "GW_SETDATETIME";
        public static string CMD_NODE_UPDATE = "NODE_UPDATE";
        public static string CMD_NODE_RESET = "NODE_RESET";
        public static string CMD_NODE_ERASE_FLASH = "NODE_ERASE_FLASH";
        /// <summary>
        /// The value is "NODE_IDENTIFY", not a buzzer-named code, but CommandString maps it to the
        /// strCommand_NODE_PLAY_BUZZER resource key.
        /// </summary>
        public static string CMD_NODE_PLAY_BUZZER = "NODE_IDENTIFY";
        public static string CMD_NODE_SNOOZE = "NODE_SNOOZE";
        public static string CMD_NODE_POWER_OFF = "NODE_POWER_OFF";
        public static string CMD_NODE_SCAN_START = "NODE_SCAN_START";
        public static string CMD_NODE_SCAN_STOP = "NODE_SCAN_STOP";
        public static string CMD_GW_EMAIL_TEST = "GW_EMAIL_TEST";
        public static string CMD_GW_SMS_TEST = "GW_SMS_TEST";
        public static string CMD_GW_ED038_TEST = "GW_ED038_TEST";
        public static string CMD_GW_VOICE_TEST = "GW_VOICE_TEST";

        public static string CMD_STRING_RESULT_OK = "OK";
        public static string CMD_STRING_RESULT_ERROR = "ERROR";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Get narrows the stored number through UInt16 before casting it. A number with no name in
        /// this list gives an unnamed STATUS, and its ToString shows the number.
        /// </summary>
        public enum STATUS : int { NONE, POSTED, RECEIVED, RUNNING, EXECUTED, ERROR, OLD, ABORTING, ABORTED };

        public DateTime When;
        public string What;
        /// <summary>
        /// Optional payload. Hashing adds no bytes for null or for an empty array, so both give the
        /// same fingerprint.
        /// </summary>
        public byte[] Data;
        public STATUS Status;
        public string Destination;
        public string Result;
        public int CWId;
        public string CWName;
        public int CUId;
        public string CULogin;

        #endregion Properties

        /// <summary>
        /// Sets the defaults used by every constructor except the copy constructor. When is the
        /// local time at construction, ids are 0, and strings are empty rather than null, so
        /// Hashing can call Trim on them.
        /// </summary>
        private void Init()
        {
            When = DateTime.Now;
            What = string.Empty;
            Data = null;
            Status = STATUS.NONE;
            Destination = string.Empty;
            Result = string.Empty;
            CWId = 0;
            CWName = string.Empty;
            CUId = 0;
            CULogin = string.Empty;
        }

        public COMMAND()
        {
            Init();
        }

        /// <summary>
        /// Copies every field, including Id and Hash, without calling Init. Data is an array, so
        /// the copy shares the same byte array with C, and a change to its contents shows in both.
        /// </summary>
        public COMMAND(COMMAND C)
        {
            Id = C.Id;
            When = C.When;
            What = C.What;
            Data = C.Data;
            Status = C.Status;
            Destination = C.Destination;
            Result = C.Result;
            CWId = C.CWId;
            CWName = C.CWName;
            CUId = C.CUId;
            CULogin = C.CULogin;
            Hash = C.Hash;
        }

        /// <summary>
        /// A null workstation or user is stored as id -1 with an empty name, not Init's 0. For
        /// example, a null user gives CUId -1 and an empty CULogin. Init supplies When as the
        /// current local time.
        /// </summary>
        public COMMAND(string what, string destination, WORKSTATION workstation, USER user)
        {
            Init();
            What = what;
            Destination = destination;
            CWId = workstation != null ? workstation.Id : -1;
            CWName = workstation != null ? workstation.Name : string.Empty;
            CUId = user != null ? user.Id : -1;
            CULogin = user != null ? user.Login : string.Empty;
        }

        /// <summary>
        /// Works like the previous constructor but also keeps the given payload array by reference.
        /// </summary>
        public COMMAND(string what, string destination, byte[] data, WORKSTATION workstation, USER user)
        {
            Init();
            What = what;
            Destination = destination;
            Data = data;
            CWId = workstation != null ? workstation.Id : -1;
            CWName = workstation != null ? workstation.Name : string.Empty;
            CUId = user != null ? user.Id : -1;
            CULogin = user != null ? user.Login : string.Empty;
        }

        /// <summary>
        /// This order fixes the fingerprint: When, What, Data if present, Status as four bytes,
        /// Destination, Result, then the workstation and user fields. Status is included, so moving
        /// a command to another status changes its fingerprint. The version argument is ignored.
        /// </summary>
        protected override void Hashing(System.Security.Cryptography.SHA256 sha, VERSION.VERSIONS version)
        {
            byte[] b = DateBytes(When);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(What.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            if (Data != null)
                sha.TransformBlock(Data, 0, Data.Length, null, 0);
            b = BitConverter.GetBytes((int)Status);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Destination.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(Result.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(CWId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(CWName.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = BitConverter.GetBytes(CUId);
            sha.TransformBlock(b, 0, b.Length, null, 0);
            b = Encoding.UTF8.GetBytes(CULogin.Trim());
            sha.TransformBlock(b, 0, b.Length, null, 0);
        }

        public static COMMAND Get(IDataReader r)
        {
            // Builds a command from the C-prefixed columns of the current row. CDATA is the only
            // column checked for NULL, and a NULL there becomes null Data. CSTATUS is read as an
            // int and narrowed to UInt16, so a stored 4 becomes EXECUTED. CHASH is copied as
            // stored.
            COMMAND c = new COMMAND
            {
                Id = r.GetInt32(r.GetOrdinal("CID")),
                When = r.GetDateTime(r.GetOrdinal("CWHEN")),
                What = r.GetString(r.GetOrdinal("CWHAT")),
                Data = r.IsDBNull(r.GetOrdinal("CDATA")) ? null : (byte[])(r.GetValue(r.GetOrdinal("CDATA"))),
                Status = (STATUS)(UInt16)r.GetInt32(r.GetOrdinal("CSTATUS")),
                Destination = r.GetString(r.GetOrdinal("CDESTINATION")),
                Result = r.GetString(r.GetOrdinal("CRESULT")),
                CWId = r.GetInt32(r.GetOrdinal("CWID")),
                CWName = r.GetString(r.GetOrdinal("CWNAME")),
                CUId = r.GetInt32(r.GetOrdinal("CUID")),
                CULogin = r.GetString(r.GetOrdinal("CULOGIN")),
                #region Propriety
                Hash = r.GetString(r.GetOrdinal("CHASH")),
                #endregion Propriety
            };
            return c;
        }

        public override string ToString()
        {
            // When is formatted with the current culture, followed by the code, the destination
            // and the status name, for example RUNNING.
            return When.ToString() + " " + What + " " + Destination + " " + Status.ToString();
        }

        /// <summary>
        /// Without a resource manager, the code is returned unchanged. Otherwise it is compared
        /// case-sensitively with the known codes and mapped to a resource key. GW_SMS_TEST,
        /// GW_ED038_TEST, GW_VOICE_TEST and any unknown code fall through and are returned as
        /// given. When a resource manager is passed, what must not be null. If a key is missing,
        /// GetString returns null.
        /// </summary>
        public static string CommandString(ResourceManager locRM, string what)
        {
            if (locRM == null)
                return what;
            else if (what.Equals(CMD_GW_REBOOT))
                return locRM.GetString("strCommand_GW_REBOOT");
            else if (what.Equals(CMD_GW_GET_DATETIME))
                return locRM.GetString("strCommand_GW_GET_DATETIME");
            else if (what.Equals(CMD_GW_SET_DATETIME))
                return locRM.GetString("strCommand_GW_SET_DATETIME");
            else if (what.Equals(CMD_GW_EMAIL_TEST))
                return locRM.GetString("strCommand_CMD_GW_EMAIL_TEST");
            else if (what.Equals(CMD_NODE_UPDATE))
                return locRM.GetString("strCommand_NODE_UPDATE");
            else if (what.Equals(CMD_NODE_RESET))
                return locRM.GetString("strCommand_NODE_RESET");
            else if (what.Equals(CMD_NODE_ERASE_FLASH))
                return locRM.GetString("strCommand_NODE_ERASE_FLASH");
            else if (what.Equals(CMD_NODE_PLAY_BUZZER))
                return locRM.GetString("strCommand_NODE_PLAY_BUZZER");
            else if (what.Equals(CMD_NODE_SNOOZE))
                return locRM.GetString("strCommand_NODE_SNOOZE");
            else if (what.Equals(CMD_NODE_POWER_OFF))
                return locRM.GetString("strCommand_NODE_POWER_OFF");
            else if (what.Equals(CMD_NODE_SCAN_START))
                return locRM.GetString("strCommand_NODE_SCAN_START");
            else if (what.Equals(CMD_NODE_SCAN_STOP))
                return locRM.GetString("strCommand_NODE_SCAN_STOP");
            else
                return what;
        }
    }
}
