/*
 * Audit-trail entry recording the workstation, the user, an action code, free text (What, Before,
 * After) and audit state (whether audited, when and by whom). Constructors fill workstation and
 * user from optional objects, falling back to -1 and empty strings. Get rebuilds an entry from a
 * row, and Hashing streams every field into a SHA256 transform. ActionString turns an action into
 * localized text through a ResourceManager.
 */
using System;
using System.Data;
using System.Resources;
using System.Security.Cryptography;
using System.Text;

namespace SymeVia
{
	public class TRACE : ITEM
  {
    /// <summary>
    /// Numeric values are stored (Get reads TACTION as 16 bits) and hashed as an int, so
    /// renumbering a member changes the meaning of stored rows and their hashes.
    /// </summary>
    public enum ACTION
    {
      NONE = 0,
      PROGRAM_STARTED = 1,
      PROGRAM_ENDED = 2,
      LOGIN = 3,
      LOGOUT = 4,
      INSERT = 5,
      UPDATE = 6,
      DELETE = 7,
      CONFIGURATION = 8,
      BACKUP = 9,
      RESTORE = 10,
      LOGIN_FAILED = 11,
      PROGRAM_ERROR = 12,
      HACKED_RECORD = 13,
      SYRINX_ALR = 14,
      SYRINX_CHG = 15,
      VERIFY = 16,
      INSTALL = 17,
      UNDELETE = 18,
      SENT_COMMAND = 19,
      ALARM = 20,
      SENT_EMAIL = 21,
      SENT_SMS = 22,
      EVENT_VIEVED = 23,
      SERVICE_PRINT = 24,
      SERVICE_FILE = 25,
      SERVICE_EMAIL = 26,
      UNPAIR = 27,
      PAIR = 28
    };
    public DateTime When;
    public int WId;
    public string WName;
    public int UId;
    public string ULogin;
    public ACTION Action;
    /// <summary>
    /// Backing field for What; Init assigns it directly, bypassing the setter.
    /// </summary>
    private string what;
    public string What
    {
      get { return what; }
      // Text of 128 characters or more is cut to its first 128, e.g. a 200-character string keeps
      // characters 0..127; assigning null throws because Length is read.
      set { what = value.Length < 128 ? value : value.Substring(0, 128); }
    }
    public string Before;
    public string After;
    public bool Audited;
    public DateTime AuditedOn;
    public int AuditorId;
    public string AuditorName;

    /// <summary>
    /// An id of -1 means no workstation, user or auditor; AuditedOn starts at the current time even
    /// though Audited is false.
    /// </summary>
    void Init()
    {
      When = DateTime.Now;
      WId = -1;
      WName = String.Empty;
      UId = -1;
      ULogin = String.Empty;
      Action = ACTION.NONE;
      what = String.Empty;
      Before = String.Empty;
      After = String.Empty;
      Audited = false;
      AuditedOn = DateTime.Now;
      AuditorId = -1;
      AuditorName = String.Empty;
    }

    /***************************************************
     * 
     *        Base functionality
     * 
     ***************************************************/

    protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
    {
      // The version argument is ignored; fields are fed in a fixed order without separators, and
      // the audit fields are included, so changing audit state changes the hash.
      byte[] B = DateBytes(When);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(WId);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(WName.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(UId);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(ULogin.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes((int)Action);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      // What is read through the property, so the hashed text is the truncated, then trimmed,
      // value.
      B = Encoding.UTF8.GetBytes(What.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(Before.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(After.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(Audited);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = DateBytes(AuditedOn);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(AuditorId);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(AuditorName.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
    }
    public TRACE() { Init(); }
    /// <summary>
    /// Leaves WId and UId at -1 and the names empty, for entries not tied to a workstation or user.
    /// </summary>
    public TRACE(ACTION Action, string What = "")
    {
      Init();
      this.Action = Action;
      this.What = What;
    }
    /// <summary>
    /// Either object may be null; a null one maps to id -1 and an empty name, matching Init.
    /// </summary>
    public TRACE(WORKSTATION Workstation, USER User, ACTION Action, string What = "")
    {
      Init();
      WId = Workstation == null ? -1 : Workstation.Id;
      WName = Workstation == null ? String.Empty : Workstation.Name;
      UId = User == null ? -1 : User.Id;
      ULogin = User == null ? String.Empty : User.Login;
      this.Action = Action;
      this.What = What;
    }
    /// <summary>
    /// No column may be NULL here. TWHAT passes through the What setter, so stored text longer than
    /// 128 characters is cut on load.
    /// </summary>
    public static TRACE Get(IDataReader r)
    {
      TRACE t = new TRACE();
      t.Id = r.GetInt32(r.GetOrdinal("TID"));
      t.When = r.GetDateTime(r.GetOrdinal("TWHEN"));
      t.WId = r.GetInt32(r.GetOrdinal("TWID"));
      t.WName = r.GetString(r.GetOrdinal("TWNAME"));
      t.UId = r.GetInt32(r.GetOrdinal("TUID"));
      t.ULogin = r.GetString(r.GetOrdinal("TULOGIN"));
      t.Action = (ACTION)r.GetInt16(r.GetOrdinal("TACTION"));
      t.What = r.GetString(r.GetOrdinal("TWHAT"));
      t.Before = r.GetString(r.GetOrdinal("TBEFORE"));
      t.After = r.GetString(r.GetOrdinal("TAFTER"));
      t.Audited = r.GetBoolean(r.GetOrdinal("TAUDITED"));
      t.AuditedOn = r.GetDateTime(r.GetOrdinal("TAUDITEDON"));
      t.AuditorId = r.GetInt32(r.GetOrdinal("TAUDITORID"));
      t.AuditorName = r.GetString(r.GetOrdinal("TAUDITORNAME"));
      t.Hash = r.GetString(r.GetOrdinal("THASH"));
      return t;
    }

    public override string ToString()
    {
      return When.ToString() + " " + Action.ToString();
    }

    /// <summary>
    /// With no resource manager the enum member name is returned, e.g. "LOGIN". Otherwise each
    /// known action maps to a resource key, and ResourceManager.GetString returns null when that
    /// key is absent. A cast value outside the enum falls through to A.ToString(), e.g. (ACTION)99
    /// gives "99".
    /// </summary>
    public static string ActionString(ResourceManager locRM, ACTION A)
    {
      if (locRM == null)
        return A.ToString();
      switch (A)
      {
        case ACTION.NONE: return locRM.GetString("strAction_NONE");
        case ACTION.PROGRAM_STARTED: return locRM.GetString("strAction_PROGRAM_STARTED");
        case ACTION.PROGRAM_ENDED: return locRM.GetString("strAction_PROGRAM_ENDED");
        case ACTION.LOGIN: return locRM.GetString("strAction_LOGIN");
        case ACTION.LOGOUT: return locRM.GetString("strAction_LOGOUT");
        case ACTION.INSERT: return locRM.GetString("strAction_INSERT");
        case ACTION.UPDATE: return locRM.GetString("strAction_UPDATE");
        case ACTION.DELETE: return locRM.GetString("strAction_DELETE");
        case ACTION.CONFIGURATION: return locRM.GetString("strAction_CONFIGURATION");
        case ACTION.BACKUP: return locRM.GetString("strAction_BACKUP");
        case ACTION.RESTORE: return locRM.GetString("strAction_RESTORE");
        case ACTION.LOGIN_FAILED: return locRM.GetString("strAction_LOGIN_FAILED");
        case ACTION.PROGRAM_ERROR: return locRM.GetString("strAction_PROGRAM_ERROR");
        case ACTION.HACKED_RECORD: return locRM.GetString("strAction_HACKED_RECORD");
        case ACTION.SYRINX_ALR: return locRM.GetString("strAction_SYRINX_ALR");
        case ACTION.SYRINX_CHG: return locRM.GetString("strAction_SYRINX_CHG");
        case ACTION.VERIFY: return locRM.GetString("strAction_VERIFY");
        case ACTION.INSTALL: return locRM.GetString("strAction_INSTALL");
        case ACTION.UNDELETE: return locRM.GetString("strAction_UNDELETE");
        case ACTION.SENT_COMMAND: return locRM.GetString("strAction_SENT_COMMAND");
        case ACTION.ALARM: return locRM.GetString("strAction_ALARM");
        case ACTION.SENT_EMAIL: return locRM.GetString("strAction_SENT_EMAIL");
        case ACTION.SENT_SMS: return locRM.GetString("strAction_SENT_SMS");
        case ACTION.EVENT_VIEVED: return locRM.GetString("strAction_EVENT_VIEWED");
        // The three service keys use the prefix "strACTION_" rather than "strAction_"; the
        // resource names must match that spelling exactly.
        case ACTION.SERVICE_PRINT: return locRM.GetString("strACTION_SERVICE_PRINT");
        case ACTION.SERVICE_FILE: return locRM.GetString("strACTION_SERVICE_FILE");
        case ACTION.SERVICE_EMAIL: return locRM.GetString("strACTION_SERVICE_EMAIL");
        case ACTION.UNPAIR: return locRM.GetString("strAction_UNPAIR");
        case ACTION.PAIR: return locRM.GetString("strAction_PAIR");
      }
      return A.ToString();
    }
  }
}
