/*
 * Reads nodes, permissions, profiles, fridge-profile links, recordings, traces and events from
 * MySQL, and deletes fridge-profile links. Every method follows the same pattern: it calls Check()
 * and bails out with null, an empty list or false, then sets busy, builds a parameterized command
 * on the shared connection, prepares it, and turns rows into objects through each type's
 * Get(reader). Exceptions go to Error(name, e) instead of being thrown, so a caller gets the same
 * null, empty list or false for a failure as for no match. Exceptions from a single row are caught
 * inside the read loop, so that row is skipped and the remaining rows are still read. The finally
 * block clears busy on every path, including returns from inside the using blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Timers;
using System.ComponentModel;
using MySqlConnector;
using System.Data;

namespace SymeVia
{
    public partial class DatabaseMySql : Database
    {
		/// <summary>
		/// Returns the first non-deleted row matching both uid and sensor that NODE.Get turns into
		/// a non-null NODE, and ignores any later matches. It returns null when Check fails, when
		/// nothing matches, or when every matching row fails to convert.
		/// </summary>
		public override NODE Node(string uid, int sensor)
		{
			if ( !Check() ) { return null; }

			try
			{
				busy = true;
				using( MySqlCommand cmd = new MySqlCommand("SELECT * FROM NODES WHERE NDELETED=@DELETED AND NUID=@UID AND NSENSOR=@SENSOR", connection) )
				{
					// The command was just created, so its parameter list starts empty and
					// AddWithValue is the branch taken here.
					if ( !cmd.Parameters.Contains("@DELETED") ) { cmd.Parameters.AddWithValue("@DELETED", false); } else { cmd.Parameters["@DELETED"].Value = false; }
					if ( !cmd.Parameters.Contains("@UID") ) { cmd.Parameters.AddWithValue("@UID", uid); } else { cmd.Parameters["@UID"].Value = uid; }
					if ( !cmd.Parameters.Contains("@SENSOR") ) { cmd.Parameters.AddWithValue("@SENSOR", sensor); } else { cmd.Parameters["@SENSOR"].Value = sensor; }
					// Prepare runs only after every placeholder in the text has a bound value.
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						// With no matching rows it returns at once, and busy is still reset by the
						// finally block.
						if ( !r.HasRows ) { r.Close(); return null; }
						while ( r.Read() )
						{
							try
							{
								NODE n = NODE.Get(r);
								// The reader is closed before returning, so the method never
								// leaves a reader open on the shared connection.
								if ( n != null) { r.Close(); return n; }
							}
							catch (Exception e) { Error( name, e); }
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return null;
		}

		/// <summary>
		/// This lookup works like the uid/sensor lookup, but matches a single NFID instead.
		/// </summary>
		public override NODE Node(int fid)
		{
			if ( !Check() ) { return null; }

			try
			{
				busy = true;
				using( MySqlCommand cmd = new MySqlCommand("SELECT * FROM NODES WHERE NDELETED=@DELETED AND NFID=@FID", connection) )
				{
					if ( !cmd.Parameters.Contains("@DELETED") ) { cmd.Parameters.AddWithValue("@DELETED", false); } else { cmd.Parameters["@DELETED"].Value = false; }
					if ( !cmd.Parameters.Contains("@FID") ) { cmd.Parameters.AddWithValue("@FID", fid); } else { cmd.Parameters["@FID"].Value = fid; }
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return null; }
						while ( r.Read() )
						{
							try
							{
								NODE n = NODE.Get(r);
								if ( n != null) { r.Close(); return n; }
							}
							catch (Exception e) { Error( name, e); }
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return null;
		}

		/// <summary>
		/// Returns the user's permissions ordered by PID. A null user or a failed Check gives an
		/// empty list rather than null, so callers can bind to the result without checking it.
		/// </summary>
		public override BindingList<PERMISSION> Permissions(USER u)
		{
			BindingList<PERMISSION> permissions = new BindingList<PERMISSION>();
			if ( !Check() || u == null) { return permissions; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				cmd.CommandText = "SELECT * FROM PERMISSIONS WHERE PUID=@UID ORDER BY PID";
				// The command is built before the using statement, and this block still disposes
				// it when the block exits.
				using( cmd )
				{
					if ( !cmd.Parameters.Contains("@UID") ) { cmd.Parameters.AddWithValue("@UID", u.Id); } else { cmd.Parameters["@UID"].Value = u.Id; }
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return permissions; }
						while ( r.Read() )
						{
							try
							{
								PERMISSION p = PERMISSION.Get(r);
								if ( p != null) { permissions.Add(p);  }
							}
							catch (Exception e) { Error( name, e); }
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return permissions;
		}

		/// <summary>
		/// The lookup key is the fridge's PId (the profile it points to), not the fridge's own Id,
		/// and the first row that converts is returned.
		/// </summary>
		public override PROFILE Profile(FRIDGE f)
		{
			if ( !Check() || f == null) { return null; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				cmd.CommandText = "SELECT * FROM PROFILES WHERE PID=@ID";
				using( cmd )
				{
					if ( !cmd.Parameters.Contains("@ID") ) { cmd.Parameters.AddWithValue("@ID", f.PId); } else { cmd.Parameters["@ID"].Value = f.PId; }
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return null; }
						while ( r.Read() )
						{
							try
							{
								PROFILE profile = PROFILE.Get(r);
								if(profile != null) { r.Close(); return profile; }
							}
							catch (Exception e)
							{
								Error( name, e);
							}
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return null;
		}

		/// <summary>
		/// Collects the FPFID of every FRIDGEPROFILES row that references this profile's Id. An
		/// empty list means either no fridge uses the profile or the query failed, and repeated
		/// links show up as repeated ids.
		/// </summary>
		public override List<int> ProfileIsUsed(PROFILE profile)
		{
			List<int> fids = new List<int>();
			if ( !Check() || profile == null) { return fids; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				cmd.CommandText = "select * from FRIDGEPROFILES where FPPID=@PID";
				using( cmd )
				{
					if ( !cmd.Parameters.Contains("@PID") ) { cmd.Parameters.AddWithValue("@PID", profile.Id); } else { cmd.Parameters["@PID"].Value = profile.Id; }
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return fids; }
						while ( r.Read() )
						{
							try
							{
								// The column is found by name; a row where FPFID cannot be read as
								// an int throws here, is logged, and is left out of the list.
								fids.Add(r.GetInt32(r.GetOrdinal("FPFID")));
							}
							catch (Exception e)
							{
								Error( name, e);
							}
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return fids;
		}

		/// <summary>
		/// Both bounds are exclusive, and the rows come back in ascending time order. For example,
		/// with from at 10:00 and to at 11:00, a recording stamped exactly 10:00 or 11:00 is not
		/// returned.
		/// </summary>
		public override BindingList<RECORDING> Recordings(int id, DateTime from, DateTime to)
		{
			BindingList<RECORDING> records = new BindingList<RECORDING>();
			if ( !Check() ) { return records; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				cmd.CommandText = "SELECT * FROM RECORDINGS WHERE RFID=@FID AND RWHEN>@FROM AND RWHEN<@TO ORDER BY RWHEN";
				using( cmd )
				{
					if ( !cmd.Parameters.Contains("@FID") ) { cmd.Parameters.AddWithValue("@FID", id); } else { cmd.Parameters["@FID"].Value = id; }
					if ( !cmd.Parameters.Contains("@FROM") ) { cmd.Parameters.AddWithValue("@FROM", from); } else { cmd.Parameters["@FROM"].Value = from; }
					if ( !cmd.Parameters.Contains("@TO") ) { cmd.Parameters.AddWithValue("@TO", to); } else { cmd.Parameters["@TO"].Value = to; }
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return records; }
						while ( r.Read() )
						{
							try
							{
								RECORDING recording = RECORDING.Get(r);
								if ( recording != null) { records.Add(recording); }
							}
							catch (Exception e) { Error( name, e); }
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return records;
		}

		/// <summary>
		/// Deletes the link between fridge f and profile p. It returns true only when exactly one
		/// row is affected, so a missing link (0 rows) gives false, and so do duplicate links, even
		/// though those rows were deleted.
		/// </summary>
		public override bool RemoveFridgeProfiles(FRIDGE f, PROFILE p)
		{
			if ( !Check() || f == null || p == null ) { return false; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				cmd.CommandText = "delete from FRIDGEPROFILES where FPFID=@FID and FPPID=@PID";
				using( cmd )
				{
					if ( !cmd.Parameters.Contains("@FID") ) { cmd.Parameters.AddWithValue("@FID", f.Id); } else { cmd.Parameters["@FID"].Value = f.Id; }
					if ( !cmd.Parameters.Contains("@PID") ) { cmd.Parameters.AddWithValue("@PID", p.Id); } else { cmd.Parameters["@PID"].Value = p.Id; }
					cmd.Prepare();
					// The return inside the try still runs the finally block, so busy is cleared.
					return cmd.ExecuteNonQuery() == 1;
				}
			}
			catch(Exception e) { Error( name, e); return false; }
			finally { busy = false; }
		}

		/// <summary>
		/// Builds the WHERE clause step by step: a time window with exclusive bounds is always
		/// applied, and the workstation and user filters are added only when those arguments are
		/// non-null. Results come back newest first.
		/// </summary>
		public override BindingList<TRACE> Traces(DateTime from, DateTime to, WORKSTATION workstation, USER user, AUDIT_MODE audit_mode)
		{
			BindingList<TRACE> traces = new BindingList<TRACE>();
			if ( !Check() ) { return traces; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				using( cmd )
				{
					StringBuilder sb = new StringBuilder("select * from TRACES where TWHEN>@FROM and TWHEN<@TO");
					if ( workstation != null)
					{
						sb.Append(" and TWID=@WID");
					}
					if ( user != null)
					{
						sb.Append(" and TUID=@UID");
					}
					// AUDITED and NOT_AUDITED add a fixed boolean test, and any other mode adds no
					// audit filter.
					switch (audit_mode)
					{
						case AUDIT_MODE.AUDITED:
						{
							sb.Append(" and TAUDITED=true");
							break;
						}
						case AUDIT_MODE.NOT_AUDITED:
						{
							sb.Append(" and TAUDITED=false");
							break;
						}
						default: { break; }
					}
					sb.Append(" ORDER BY TWHEN DESC");
					cmd.CommandText = sb.ToString();


					if ( !cmd.Parameters.Contains("@FROM") ) { cmd.Parameters.AddWithValue("@FROM", from); } else { cmd.Parameters["@FROM"].Value = from; }
					if ( !cmd.Parameters.Contains("@TO") ) { cmd.Parameters.AddWithValue("@TO", to); } else { cmd.Parameters["@TO"].Value = to; }
					// These null checks must mirror the ones above, so that every placeholder
					// placed in the text, and only those, gets a parameter.
					if ( workstation != null)
					{
						if ( !cmd.Parameters.Contains("@WID") ) { cmd.Parameters.AddWithValue("@WID", workstation.Id); } else { cmd.Parameters["@WID"].Value = workstation.Id; }
					}
					if ( user != null)
					{
						if ( !cmd.Parameters.Contains("@UID") ) { cmd.Parameters.AddWithValue("@UID", user.Id); } else { cmd.Parameters["@UID"].Value = user.Id; }
					}
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return traces; }
						while ( r.Read() )
						{
							try
							{
								TRACE t = TRACE.Get(r);
								if ( t != null) { traces.Add(t); }
							}
							catch (Exception e) { Error( name, e); }
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return traces;
		}

		/// <summary>
		/// Returns events within an exclusive time window, newest first, optionally filtered by
		/// whether EVIEWER is set.
		/// </summary>
		public override BindingList<EVENT> Events(DateTime from, DateTime to, EVENT_MODE event_mode)
		{
			BindingList<EVENT> events = new BindingList<EVENT>();
			if ( !Check() ) { return events; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				using( cmd )
				{
					StringBuilder sb = new StringBuilder("select * from EVENTS where EWHEN>@FROM and EWHEN<@TO");
					switch (event_mode)
					{
						// VIEWED means a non-empty EVIEWER and NOT_VIEWED means an empty string; a
						// row whose EVIEWER is NULL satisfies neither SQL comparison, so it
						// appears only when no mode filter is applied.
						case EVENT_MODE.VIEWED:
						{
							sb.Append(" and EVIEWER<>''");
							break;
						}
						case EVENT_MODE.NOT_VIEWED:
						{
							sb.Append(" and EVIEWER=''");
							break;
						}
						default:
						{
							break;
						}
					}
					sb.Append(" ORDER BY EWHEN DESC");
					cmd.CommandText = sb.ToString();


					if ( !cmd.Parameters.Contains("@FROM") ) { cmd.Parameters.AddWithValue("@FROM", from); } else { cmd.Parameters["@FROM"].Value = from; }
					if ( !cmd.Parameters.Contains("@TO") ) { cmd.Parameters.AddWithValue("@TO", to); } else { cmd.Parameters["@TO"].Value = to; }
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return events; }
						while ( r.Read() )
						{
							try
							{
								EVENT e = EVENT.Get(r);
								if ( e != null) { events.Add(e); }
							}
							catch (Exception e) { Error( name, e); }
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return events;
		}

		/// <summary>
		/// The subquery picks the latest EWHEN. If several events share that time, the first one
		/// that converts is returned, in whatever order the server yields them. On an empty table
		/// max() is NULL, so nothing matches and the method returns null.
		/// </summary>
		public override EVENT LastEvent()
		{
			if ( !Check() ) { return null; }

			try
			{
				busy = true;
				MySqlCommand cmd = new MySqlCommand();
				cmd.Connection = connection;
				using( cmd )
				{
					cmd.CommandText = "select * from EVENTS where EWHEN in (select max(EWHEN) from EVENTS)";
					cmd.Prepare();
					using( MySqlDataReader r = cmd.ExecuteReader() )
					{
						if ( !r.HasRows ) { r.Close(); return null; }
						while ( r.Read() )
						{
							try
							{
								EVENT e = EVENT.Get(r);
								// Returning here leaves the read loop early; the enclosing using
								// block disposes the reader.
								if ( e != null) { return e; }
							}
							catch (Exception e) { Error( name, e); }
						}
						r.Close();
					}
				}
			}
			catch(Exception e) { Error( name, e); }
			finally { busy = false; }

			return null;
		}
    }
}
