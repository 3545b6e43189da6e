/*
 * Exercises the integrity tools on a freshly installed database. Rows changed through plain SQL
 * must be reported by Verify until Rehash rewrites their hashes. The upgrade scripts must bring an
 * older schema up to the last version. Backup and Restore must round-trip rows, including accented
 * text, and Validate must answer from the installed column sizes. The Sql helper opens its own
 * connection, so its statements bypass the instance under test.
 */
using MySqlConnector;
using SymeVia;
using Xunit;
using static SymeVia.Database;

namespace Tests
{
    public class IntegrityTests
    {
        /// <summary>
        /// Only the log lines are kept; the progress percentages are ignored, and the upgrade test
        /// matches each kept line against its allowed prefixes.
        /// </summary>
        class Progress : DatabaseUpgradeProgressInterface
        {
            public List<string> Lines = new List<string>();
            public void Log(string s) => Lines.Add(s);
            public void CurrentProgress(int p) { }
            public void OverallProgress(int p) { }
        }

        /// <summary>Plain SQL on the installed database, behind the code's back.</summary>
        internal static void Sql(string sql)
        {
            using MySqlConnection c = new MySqlConnection(Db.ConnectionString());
            c.Open();
            // The statements name bare tables, so the helper selects TSLog21 before running them.
            c.ChangeDatabase("TSLog21");
            // Several statements separated by semicolons run in this single call, as the tests
            // below pass them.
            new MySqlCommand(sql, c).ExecuteNonQuery();
        }

        [Fact]
        public void VerifyReportsChangedRowAndRehashMendsIt()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            WORKSTATION w = database.Workstations[0];
            USER u = database.Users()[0];
            // Both overloads; true when the table reads clean.
            Func<ITEM, bool>[] clean =
            {
                i => Assert.Single(database.Verify(w, u, i, true, true, DateTime.MinValue, DateTime.MaxValue)).What.StartsWith("No "),
                i => Assert.Single(database.Verify(i, true, true, DateTime.MinValue, DateTime.MaxValue)).What.StartsWith("No "),
            };
            // Two group-user rows are inserted; the SQL below changes only the one with AGUID 2,
            // so Verify must catch a single changed row inside an otherwise untouched table.
            for (int k = 1; k <= 2; k++) Assert.True(database.Insert(new ALARM_GROUP_USER { GId = k, UId = k }));
            Assert.True(database.Insert(new RECORDING { FId = 1, Received = DateTime.Now }));
            // Each UPDATE changes stored values without recomputing hashes: one group-user row,
            // every profile's PPMAX, and every recording's received time, which moves by one
            // second.
            Sql("UPDATE ALARM_GROUP_USERS SET AGUAUID=9 WHERE AGUID=2; UPDATE PROFILES SET PPMAX=PPMAX+1; " +
                "UPDATE RECORDINGS SET RRECEIVED=RRECEIVED + INTERVAL 1 SECOND");

            // For each overload, the untouched USERS table yields a single entry starting with "No
            // ", while each altered table yields a single entry that does not.
            foreach (Func<ITEM, bool> v in clean)
            {
                Assert.True(v(new USER()));
                Assert.False(v(new ALARM_GROUP_USER()));
                Assert.False(v(new PROFILE()));
                Assert.False(v(new RECORDING()));
            }
            // Without dates every row is checked.
            Assert.DoesNotContain("No ", Assert.Single(database.Verify(new RECORDING())).What);
            // Only the group-user and profile tables are rehashed, with the last version;
            // recordings stay altered.
            foreach (Type t in new[] { typeof(ALARM_GROUP_USER), typeof(PROFILE) })
                database.Rehash(t, new Progress(), VERSION.Last(), false, VERSION.VERSIONS.V_NONE);
            // After the rehash, both tables read clean through both overloads.
            foreach (Func<ITEM, bool> v in clean) Assert.True(v(new ALARM_GROUP_USER()) && v(new PROFILE()));

            // A table that cannot be read gives no "No ... have been hacked" entry.
            Sql("DROP TABLE LICENSES");
            // With LICENSES dropped, both overloads return an empty list instead of throwing.
            Assert.Empty(database.Verify(w, u, new LICENSE(), true, true, DateTime.MinValue, DateTime.MaxValue));
            Assert.Empty(database.Verify(new LICENSE()));
        }

