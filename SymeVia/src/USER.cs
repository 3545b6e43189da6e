/*
 * Represents a user account (login, names, optional signature bytes, password hash, level, expiry,
 * enabled flag, last date, deleted flag). It also maps levels to localized text and back, loads an
 * account from a row, hashes it for the ITEM base, checks password rules, and builds salted SHA256
 * password hashes. Permission checks compute a salted SHA1 over a scope string plus the login and
 * compare it byte by byte with each PERMISSION's Data. The list overloads try the scopes "**",
 * "branch*" and branch+fridge in that order, and high levels skip the checks entirely.
 */
using System;
using System.Security.Cryptography;
using System.Data;
using System.Text;
using System.Resources;
using System.ComponentModel;

namespace SymeVia
{
  public class USER : ITEM
  {
    /// <summary>
    /// Order matters: the permission checks use Level &gt;= ADMINISTRATOR, so ADMINISTRATOR,
    /// INSTALL and SYSTEM all pass without checking.
    /// </summary>
    public enum LEVEL { NONE = 0, AUDITOR = 1, STANDARD = 2, ADVANCED = 3, ADMINISTRATOR = 4, INSTALL = 5, SYSTEM = 6 };
    public string Login;
    public string FirstName;
    public string LastName;
    public byte[] Signature;
    /// <summary>
    /// CheckPassword compares this field with the output of the same steps HashPassword uses, so it
    /// must hold that hash string and not the plain text.
    /// </summary>
    public string Password;
    public LEVEL Level;
    public DateTime Expiry;
    public bool Enabled;
    public DateTime Last;
    public bool Deleted;

    /// <summary>
    /// A null resource manager, NONE or an unnamed value all give an empty string.
    /// </summary>
    public static string String4Level(LEVEL level, ResourceManager locRM)
    {
      if (locRM == null)
        return String.Empty;
      switch (level)
      {
        case LEVEL.AUDITOR:
          return locRM.GetString("sLevelAuditor");
        case LEVEL.STANDARD:
          return locRM.GetString("sLevelStandard");
        case LEVEL.ADVANCED:
          return locRM.GetString("sLevelAdvanced");
        case LEVEL.ADMINISTRATOR:
          return locRM.GetString("sLevelAdministrator");
        case LEVEL.INSTALL:
          return locRM.GetString("sLevelInstall");
        case LEVEL.SYSTEM:
          return locRM.GetString("sLevelSystem");
      }
      return String.Empty;
    }

    /// <summary>
    /// Matching is exact and case-sensitive against the localized strings, so the same manager and
    /// culture used by String4Level must be passed; an unmatched string or a null manager gives
    /// NONE.
    /// </summary>
    public static LEVEL Level4String(string s, ResourceManager locRM)
    {
      if (locRM == null)
        return LEVEL.NONE;
      if (s.Equals(locRM.GetString("sLevelAuditor")))
        return LEVEL.AUDITOR;
      else if (s.Equals(locRM.GetString("sLevelStandard")))
        return LEVEL.STANDARD;
      else if (s.Equals(locRM.GetString("sLevelAdvanced")))
        return LEVEL.ADVANCED;
      else if (s.Equals(locRM.GetString("sLevelAdministrator")))
        return LEVEL.ADMINISTRATOR;
      else if (s.Equals(locRM.GetString("sLevelInstall")))
        return LEVEL.INSTALL;
      else if (s.Equals(locRM.GetString("sLevelSystem")))
        return LEVEL.SYSTEM;
      else
        return LEVEL.NONE;
    }
    /// <summary>
    /// Last starts at DateTime.MinValue, which Hashing treats as unset; Expiry starts at the
    /// current time and Signature at null.
    /// </summary>
    void Init()
    {
      Login = String.Empty;
      Password = String.Empty;
      FirstName = String.Empty;
      LastName = String.Empty;
      Signature = null;
      Level = LEVEL.NONE;
      Expiry = DateTime.Now;
      Enabled = true;
      Last = DateTime.MinValue;
      Deleted = false;
    }

    /*************************************************
     * 
     *         Base functionality
     * 
     *************************************************/

    protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
    {
      // Each piece passes through DebugHash before it is fed to the transform; the version
      // argument is ignored and the field order is fixed.
      byte[] B = DebugHash(Encoding.UTF8.GetBytes(Login.Trim()));
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = DebugHash(Encoding.UTF8.GetBytes(FirstName.Trim()));
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = DebugHash(Encoding.UTF8.GetBytes(LastName.Trim()));
      sha.TransformBlock(B, 0, B.Length, null, 0);
      // A null signature contributes no bytes at all to the hash.
      if (Signature != null)
      {
        DebugHash(Signature);
        sha.TransformBlock(Signature, 0, Signature.Length, null, 0);
      }
      B = DebugHash(Encoding.UTF8.GetBytes(Password.Trim()));
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = DebugHash(BitConverter.GetBytes((int)Level));
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = DebugHash(DateBytes(Expiry));
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = DebugHash(BitConverter.GetBytes(Enabled));
      sha.TransformBlock(B, 0, B.Length, null, 0);
      // An unset Last (MinValue, which Get also produces for NULL ULAST) is skipped, so it adds
      // nothing to the hash.
      if (Last.Ticks != DateTime.MinValue.Ticks)
      {
        B = DebugHash(DateBytes(Last));
        sha.TransformBlock(B, 0, B.Length, null, 0);
      }
      B = DebugHash(BitConverter.GetBytes(Deleted));
      sha.TransformBlock(B, 0, B.Length, null, 0);
    }
    public USER()
    {
      Init();
    }
    /// <summary>
    /// Names, signature and last date may be NULL and get empty, null or MinValue; the other
    /// columns are required.
    /// </summary>
    public static USER Get(IDataReader r)
    {
      USER u = new USER();
      u.Id = r.GetInt32(r.GetOrdinal("UID"));
      u.Login = r.GetString(r.GetOrdinal("ULOGIN"));
      u.Password = r.GetString(r.GetOrdinal("UPASSWORD"));
      u.FirstName = r.IsDBNull(r.GetOrdinal("UFIRSTNAME")) ? String.Empty : r.GetString(r.GetOrdinal("UFIRSTNAME"));
      u.LastName = r.IsDBNull(r.GetOrdinal("ULASTNAME")) ? String.Empty : r.GetString(r.GetOrdinal("ULASTNAME"));
      u.Signature = r.IsDBNull(r.GetOrdinal("USIGNATURE")) ? null : (byte[])r.GetValue(r.GetOrdinal("USIGNATURE"));
      u.Level = (LEVEL)r.GetInt16(r.GetOrdinal("ULEVEL"));
      u.Expiry = r.GetDateTime(r.GetOrdinal("UEXPIRY"));
      u.Enabled = r.GetBoolean(r.GetOrdinal("UENABLED"));
      u.Last = r.IsDBNull(r.GetOrdinal("ULAST")) ? System.DateTime.MinValue : r.GetDateTime(r.GetOrdinal("ULAST"));
      u.Deleted = r.GetBoolean(r.GetOrdinal("UDELETED"));
      u.Hash = r.GetString(r.GetOrdinal("UHASH"));
      return u;
    }
    /// <summary>
    /// Returns an empty string when the password is acceptable, otherwise the message for the first
    /// failing rule in the order length, uppercase, lowercase, digit. For example "abcdefg1" passes
    /// length but fails uppercase. Other characters are allowed but not required, and letter tests
    /// follow Unicode categories.
    /// </summary>
    public static string PasswordEnforcement(string password)
    {
      if (password == null)
        return "Invalid pasword";
      bool TLength = password.Length >= 8 && password.Length <= Int32.MaxValue;
      bool TUpperCase = false;
      bool TLowerCase = false;
      bool TDigit = false;
      if (TLength)
      {
        foreach (char c in password)
        {
          if (Char.IsUpper(c))
            TUpperCase = true;
          else if (Char.IsLower(c))
            TLowerCase = true;
          else if (Char.IsDigit(c))
            TDigit = true;
        }
      }
      if (!TLength)
        return "Password must contains at least 8 characters";
      else if (!TUpperCase)
        return "Password must contains at least one uppercase Letter";
      else if (!TLowerCase)
        return "Password must contains at least one lowercase Letter";
      else if (!TDigit)
        return "Password must contains at least one number";
      else
        return String.Empty;
    }
    /// <summary>
    /// The salt bytes are turned into a string, prefixed to the password, UTF-8 encoded, and then
    /// hashed with SHA256. CheckPassword repeats these exact steps, so the two methods must change
    /// together.
    /// </summary>
    public static string HashPassword(string password)
    {
      SHA256 shaM = SHA256.Create();
      byte[] Hashed = shaM.ComputeHash(Encoding.UTF8.GetBytes(ITEM.ByteArray2String(SALTS.salts) + password));
      return ITEM.ByteArray2String(Hashed);
    }
    
