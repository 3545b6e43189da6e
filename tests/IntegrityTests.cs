using MySqlConnector;
using SymeVia;
using Xunit;
using static SymeVia.Database;

namespace Tests
{
    public class IntegrityTests
    {
        class Progress : DatabaseUpgradeProgressInterface
        {
            public List<string> Lines = new List<string>();
            public void Log(string s) => Lines.Add(s);
            public void CurrentProgress(int p) { }
            public void OverallProgress(int p) { }
        }

        /// <summary>Plain SQL on the installed database, behind the code's back.</summary>
        static void Sql(string sql)
        {
            using MySqlConnection c = new MySqlConnection(Db.ConnectionString());
            c.Open();
            c.ChangeDatabase("TSLog21");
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
            for (int k = 1; k <= 2; k++) Assert.True(database.Insert(new ALARM_GROUP_USER { GId = k, UId = k }));
            Sql("UPDATE ALARM_GROUP_USERS SET AGUAUID=9 WHERE AGUID=2");

            foreach (Func<ITEM, bool> v in clean)
            {
                Assert.True(v(new USER()));
                Assert.False(v(new ALARM_GROUP_USER()));
            }
            database.Rehash(typeof(ALARM_GROUP_USER), new Progress(), VERSION.Last(), false, VERSION.VERSIONS.V_NONE);
            foreach (Func<ITEM, bool> v in clean) Assert.True(v(new ALARM_GROUP_USER()));
        }
    }
}
