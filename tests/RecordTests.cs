/*
 * Round-trips every ITEM type through the database and checks the query helpers for branches,
 * fridges, profiles, recordings, errors, loggers, nodes, users, permissions, jobs and licences.
 * Dump lists a record's instance fields sorted by name, so two records give equal text only when
 * every field, private ones included, matches. Samples supplies one record per ITEM type, and the
 * main test checks that it covers every subclass of ITEM in the assembly. Each test starts from
 * DatabaseInstallTests.Install, so the seeded install user and workstation are always present.
 */
using System.ComponentModel;
using System.Reflection;
using SymeVia;
using Xunit;

namespace Tests
{
    public class RecordTests
    {
        /// <summary>
        /// 1234567 ticks is 0.1234567 seconds; Dump divides ticks by 10, so the trailing 7, a tenth
        /// of a microsecond, never affects a comparison.
        /// </summary>
        static readonly DateTime T = new DateTime(2024, 5, 6, 7, 8, 9).AddTicks(1234567);

        /// <summary>Every field of a record (also private ones), dates to the stored microsecond.</summary>
        internal static string Dump(object o) => string.Join("|", o.GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .OrderBy(f => f.Name).Select(f => f.Name + "=" + Show(f.GetValue(o))));

        /// <summary>
        /// DateTime becomes whole microseconds, so 1234567 ticks show as 123456. Doubles use the
        /// round-trip format R, so no digit is lost. Byte arrays become hex, double arrays are
        /// shown element by element, and a repeat becomes its type name followed by the hex of its
        /// Data. Anything else uses ToString, and null shows as "null".
        /// </summary>
        static string Show(object v) => v switch
        {
            null => "null",
            DateTime d => (d.Ticks / 10).ToString(),
            double d => d.ToString("R"),
            byte[] b => Convert.ToHexString(b),
            double[] a => string.Join(",", a.Select(x => Show(x))),
            SHIFT.REPEAT r => r.GetType().Name + Convert.ToHexString(r.Data),
            _ => v.ToString(),
        };