    public bool CheckPassword(string password)
    {
      SHA256 shaM = SHA256.Create();
      byte[] Hashed = shaM.ComputeHash(Encoding.UTF8.GetBytes(ITEM.ByteArray2String(SALTS.salts) + password));
      // Ordinal, case-sensitive string comparison with the stored hash string.
      return Password.Equals(ITEM.ByteArray2String(Hashed));
    }

    public override string ToString()
    {
      return Login == null ? String.Empty : Login;
    }


    /********************************************************
     * 
     *             Permissions
     * 
     *******************************************************/

    /// <summary>
    /// Checks permissions for dependance like **branch*fridge.
    /// </summary>
    /// <param name="P">The permission class used for validation.</param>
    /// <param name="B">The branch</param>
    /// <param name="F">The Fridge</param>
    public bool Permitted(PERMISSION P, string B, string F)
    {
      // Hashes the salt bytes, then the UTF-16 bytes of trimmed B and F joined, then the trimmed
      // login. It applies no level bypass, unlike the list overloads.
      SHA1 sha1M = new SHA1CryptoServiceProvider();
      sha1M.Initialize();
      sha1M.TransformBlock(SALTS.salts, 0, SALTS.salts.Length, null, 0);
      UnicodeEncoding ue2 = new UnicodeEncoding();
      byte[] bD = ue2.GetBytes(B.Trim() + F.Trim());
      sha1M.TransformBlock(bD, 0, bD.Length, null, 0);
      bD = ue2.GetBytes(Login.Trim());
      sha1M.TransformFinalBlock(bD, 0, bD.Length);
      byte[] Hashed = sha1M.Hash;
      // Data of a different length never matches; otherwise every byte must be equal.
      if (P.Data.Length != Hashed.Length)
        return false;
      for (int i = 0; i < P.Data.Length; i++)
      {
        if (P.Data[i] != Hashed[i])
          return false;
      }
      return true;
    }

