/*
 * Runs four groups of checks, each on a newly installed database. They cover configuration data
 * stored per type and level, traces with their audit, events with their viewed state, the Status
 * rows of live readings, and the command queue with its filters and clear procedure. Rows are
 * stored through the public methods and read back through the query overloads.
 */
using SymeVia;
using Xunit;
using CS = SymeVia.COMMAND.STATUS;

namespace Tests
{
    public class AuditTests
    {
        [Fact]
        public void SettingsAreStoredAndFoundByTypeAndLevel()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            CONFIGURATION Store(string branch, int level)
            {
                // Branch and DataViewDays travel inside the Data bytes, which C4D turns back into
                // settings.
                CONFIGURATION c = new CONFIGURATION(CONFIGURATION.TYPE.USER, level) { Data = new CONFIGURATION_SETTINGS_USER(DateTime.Now) { Branch = branch, DataViewDays = 9 }.Data };
                Assert.True(db.Insert(c));
                return c;
            }
            Store("b3", 3);
            CONFIGURATION four = Store("b4", 4);
            // Level 4 must give b4, not the level-3 row of the same type, and the bytes must come
            // back unchanged.
            CONFIGURATION_SETTINGS_USER back = CONFIGURATION_SETTINGS_USER.C4D(db.Configuration(CONFIGURATION.TYPE.USER, 4));
            Assert.Equal(("b4", 9), (back.Branch, (int)back.DataViewDays));
            Assert.Equal(four.Data, back.Data);
            Assert.Equal("b3", CONFIGURATION_SETTINGS_USER.C4D(db.Configuration(CONFIGURATION.TYPE.USER, 3)).Branch);
            // Without a level, some USER row is returned; which of the two is not asserted. Level
            // 5, and a type never stored, give null.
            Assert.NotNull(db.Configuration(CONFIGURATION.TYPE.USER));
            Assert.Null(db.Configuration(CONFIGURATION.TYPE.USER, 5));
            Assert.Null(db.Configuration(CONFIGURATION.TYPE.ALARM_GENERAL));
        }

        [Fact]
        public void TracesAreWrittenFilteredAndAuditedAndEventsReadBack()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            DateTime from = DateTime.Now.AddMinutes(-5), to = DateTime.Now.AddMinutes(5);
            Assert.True(db.AddTrace(TRACE.ACTION.UPDATE, "fridge F1", "4", "5"));
            // Filtering by this database's own workstation and user, among traces not yet audited,
            // finds the new trace with its action, object and before and after values.
            TRACE t = db.Traces(from, to, db.workstation, db.user, Database.AUDIT_MODE.NOT_AUDITED).First();
            Assert.Equal((TRACE.ACTION.UPDATE, "fridge F1", "4", "5"), (t.Action, t.What, t.Before, t.After));
            // A workstation id that no trace has yields nothing, and nothing has been audited yet.
            Assert.Empty(db.Traces(from, to, new WORKSTATION { Id = 999 }, null, Database.AUDIT_MODE.ALL));
            Assert.Empty(db.Traces(from, to, null, null, Database.AUDIT_MODE.AUDITED));
            Assert.True(db.Audit(t));
            TRACE audited = Assert.Single(db.Traces(from, to, null, db.user, Database.AUDIT_MODE.AUDITED));
            // Auditing marks the same row and records the login of the auditing user. It leaves
            // the Hash as it was.
            Assert.Equal((t.Id, true, db.user.Login, t.Hash), (audited.Id, audited.Audited, audited.AuditorName, audited.Hash));
            // A trace id that is not stored cannot be audited.
            Assert.False(db.Audit(new TRACE(db.workstation, db.user, TRACE.ACTION.UPDATE, "x") { Id = 999 }));

