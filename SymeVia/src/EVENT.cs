/*
 * Holds one logged event (when, type, source, group, description, who viewed it and when, and a
 * comment), builds it from a data-reader row, and streams its fields into a SHA256 transform for
 * the ITEM base's hashing. Get also loads the stored hash into Hash, so Hashing must keep covering
 * exactly the fields that were covered when that hash was stored.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace SymeVia
{
  public class EVENT : ITEM
  {
    public enum TYPE { NONE = 0, ALARM = 1, OLD_ALARM = 2 };
    public DateTime When;
    public TYPE Type;
    public string Source;
    public string Group;
    public string Description;
    public DateTime ViewedOn;
    public string Viewer;
    public string Comment;

    /// <summary>
    /// Strings start empty rather than null because Hashing calls Trim on each of them; both dates
    /// start at the current time.
    /// </summary>
    void Init()
    {
      When = DateTime.Now;
      Type = TYPE.NONE;
      Source = String.Empty;
      Group = String.Empty;
      Description = String.Empty;
      ViewedOn = DateTime.Now;
      Viewer = String.Empty;
      Comment = String.Empty;
    }

    /***********************************************
     * 
     *        Base functionality
     * 
     ***********************************************/

    protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
    {
      // Fields go into the hash in a fixed order with no separators, so reordering or adding a
      // field changes every hash; the version argument is ignored, so all versions hash alike.
      byte[] B = DateBytes(When);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      // The type is hashed as a 4-byte int, e.g. ALARM gives the bytes of 1.
      B = BitConverter.GetBytes((int)Type);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      // Strings are trimmed before hashing, so leading or trailing spaces never change the hash.
      B = Encoding.UTF8.GetBytes(Source.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(Group.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(Description.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = DateBytes(ViewedOn);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(Viewer.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(Comment.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
    }
    public EVENT() { Init(); }
    /// <summary>
    /// Every listed column must exist; only EVIEWER, EVIEWEDON and ECOMMENT may be NULL.
    /// </summary>
    static public EVENT Get(IDataReader r)
    {
      EVENT e = new EVENT();
      e.Id = r.GetInt32(r.GetOrdinal("EID"));
      e.When = r.GetDateTime(r.GetOrdinal("EWHEN"));
      // ETYPE is read as a 16-bit value and cast without a range check, so a stored 5 becomes an
      // unnamed TYPE value.
      e.Type = (TYPE)r.GetInt16(r.GetOrdinal("ETYPE"));
      e.Source = r.GetString(r.GetOrdinal("ESOURCE"));
      e.Group = r.GetString(r.GetOrdinal("EGROUP"));
      e.Description = r.GetString(r.GetOrdinal("EDESCRIPTION"));
      e.Hash = r.GetString(r.GetOrdinal("EHASH"));
      if (!r.IsDBNull(r.GetOrdinal("EVIEWER")))
        e.Viewer = r.GetString(r.GetOrdinal("EVIEWER"));
      else
        e.Viewer = String.Empty;
      // A NULL view date becomes DateTime.MinValue, not the constructor's current time, and that
      // value is what Hashing then covers.
      if (!r.IsDBNull(r.GetOrdinal("EVIEWEDON")))
        e.ViewedOn = r.GetDateTime(r.GetOrdinal("EVIEWEDON"));
      else
        e.ViewedOn = DateTime.MinValue;
      if (!r.IsDBNull(r.GetOrdinal("ECOMMENT")))
        e.Comment = r.GetString(r.GetOrdinal("ECOMMENT"));
      else
        e.Comment = String.Empty;
      return e;
    }

    public override string ToString()
    {
      return When.ToString() + " " + Description.ToString();
    }
  }
}
