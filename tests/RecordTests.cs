using System.Reflection;
using SymeVia;
using Xunit;

namespace Tests
{
    public class RecordTests
    {
        static readonly DateTime T = new DateTime(2024, 5, 6, 7, 8, 9).AddTicks(1234567);

        /// <summary>Every field of a record (also private ones), dates to the stored microsecond.</summary>
        internal static string Dump(object o) => string.Join("|", o.GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .OrderBy(f => f.Name).Select(f => f.Name + "=" + Show(f.GetValue(o))));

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
            RECORDING recording = new RECORDING { FId = 5, When = T, Received = T.AddSeconds(3) };
            recording.What[0] = 4.25; recording.What[1] = 55.5; recording.What[9] = -1e-3;
            PERMISSION permission = PERMISSION.Encode("joe", "North", "F1");
            permission.UId = 4;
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

        static ITEM Read(Database db, ITEM i) => db.Items(i.GetType()).SingleOrDefault(x => x.Id == i.Id);

        [Fact]
        public void EveryRecordTypeIsInsertedReadUpdatedAndDeleted()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            ITEM[] items = Samples(db.workstation, db.user);
            Assert.Equal(typeof(ITEM).Assembly.GetTypes().Count(t => t.IsSubclassOf(typeof(ITEM))), items.Select(i => i.GetType()).Distinct().Count());
            foreach (ITEM i in items)
            {
                string type = i.GetType().Name;
                Assert.True(db.Insert(i), type + " " + db.LastDBError?.Message);
                ITEM read = Read(db, i);
                Assert.Equal(Dump(i), Dump(read));
                Assert.True(read.IsValid(VERSION.Last()), type);

                // Change the first int (or else string) field and store it again.
                FieldInfo f = i.GetType().GetFields().First(x => x.Name != "Id" && (x.FieldType == typeof(int) || x.FieldType == typeof(string)));
                f.SetValue(i, f.FieldType == typeof(int) ? (object)((int)f.GetValue(i) + 1) : f.GetValue(i) + "2");
                Assert.True(db.Update(i), type + " " + db.LastDBError?.Message);
                read = Read(db, i);
                Assert.Equal(Dump(i), Dump(read));
                Assert.True(read.IsValid(VERSION.Last()), type);

                // Delete has no case for VERSION: version rows stay.
                if (i is VERSION) continue;
                Assert.True(db.Delete(i), type);
                Assert.Null(Read(db, i));
            }
        }
    }
}
