/*
 * Holds a named set of thresholds and settings: rate, sample, activation energy, absolute and
 * working maximum and minimum limits, H and P limits with hysteresis, and a deleted flag. It loads
 * these from a data-reader row and hashes them into a SHA256 transform, choosing the field set by
 * format version. Versions V_NONE, V_0 and V_1 hash only the first group of fields, while every
 * later version appends the four P fields after them. Get treats the P columns as optional, so
 * rows without them keep the Init defaults.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System;

namespace SymeVia
{
  public class PROFILE : ITEM
  {
    public string Name;
    public string Label;
    public int Rate;
    /// <summary>
    /// Get never reads Sample and neither hashing routine covers it, so a loaded profile always
    /// carries the default 1.
    /// </summary>
    public int Sample;
    public double ActivationEnergy;
    public double AbsoluteMax;
    public double Max;
    public double AbsoluteMin;
    public double Min;
    public double HMax;
    public double HMin;
    public double MaxHyst;
    public double MinHyst;
    public double HMaxHyst;
    public double HMinHyst;
    public bool Deleted;
    public double PMax;
    public double PMin;
    public double PMaxHyst;
    public double PMinHyst;

    /// <summary>
    /// Defaults make each working limit equal its absolute limit (Max 30 and AbsoluteMax 30, Min 10
    /// and AbsoluteMin 10), set every hysteresis to 0 and set the P range to -100..100.
    /// </summary>
    void Init()
    {
      Name = String.Empty;
      Label = String.Empty;
      Rate = 15;
      Sample = 1;
      ActivationEnergy = 83.00;
      AbsoluteMax = 30.00;
      Max = 30.00;
      Min = 10.00;
      AbsoluteMin = 10.00;
      HMax = 90.00;
      HMin = 10.00;
      MaxHyst = 0.00;
      MinHyst = 0.00;
      HMaxHyst = 0.00;
      HMinHyst = 0.00;
      PMax = 100.00;
      PMin = -100.00;
      PMaxHyst = 0.00;
      PMinHyst = 0.00;
      Deleted = false;
    }

    /***************************************************
     * 
     *           Base functionality
     * 
     ***************************************************/
    
    private void HashingV1(SHA256 sha)
    {
      // The order here is fixed and has no separators; doubles contribute 8 bytes each, Rate 4
      // bytes and Deleted 1 byte, so any reordering changes the hash.
      byte[] B = Encoding.UTF8.GetBytes(Name.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = Encoding.UTF8.GetBytes(Label.Trim());
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(Rate);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(ActivationEnergy);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(AbsoluteMax);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(Max);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(Min);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(AbsoluteMin);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(HMax);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(HMin);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(MaxHyst);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(MinHyst);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(HMaxHyst);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(HMinHyst);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(Deleted);
      sha.TransformBlock(B, 0, B.Length, null, 0);
    }
    private void HashingV2(SHA256 sha)
    {
      // V2 is V1 followed by the four P fields, so a version-1 hash is never a prefix-compatible
      // shortcut; the P fields must come last.
      HashingV1(sha);
      byte[] B = BitConverter.GetBytes(PMax);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(PMin);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(PMaxHyst);
      sha.TransformBlock(B, 0, B.Length, null, 0);
      B = BitConverter.GetBytes(PMinHyst);
      sha.TransformBlock(B, 0, B.Length, null, 0);
    }
    protected override void Hashing(SHA256 sha, VERSION.VERSIONS version)
    {
      // Any version beyond V_1, including values not named here, falls to the default branch and
      // uses the V2 field set.
      switch (version)
      {
        case VERSION.VERSIONS.V_NONE:
        case VERSION.VERSIONS.V_0:
        case VERSION.VERSIONS.V_1:
          HashingV1(sha);
          break;
        default:
          HashingV2(sha);
          break;
      }
    }

    public PROFILE() { Init(); }

    /// <summary>
    /// All non-P columns are required and must be non-NULL; Sample is not read.
    /// </summary>
    static public PROFILE Get(IDataReader r)
    {
      PROFILE p = new PROFILE();
      p.Id = r.GetInt32(r.GetOrdinal("PID"));
      p.Name = r.GetString(r.GetOrdinal("PNAME"));
      p.Label = r.GetString(r.GetOrdinal("PLABEL"));
      p.Rate = r.GetInt32(r.GetOrdinal("PRATE"));
      p.ActivationEnergy = r.GetDouble(r.GetOrdinal("PACTIVATIONENERGY"));
      p.AbsoluteMax = r.GetDouble(r.GetOrdinal("PABSOLUTEMAX"));
      p.Max = r.GetDouble(r.GetOrdinal("PMAX"));
      p.Min = r.GetDouble(r.GetOrdinal("PMIN"));
      p.AbsoluteMin = r.GetDouble(r.GetOrdinal("PABSOLUTEMIN"));
      p.HMax = r.GetDouble(r.GetOrdinal("PHMAX"));
      p.HMin = r.GetDouble(r.GetOrdinal("PHMIN"));
      p.MaxHyst = r.GetDouble(r.GetOrdinal("PMAXHYST"));
      p.MinHyst = r.GetDouble(r.GetOrdinal("PMINHYST"));
      p.HMaxHyst = r.GetDouble(r.GetOrdinal("PHMAXHYST"));
      p.HMinHyst = r.GetDouble(r.GetOrdinal("PHMINHYST"));
      p.Deleted = r.GetBoolean(r.GetOrdinal("PDELETED"));
      p.Hash = r.GetString(r.GetOrdinal("PHASH"));
      // A missing P column leaves the Init default in place, e.g. PMax stays 100 and PMin stays
      // -100, and Hashing V2 covers those defaults.
      if (ColumnExists(r, "PPMAX"))
        p.PMax = r.GetDouble(r.GetOrdinal("PPMAX"));
      if (ColumnExists(r, "PPMIN"))
        p.PMin = r.GetDouble(r.GetOrdinal("PPMIN"));
      if (ColumnExists(r, "PPMAXHYST"))
        p.PMaxHyst = r.GetDouble(r.GetOrdinal("PPMAXHYST"));
      if (ColumnExists(r, "PPMINHYST"))
        p.PMinHyst = r.GetDouble(r.GetOrdinal("PPMINHYST"));
      return p;
    }
    
    public override string ToString()
    {
      // The label is shown unless it is exactly empty; a label of spaces is shown as is, and a
      // null label is returned as null because String.Empty.Equals(null) is false.
      return String.Empty.Equals(Label) ? Name : Label;
    }
  }
}