            Assert.Null(db.LastEvent());
            EVENT seen = new EVENT { When = DateTime.Now.AddMinutes(-1), Type = EVENT.TYPE.ALARM, Viewer = "Ann" }, open = new EVENT { When = DateTime.Now.AddMinutes(-2) };
            Assert.True(db.Insert(seen) && db.Insert(open));
            // All events come newest first: seen, one minute old, before open, two minutes old.
            // Seen, the one given a Viewer, is the only viewed event.
            Assert.Equal(new[] { seen.Id, open.Id }, db.Events(from, to, Database.EVENT_MODE.ALL).Select(e => e.Id));
            Assert.Equal(seen.Id, Assert.Single(db.Events(from, to, Database.EVENT_MODE.VIEWED)).Id);
            Assert.Equal(open.Id, Assert.Single(db.Events(from, to, Database.EVENT_MODE.NOT_VIEWED)).Id);
            // LastEvent is the newest event, not the last one inserted.
            Assert.Equal(seen.Id, db.LastEvent().Id);
            // An event stored without a viewing time reads none (MinValue), not the time of the read.
            IntegrityTests.Sql("UPDATE EVENTS SET EVIEWEDON=NULL WHERE EID=" + open.Id);
            Assert.Equal(DateTime.MinValue, Assert.Single(db.Events(from, to, Database.EVENT_MODE.NOT_VIEWED)).ViewedOn);
        }

        [Fact]
        public void StatusKeepsTheRowsOfTheReadingsItIsGiven()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            Status status = new Status(db);
            // Unique builds the key a reading is matched by. A second Add with a key already
            // present is refused.
            string u = Status.Unique("N1", 1, 0);
            Assert.True(status.Add(new STATUS { Branch = "North", Fridge = "F1", Node = "N1", Sensor = "T", Channel = 0, Unique = u }));
            Assert.True(status.Add(new STATUS { Branch = "North", Fridge = "F2", Node = "N2", Unique = Status.Unique("N2", 1, 0) }));
            Assert.False(status.Add(new STATUS { Unique = u }));
            DateTime now = DateTime.Now;
            Assert.True(status.Update(u, now, 4.5));
            // Value and alarm arrive as separate updates with the same key and time, and both end
            // up in the one row.
            Assert.True(status.Update(u, now, STATUS.ALARM.ALARM_ABOVE));  // the alarm of the same reading
            // This overload finds the row by node name and sets its battery and signal.
            Assert.True(status.Update("N1", now, 3.3, -70));
            // A key that no added row has returns false.
            Assert.False(status.Update("N9_1_0", now, 1.0));
            // F2, added but never updated, is not read from a minute ago, though a two-year window
            // shows both rows.
            STATUS s = Assert.Single(db.Status(now.AddMinutes(-1)));
            Assert.Equal(("F1", 4.5, STATUS.ALARM.ALARM_ABOVE, 3.3, -70.0), (s.Fridge, s.Value, s.Alarm, s.Battery, s.Signal));
            Assert.Equal(2, db.Status(now.AddYears(-2)).Count);
            // A new Status starts clean.
            Assert.True(new Status(db).IsValid);
            // Even from MinValue nothing is read, so the earlier rows are gone from the database
            // as well.
            Assert.Empty(db.Status(DateTime.MinValue));
        }

        [Fact]
        public void CommandsAreQueuedFoundAndCleared()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            DateTime t0 = DateTime.Now.AddMinutes(-10);
            // Each command resets a node and gets a fixed status and a time min minutes after t0,
            // so a, b, c and d are in time order.
            COMMAND C(string to, CS s, int min)
            {
                COMMAND c = new COMMAND(COMMAND.CMD_NODE_RESET, to, new byte[] { 1 }, db.workstation, db.user) { Status = s, When = t0.AddMinutes(min) };
                Assert.True(db.Insert(c));
                return c;
            }
            COMMAND a = C("N1", CS.POSTED, 1), b = C("N1", CS.RUNNING, 2), c = C("N2", CS.EXECUTED, 3), d = C("N2", CS.ERROR, 4);
            int[] Ids(IEnumerable<COMMAND> l) => l.Select(x => x.Id).ToArray();
            // For one node the newest command comes first, and an empty status list filters
            // nothing.
            Assert.Equal(Ids(new[] { b, a }), Ids(db.Commands("N1")));
            Assert.Equal(Ids(new[] { b }), Ids(db.Commands("N1", new[] { CS.RUNNING, CS.EXECUTED })));
            Assert.Equal(Ids(new[] { b, a }), Ids(db.Commands("N1", new CS[0])));
            // Across nodes, filtered by status, the order is oldest first, and an empty status
            // list matches nothing.
            Assert.Equal(Ids(new[] { a, c, d }), Ids(db.Commands(new[] { CS.POSTED, CS.EXECUTED, CS.ERROR })));
            Assert.Empty(db.Commands(new CS[0]));
            // From t0+1 minute the executed c is found, but from t0+3 minutes, its own time, it is
            // not.
            Assert.Equal(Ids(new[] { c }), Ids(db.Commands(t0.AddMinutes(1), CS.EXECUTED)));
            Assert.Empty(db.Commands(t0.AddMinutes(3), CS.EXECUTED));
            // Every field read back by id equals what was inserted; an unknown id gives null.
            Assert.Equal(RecordTests.Dump(c), RecordTests.Dump(db.Command(c.Id)));
            Assert.Null(db.Command(999));

            db.CommandsClear();
            // Clearing aborts the posted, running and executed commands but leaves the one in
            // ERROR as it was.
            Assert.Equal(new[] { CS.ABORTED, CS.ABORTED, CS.ABORTED, CS.ERROR }, new[] { a, b, c, d }.Select(x => db.Command(x.Id).Status));
            Assert.Equal("Set to ABORTED by commands clear procedure", db.Command(a.Id).Result);
        }
    }
}