        [Fact]
        public void UpgradeBringsOlderDatabaseToLastVersion()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            // One recording and one error row give the RECORDINGS and ERRORS tables a row to read
            // both before and after each upgrade.
            Assert.True(database.Insert(new RECORDING { FId = 1 }) && database.Insert(new ERROR { FId = 1 }));
            // First a V_1 database without the newer columns, then the current schema stamped V_1:
            // the scripts must bring the first up and leave the second as it is.
            foreach (string older in new[] { "ALTER TABLE FRIDGES DROP FDELTAPRESSURE; ALTER TABLE ERRORS DROP EMODE; " +
                "ALTER TABLE PROFILES DROP PPMAX, DROP PPMIN, DROP PPMAXHYST, DROP PPMINHYST; ALTER TABLE RECORDINGS DROP RRECEIVED;", "" })
            {
                // The profile carries a V_1 hash, as in a V_1 database; the upgrade rehashes it.
                database.Rehash(typeof(PROFILE), new Progress(), VERSION.VERSIONS.V_1, false, VERSION.VERSIONS.V_NONE);
                // Stamping VNAME as V_1 makes an upgrade required on each pass, including the
                // second pass, where the empty string leaves the current schema in place.
                Sql(older + "UPDATE VERSIONS SET VNAME='V_1'");
                // Rows of the older tables are read by a caller, and keep verifying.
                using (DatabaseMySql reader = new DatabaseMySql(Db.ConnectionString()))
                    foreach (Type t in new[] { typeof(RECORDING), typeof(ERROR) })
                        Assert.True(reader.Connect() && Assert.Single(reader.Items(t)).IsValid(VERSION.VERSIONS.V_1), t.Name);
                // The upgrade is required before UpgradeDatabase runs; its log lines are collected
                // for the prefix check.
                Assert.True(database.UpgradeDatabaseRequired());
                Progress progress = new Progress();
                Assert.True(database.UpgradeDatabase(progress));
                // A failed script logs its bare message, a failed rehash "Exception:".
                Assert.All(progress.Lines, l => Assert.Matches(@"^(\t(?!\t*Exception)|Upgrade database started|Current software|Start database|Adding updated)", l));
                // After the upgrade, the last version row has the last version's name, and the
                // recording and profile verify against that version.
                Assert.False(database.UpgradeDatabaseRequired());
                Assert.Equal(VERSION.Last().ToString(), database.Versions.Last().Name);
                foreach (Type t in new[] { typeof(RECORDING), typeof(PROFILE) })
                    Assert.True(Assert.Single(database.Items(t)).IsValid(VERSION.Last()), t.Name);
            }
            using DatabaseMySql fresh = new DatabaseMySql(Db.ConnectionString());
            // A new instance loads the schema on Connect, so Validate of 0 returning VALID shows
            // that each dropped column exists again.
            Assert.True(fresh.Connect());
            foreach (string c in new[] { "FRIDGES.FDELTAPRESSURE", "ERRORS.EMODE", "PROFILES.PPMINHYST", "RECORDINGS.RRECEIVED" })
                Assert.Equal(VALIDATION.VALID, fresh.Validate(c.Split('.')[0], c.Split('.')[1], 0));
            // A failed script stops the upgrade at the version the database had.
            Sql("DROP TABLE ERRORS; UPDATE VERSIONS SET VNAME='V_2'");
            // With ERRORS dropped, a script fails and UpgradeDatabase returns false, so an upgrade
            // is still reported as required.
            Assert.False(database.UpgradeDatabase(new Progress()));
            Assert.True(database.UpgradeDatabaseRequired());
        }

        [Fact]
        public void RestoreBringsBackRowDeletedAfterBackup()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            // Rows in two tables let the restore be checked both on the table that is emptied and
            // on one that is not.
            Assert.True(database.Insert(new BRANCH { Name = "Città", Label = "N", Reference = "R" }));
            Assert.True(database.Insert(new FRIDGE { Name = "F", Unit = "C" }));
            Assert.Single(database.Items(typeof(FRIDGE)));
            string folder = Directory.CreateTempSubdirectory().FullName;
            int reports = 0;
            // Backup returns the path of the written file and calls the callback while it works;
            // the test only counts the calls.
            string file = database.Backup(folder, (p, s) => reports++);
            Assert.True(File.Exists(file));
            Assert.True(reports > 0);

            // The delete bypasses the instance, yet Items reads empty straight afterwards, so
            // Items reads from the server.
            Sql("DELETE FROM BRANCHES");
            Assert.Empty(database.Items(typeof(BRANCH)));
            // Restore is given null as its callback and still succeeds.
            Assert.True(database.Restore(file, null));
            // Accented text survives the dump, and the instance keeps reading after the import.
            for (int read = 0; read < 2; read++)
            {
                Assert.Equal("Città", Assert.IsType<BRANCH>(Assert.Single(database.Items(typeof(BRANCH)))).Name);
                Assert.Equal("F", Assert.IsType<FRIDGE>(Assert.Single(database.Items(typeof(FRIDGE)))).Name);
            }
            // The restored branch keeps its hash, so Verify of BRANCHES reports its "No " entry.
            Assert.StartsWith("No ", Assert.Single(database.Verify(new BRANCH(), true, true, DateTime.MinValue, DateTime.MaxValue)).What);
            // A folder that cannot be made or a missing file is reported, not thrown.
            Assert.Equal(string.Empty, database.Backup(Path.Combine(file, "x"), null));
            // Backup into a path under the backup file returns an empty string, and Restore of a
            // missing file returns false.
            Assert.False(database.Restore(Path.Combine(folder, "none.sql"), null));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ValidateAnswersFromInstalledSchema()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            // TWHAT takes 128 characters, while a column the schema lacks reports short.MaxValue
            // as its length.
            Assert.Equal(128, database.MaxStringColumnLength("TRACES", "TWHAT"));
            Assert.Equal(short.MaxValue, database.MaxStringColumnLength("TRACES", "TNONE"));
            // With the last argument true, 128 accented characters are valid and an empty string
            // gives EMPTY; 129 plain letters exceed the length, and the euro sign is rejected as a
            // character.
            Assert.Equal(VALIDATION.VALID, database.Validate("TRACES", "TWHAT", new string('à', 128), true));
            Assert.Equal(VALIDATION.EMPTY, database.Validate("TRACES", "TWHAT", "", true));
            Assert.Equal(VALIDATION.LENGTH, database.Validate("TRACES", "TWHAT", new string('a', 129)));
            Assert.Equal(VALIDATION.CHARACTERS, database.Validate("TRACES", "TWHAT", "5 €"));
            // An unknown column gives ERROR for any value.
            Assert.Equal(VALIDATION.ERROR, database.Validate("TRACES", "TNONE", "x"));
        }
    }
}