        /// <summary>One record of each ITEM type, no field at its default.</summary>
        static ITEM[] Samples(WORKSTATION w, USER u)
        {
            // Indexes 0, 1 and 9 of What are set, so What must have at least ten slots; -1e-3 puts
            // a small negative value through the R format.
            RECORDING recording = new RECORDING { FId = 5, When = T, Received = T.AddSeconds(3) };
            recording.What[0] = 4.25; recording.What[1] = 55.5; recording.What[9] = -1e-3;
            // The permission is built by Encode from three strings, and its user id is then set
            // separately.
            PERMISSION permission = PERMISSION.Encode("joe", "North", "F1");
            permission.UId = 4;
            // Each entry is of a different type, which the main test relies on when it counts the
            // distinct types.
            return new ITEM[]
            {
                new ALARM_GROUP { Name = "Night à", Description = "Nights", Enabled = true },
                new ALARM_GROUP_USER { GId = 3, UId = 4 },
                new ALARM_MUSK { Type = ALARM_STATUS.ALARM_TYPE.ABOVE_MAXIMUM, Source = ALARM_MUSK.SOURCE.FRIDGE, SourceId = 7,
                    SourceChannel = 2, Destination = ALARM_MUSK.DESTINATION.USER, DestinationId = 9 },
                new ALARM_SHIFT { AUId = 4, Name = "Week", From = T, To = T.AddHours(8), Mode = ALARM_SHIFT.MODE.INCLUDE,
                    Type = ALARM_SHIFT.TYPE.WEEK, Repeat = new SHIFT.REPEAT_WEEK { Count = 2 } },
                new ALARM_USER { Name = "Ann", Description = "Chief", EMail = "ann@example.test", Phone = "+39 1", Enabled = true },
                new BRANCH { Name = "North", Label = "N", Reference = "R1" },
                new COMMAND(COMMAND.CMD_NODE_RESET, "NODE1", new byte[] { 1, 2 }, w, u) { When = T, Status = COMMAND.STATUS.POSTED, Result = "OK" },
                new CONFIGURATION(CONFIGURATION.TYPE.USER, 3) { When = T, Version = 2, Data = new byte[] { 5, 6 } },
                new DATALOGGER { Name = "DL1", Expiry = T, BatteryValue = 3.25 },
                new ERROR { FId = 5, When = T, Description = "Hot", Correction = "Door shut", Closed = T.AddHours(1), Note = "n", Mode = ERROR.MODE.HUMIDITY },
                new EVENT { When = T, Type = EVENT.TYPE.ALARM, Source = "S", Group = "G", Description = "D", ViewedOn = T.AddMinutes(1), Viewer = "V", Comment = "C" },
                new FRIDGE { Name = "F1", BId = 1, PId = 2, Label = "L", Unit = "U", Note = "N", Temperature = false, Humidity = true, DeltaPressure = true, DId = 6 },
                new FRIDGEPROFILE { FId = 5, PId = 6 },
                new GATEWAY { Name = "GW", Type = GATEWAY.TYPE.LORA_GATEWAY, Data = new byte[] { 9 }, Version = "1.2" },
                new HISTORY { FId = 5, From = T, Name = "DL1", Expiry = T.AddDays(300), BatteryValue = 3.5 },
                new JOB { Name = "J", Server = "SRV", Enabled = true, Action = JOB.ACTION.FILE, Destination = "/tmp", Format = JOB.FORMAT.CSV,
                    Repeat = new SHIFT.REPEAT_DAY { Count = 3 }, Parameters = new Dictionary<string, string> { { "a", "b" } },
                    Report = new byte[] { 1, 0 }, LastRun = T, LastResult = "OK" },
                new LICENSE { MID = "00:11:22", When = T, Count = 5, Expiry = T.AddYears(1) },
                new NODE(NODE.TYPE.LORA, "NODE1", 2) { Data = new byte[] { 4 }, Pending = T, Updated = T.AddSeconds(1), FId = 5 },
                permission,
                new PROFILE { Name = "P", Label = "PL", Rate = 5, ActivationEnergy = 80.5, AbsoluteMax = 9.5, Max = 8.25, Min = 2.75, AbsoluteMin = 1.5,
                    HMax = 70.1, HMin = 20.2, MaxHyst = 0.1, MinHyst = 0.2, HMaxHyst = 0.3, HMinHyst = 0.4, PMax = 12.5, PMin = -12.5, PMaxHyst = 0.5, PMinHyst = 0.6 },
                new RECEIVED_NODE(T, "SER1"),
                recording,
                new STATUS { Branch = "North", Fridge = "F1", Node = "NODE1", Sensor = "T", Channel = 1, Unit = "C", Format = "0.0", When = T,
                    Min = 1.5, Value = 2.5, Max = 3.5, Alarm = STATUS.ALARM.ALARM_ABOVE, Battery = 3.3, Unique = "u1" },
                new TRACE(w, u, TRACE.ACTION.UPDATE, "what") { When = T, Before = "b", After = "a", AuditedOn = T },
                new USER { Login = "joe", FirstName = "Joe", LastName = "Doe", Signature = new byte[] { 7 }, Password = USER.HashPassword("x"),
                    Level = USER.LEVEL.STANDARD, Expiry = T, Last = T.AddDays(-1) },
                new VERSION { Name = "V_3", From = T },
                new WORKSTATION { Name = "WS", Description = "Desk", When = T, Type = WORKSTATION.TYPE.VIEWONLY, Last = T.AddDays(-2) },
            };
        }

        /// <summary>
        /// Finds the record of the same type and id; it gives null once the row is deleted, and
        /// throws if two rows share the id.
        /// </summary>
        static ITEM Read(Database db, ITEM i) => db.Items(i.GetType()).SingleOrDefault(x => x.Id == i.Id);

        [Fact]
        public void EveryRecordTypeIsInsertedReadUpdatedAndDeleted()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            // The sample command and trace are built with the instance's current workstation and
            // user.
            ITEM[] items = Samples(db.workstation, db.user);
            // A new ITEM subclass without a sample makes this count differ, so the test fails
            // until a sample is added.
            Assert.Equal(typeof(ITEM).Assembly.GetTypes().Count(t => t.IsSubclassOf(typeof(ITEM))), items.Select(i => i.GetType()).Distinct().Count());
            foreach (ITEM i in items)
            {
                string type = i.GetType().Name;
                // Insert fills in the Id that Read uses; LastDBError's message, when present, is
                // added to the failure text.
                Assert.True(db.Insert(i), type + " " + db.LastDBError?.Message);
                ITEM read = Read(db, i);
                // Equal dumps mean every field came back as written, with dates to the
                // microsecond.
                Assert.Equal(Dump(i), Dump(read));
                Assert.True(read.IsValid(VERSION.Last()), type);

                // Change the first int (or else string) field and store it again.
                FieldInfo f = i.GetType().GetFields().First(x => x.Name != "Id" && (x.FieldType == typeof(int) || x.FieldType == typeof(string)));
                // An int field goes up by one and a string gets "2" appended, so 3 becomes 4 and
                // "North" becomes "North2"; the Id field is never chosen.
                f.SetValue(i, f.FieldType == typeof(int) ? (object)((int)f.GetValue(i) + 1) : f.GetValue(i) + "2");
                // The update must store the changed field, which the following read and dump
                // check.
                Assert.True(db.Update(i), type + " " + db.LastDBError?.Message);
                read = Read(db, i);
                Assert.Equal(Dump(i), Dump(read));
                Assert.True(read.IsValid(VERSION.Last()), type);

                // Delete has no case for VERSION: version rows stay.
                if (i is VERSION) continue;
                // Every type except VERSION must delete, after which Read finds nothing.
                Assert.True(db.Delete(i), type);
                Assert.Null(Read(db, i));
            }
        }