    /// <summary>
    /// Check permision for the dependance combinations **, branch*, branch*fridge
    /// </summary>
    /// <param name="permissions">The permissions to be checked</param>
    /// <param name="B">Branch</param>
    /// <param name="F">Fridge</param>
    public bool Permitted(BindingList<PERMISSION> permissions, string B, string F)
    {
      SHA1 sha1M;
      UnicodeEncoding ue2;
      byte[] bD;
      byte[] Hashed;

      // ADMINISTRATOR and above, and also AUDITOR, pass without any hashing here.
      if (Level >= LEVEL.ADMINISTRATOR || Level == LEVEL.AUDITOR)
        return true;
      if (permissions == null)
        return false;

      // First pass: the scope "**" grants everything.
      sha1M = new SHA1CryptoServiceProvider();
      sha1M.Initialize();
      sha1M.TransformBlock(SALTS.salts, 0, SALTS.salts.Length, null, 0);
      ue2 = new UnicodeEncoding();
      bD = ue2.GetBytes("**");
      sha1M.TransformBlock(bD, 0, bD.Length, null, 0);
      bD = ue2.GetBytes(Login.Trim());
      sha1M.TransformFinalBlock(bD, 0, bD.Length);
      Hashed = sha1M.Hash;
      foreach (PERMISSION P in permissions)
      {
        if (P.Data.Length != Hashed.Length)
          continue;
        int i;
        for (i = 0; i < P.Data.Length; i++)
        {
          if (P.Data[i] != Hashed[i])
            break;
        }
        // i reaches Data.Length only when no byte differed, meaning the whole permission matched.
        if (i == P.Data.Length)
          return true;
      }

      // Second pass: the scope B + "*" grants the whole branch.
      sha1M = new SHA1CryptoServiceProvider();
      sha1M.Initialize();
      sha1M.TransformBlock(SALTS.salts, 0, SALTS.salts.Length, null, 0);
      ue2 = new UnicodeEncoding();
      bD = ue2.GetBytes(B.Trim() + "*");
      sha1M.TransformBlock(bD, 0, bD.Length, null, 0);
      bD = ue2.GetBytes(Login.Trim());
      sha1M.TransformFinalBlock(bD, 0, bD.Length);
      Hashed = sha1M.Hash;
      foreach (PERMISSION P in permissions)
      {
        if (P.Data.Length != Hashed.Length)
          continue;
        int i;
        for (i = 0; i < P.Data.Length; i++)
        {
          if (P.Data[i] != Hashed[i])
            break;
        }
        if (i == P.Data.Length)
          return true;
      }

      // Third pass: the exact branch+fridge scope, built the same way as the single-permission
      // overload.
      sha1M = new SHA1CryptoServiceProvider();
      sha1M.Initialize();
      sha1M.TransformBlock(SALTS.salts, 0, SALTS.salts.Length, null, 0);
      ue2 = new UnicodeEncoding();
      bD = ue2.GetBytes(B.Trim() + F.Trim());
      sha1M.TransformBlock(bD, 0, bD.Length, null, 0);
      bD = ue2.GetBytes(Login.Trim());
      sha1M.TransformFinalBlock(bD, 0, bD.Length);
      Hashed = sha1M.Hash;
      foreach (PERMISSION P in permissions)
      {
        if (P.Data.Length != Hashed.Length)
          continue;
        int i;
        for (i = 0; i < P.Data.Length; i++)
        {
          if (P.Data[i] != Hashed[i])
            break;
        }
        if (i == P.Data.Length)
          return true;
      }
      return false;
    }
    /// <summary>
    /// Uses only the branch and fridge names; null objects throw.
    /// </summary>
    public bool Permitted(BindingList<PERMISSION> permissions, BRANCH B, FRIDGE F)
    {
      return Permitted(permissions, B.Name, F.Name);
    }
    /// <summary>
    /// An empty permission list fails before any fridge is checked. AUDITOR is not bypassed at this
    /// point, but the per-fridge call returns true for it as soon as fridges holds one element.
    /// </summary>
    public bool Permitted(BindingList<PERMISSION> permissions, BRANCH B, BindingList<FRIDGE> fridges)
    {
      SHA1 sha1M;
      UnicodeEncoding ue2;
      byte[] bD;
      byte[] Hashed;

      if (Level >= LEVEL.ADMINISTRATOR)
        return true;
      if (permissions == null)
        return false;
      if (permissions.Count == 0)
        return false;

      // Only the branch wildcard is checked here; "**" is covered by the per-fridge calls below.
      sha1M = new SHA1CryptoServiceProvider();
      sha1M.Initialize();
      sha1M.TransformBlock(SALTS.salts, 0, SALTS.salts.Length, null, 0);
      ue2 = new UnicodeEncoding();
      bD = ue2.GetBytes(B.Name.Trim() + "*");
      sha1M.TransformBlock(bD, 0, bD.Length, null, 0);
      bD = ue2.GetBytes(Login.Trim());
      sha1M.TransformFinalBlock(bD, 0, bD.Length);
      Hashed = sha1M.Hash;
      foreach (PERMISSION P in permissions)
      {
        if (P.Data.Length != Hashed.Length)
          continue;
        int i;
        for (i = 0; i < P.Data.Length; i++)
        {
          if (P.Data[i] != Hashed[i])
            break;
        }
        if (i == P.Data.Length)
          return true;
      }
      // Each fridge call repeats the "**" and branch passes before its exact check, so the branch
      // hash is recomputed for every fridge.
      foreach (FRIDGE F in fridges)
      {
        if (Permitted(permissions, B, F))
          return true;
      }

      return false;
    }
  }
}