        [Fact]
        public void DeletedNameGivesTheFirstFreeSuffixedName()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            // An existing branch named "North{1}" makes "{2}" the first free suffix for "North".
            Assert.True(db.Insert(new BRANCH { Name = "North{1}" }));
            Assert.Equal("North{2}", db.DeletedName(new BRANCH { Name = "North" }));
            // A 70-character login is cut to 61 characters, so the name with "{1}" is 64
            // characters long.
            Assert.Equal(new string('x', 61) + "{1}", db.DeletedName(new USER { Login = new string('x', 70) }));
            // A shift is looked up by its alarm user id (column ASAUID), a group user by its group id,
            // also while a row with that id exists.
            Assert.True(db.Insert(new ALARM_SHIFT { AUId = 7, Name = "Day", Repeat = new SHIFT.REPEAT_DAY() }));
            Assert.Equal("7{1}", db.DeletedName(new ALARM_SHIFT { AUId = 7 }));
            Assert.True(db.Insert(new ALARM_GROUP_USER { GId = 3, UId = 4 }));
            Assert.Equal("3{1}", db.DeletedName(new ALARM_GROUP_USER { GId = 3 }));
            // ALARM_MUSK gets an empty string instead of a name.
            Assert.Equal(string.Empty, db.DeletedName(new ALARM_MUSK()));
        }

        [Fact]
        public void FridgesAreReadByBranchProfileAndLink()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            BRANCH b = new BRANCH { Name = "North" };
            PROFILE p = new PROFILE { Name = "Cold", Max = 8 };
            Assert.True(db.Insert(b) && db.Insert(p));
            // f is linked to p through PId; gone belongs to the same branch but is marked deleted.
            FRIDGE f = new FRIDGE { Name = "F1", BId = b.Id, PId = p.Id };
            FRIDGE gone = new FRIDGE { Name = "F0", BId = b.Id, Deleted = true };
            Assert.True(db.Insert(f) && db.Insert(gone) && db.Insert(new FRIDGEPROFILE { FId = f.Id, PId = p.Id }));

            Assert.Equal(Dump(b), Dump(db.Branch(b.Id)));
            Assert.Equal(Dump(b), Dump(Assert.Single(db.Branches)));
            Assert.Equal(Dump(f), Dump(db.Fridge(f.Id)));
            // Fridges() leaves out the deleted fridge, and Fridges(b, false) drops it again.
            Assert.Equal(new[] { f.Id }, db.Fridges().Select(x => x.Id));
            // Fridges(b) lists both, with the deleted F0 ahead of F1 although F0 was inserted
            // later.
            Assert.Equal(new[] { gone.Id, f.Id }, db.Fridges(b).Select(x => x.Id));
            Assert.Equal(new[] { f.Id }, db.Fridges(b, false).Select(x => x.Id));
            // Profile(f) and FridgeProfiles(f) both return p as stored.
            Assert.Equal(Dump(p), Dump(db.Profile(f)));
            Assert.Equal(Dump(p), Dump(Assert.Single(db.FridgeProfiles(f))));
            Assert.Equal(new[] { f.Id }, db.ProfileIsUsed(p));
            // After RemoveFridgeProfiles, ProfileIsUsed is empty even though f.PId still holds p's
            // id, so it goes by the link rows.
            Assert.True(db.RemoveFridgeProfiles(f, p));
            Assert.Empty(db.FridgeProfiles(f));
            Assert.Empty(db.ProfileIsUsed(p));
        }

        [Fact]
        public void RecordingsAndErrorsOfAFridgeAreReadInTimeOrder()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            FRIDGE f = new FRIDGE { Name = "F1" };
            Assert.True(db.Insert(f));
            // Three recordings one minute apart, with temperatures 0, 1 and 2.
            RECORDING[] r = Enumerable.Range(0, 3).Select(n => new RECORDING { FId = f.Id, When = T.AddMinutes(n), Temperature = n }).ToArray();
            ERROR old = new ERROR { FId = f.Id, When = T }, last = new ERROR { FId = f.Id, When = T.AddHours(1) };
            // A recording of another fridge, id f.Id + 1, at the middle minute must not appear in
            // either query.
            Assert.All(r.Append<ITEM>(new RECORDING { FId = f.Id + 1, When = T.AddMinutes(1) }).Append(old).Append(last), i => Assert.True(db.Insert(i)));

            // Both bounds are exclusive.
            Assert.Equal(Dump(r[1]), Dump(Assert.Single(db.Recordings(f, r[0].When, r[2].When))));
            // Bounds one minute outside the first and last recording include all three, in time
            // order, through the overload that takes a fridge id.
            Assert.Equal(r.Select(x => x.Id), db.Recordings(f.Id, T.AddMinutes(-1), T.AddMinutes(3)).Select(x => x.Id));
            // Errors come newest first: the one an hour later, then the old one.
            Assert.Equal(new[] { last.Id, old.Id }, db.Errors(f).Select(e => e.Id));
        }

        [Fact]
        public void DataloggerAssignmentUpdatesFridgeHistoryAndLogger()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            DateTime expiry = new DateTime(2025, 1, 2, 3, 4, 5);
            FRIDGE f = new FRIDGE { Name = "F1" };
            Assert.True(db.Insert(f));
            // A new logger is stored and assigned.
            DATALOGGER d = new DATALOGGER { Name = "DL1", Expiry = expiry, BatteryValue = 3.0 };
            // The unknown logger is stored and set on the fridge, and f itself is updated, since
            // its dump matches the stored fridge.
            Assert.True(db.UpdateDatalogger(f, d));
            Assert.Equal(Dump(d), Dump(db.Datalogger(f)));
            Assert.Equal(Dump(f), Dump(db.Fridge(f.Id)));
            HISTORY h = Assert.Single(db.History(f));
            // The open history entry has DateTime.MaxValue as its end.
            Assert.Equal(("DL1", DateTime.MaxValue), (h.Name, h.To));
            // A known logger: its battery, then its expiry is updated; no change gives false.
            Assert.True(db.UpdateDatalogger(f, new DATALOGGER { Name = "DL1", Expiry = expiry, BatteryValue = 2.5 }));
            Assert.Equal(2.5, db.Datalogger(f).BatteryValue);
            Assert.True(db.UpdateDatalogger(f, new DATALOGGER { Name = "DL1", Expiry = expiry.AddYears(1), BatteryValue = 2.5 }));
            Assert.Equal(expiry.AddYears(1), db.Datalogger(f).Expiry);
            // Sending the same name, expiry and battery again changes nothing, so UpdateDatalogger
            // returns false.
            Assert.False(db.UpdateDatalogger(f, new DATALOGGER { Name = "DL1", Expiry = expiry.AddYears(1), BatteryValue = 2.5 }));
            // A second logger closes the first history entry.
            DATALOGGER d2 = new DATALOGGER { Name = "DL2", Expiry = expiry }; // no battery reading (NaN)
            // Insert gives d2 its Id, which the fridge's DId must then hold.
            Assert.True(db.Insert(d2) && db.DataloggerToFridge(f, d2));
            Assert.Equal(d2.Id, db.Fridge(f.Id).DId);
            BindingList<HISTORY> hs = db.History(f);
            // History lists DL1 before DL2; only the DL2 entry remains open.
            Assert.Equal(new[] { "DL1", "DL2" }, hs.Select(x => x.Name));
            Assert.True(hs[0].To < DateTime.MaxValue && hs[1].To == DateTime.MaxValue);
            // Each record touched, the stored first logger and d2 with its NaN battery among them,
            // still verifies against the last version.
            ITEM[] stored = { db.Datalogger(f), db.Fridge(f.Id), hs[0], hs[1], db.Items(typeof(DATALOGGER))[0] };
            Assert.All(stored, i => Assert.True(i.IsValid(VERSION.Last()), i.GetType().Name));
        }

        [Fact]
        public void NodesAreFoundByDeviceSensorAndFridge()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            // a1 is given fridge 5, while a0 has none; a1 is inserted before a0.
            NODE a0 = new NODE(NODE.TYPE.LORA, "A", 0), a1 = new NODE(NODE.TYPE.LORA, "A", 1) { FId = 5 };
            NODE b0 = new NODE(NODE.TYPE.LORA, "B", 0) { Deleted = true };
            Assert.True(db.Insert(a1) && db.Insert(a0) && db.Insert(b0));
            // A node is found by device and sensor, or by its fridge id.
            Assert.Equal(Dump(a1), Dump(db.Node("A", 1)));
            Assert.Equal(Dump(a1), Dump(db.Node(5)));
            // The deleted b0 is not found by device and sensor.
            Assert.Null(db.Node("B", 0));
            // NodesOrphan lists only a0, the live node without a fridge; the deleted b0 is left
            // out.
            Assert.Equal(new[] { a0.Id }, db.NodesOrphan.Select(n => n.Id));
            // NodesByUId lists a0 before a1, though a0 was inserted later.
            Assert.Equal(new[] { a0.Id, a1.Id }, db.NodesByUId("A").Select(n => n.Id));
        }

        [Fact]
        public void UsersWorkstationsAndPermissionsAreListed()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            USER off = new USER { Login = "off", Enabled = false };
            Assert.True(db.Insert(off) && db.Insert(new USER { Login = "gone", Deleted = true }));
            Assert.True(db.Insert(new WORKSTATION { Name = "old", Deleted = true }));
            // Users(true) includes the disabled user after the install user, Users(false) leaves
            // it out, and neither lists the deleted user.
            Assert.Equal(new[] { "INSTALL USER", "off" }, db.Users(true).Select(u => u.Login));
            Assert.Equal(new[] { "INSTALL USER" }, db.Users(false).Select(u => u.Login));
            // Deleted users and workstations are kept apart: only DeletedUsers lists "gone", and
            // Workstations leaves out "old".
            Assert.Equal(new[] { "gone" }, db.DeletedUsers.Select(u => u.Login));
            Assert.Equal(new[] { "INSTALL WORKSTATION" }, db.Workstations.Select(w => w.Name));
            // UpdatePermissions replaces the user's permissions.
            Assert.True(db.UpdatePermissions(off, new BindingList<PERMISSION> { PERMISSION.Encode("off", "South", "F1") }));
            // The second call replaces the South permission, leaving a single North permission.
            Assert.True(db.UpdatePermissions(off, new BindingList<PERMISSION> { PERMISSION.Encode("off", "North", "*") }));
            BindingList<PERMISSION> p = db.Permissions(off);
            Assert.True(Assert.Single(p).IsValid(VERSION.Last()));
            // "*" as fridge allows any fridge of North, such as F9, while South is no longer
            // allowed.
            Assert.True(off.Permitted(p, "North", "F9"));
            Assert.False(off.Permitted(p, "South", "F1"));
            // No permission gives no branch.
            Assert.False(off.Permitted(new BindingList<PERMISSION>(), new BRANCH { Name = "North" }, new BindingList<FRIDGE> { new FRIDGE { Name = "F1" } }));
        }

        [Fact]
        public void JobsLicencesAndJobHashesAreRead()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            JOB mine = new JOB { Name = "A", Server = "SRV", Repeat = new SHIFT.REPEAT_DAY() };
            // mine runs on server SRV, any has no server, and other runs on server X.
            JOB any = new JOB { Name = "B", Repeat = new SHIFT.REPEAT_WEEK() }, other = new JOB { Name = "C", Server = "X", Repeat = new SHIFT.REPEAT_DAY() };
            LICENSE l = new LICENSE { MID = "00:11", Count = 2 };
            Assert.True(db.Insert(mine) && db.Insert(any) && db.Insert(other) && db.Insert(l));
            // Job(id) returns the stored job, and an id of 0 gives null.
            Assert.Equal(Dump(any), Dump(db.Job(any.Id)));
            Assert.Null(db.Job(0));
            // Hashes for SRV maps id to Hash for SRV's job and the job without a server, leaving
            // out X's; without a server, all three jobs come back.
            Assert.Equal(new Dictionary<int, string> { { mine.Id, mine.Hash }, { any.Id, any.Hash } }, db.Hashes(typeof(JOB), "SRV"));
            Assert.Equal(3, db.Hashes(typeof(JOB)).Count);
            // A licence is found by its MID, and an unknown MID gives null.
            Assert.Equal(Dump(l), Dump(db.Licence("00:11")));
            Assert.Null(db.Licence("22:33"));
        }
    }
}
