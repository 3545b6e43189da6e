/*
 * Installs a fresh database through CreateDatabase and checks what it seeds: one version row with
 * the last version's name, one workstation, one install-level user, one profile, and one install
 * trace that links that workstation and user. The other test classes call Install, so each of
 * their tests starts from this same seeded state. The test then opens a second instance on the
 * installed database and checks that both that instance and its clone can read from it.
 */
using System.Text;
using SymeVia;
using Xunit;

namespace Tests
{
    public class DatabaseInstallTests
    {
        /// <summary>Installs a fresh database and connects to it, as a caller does.</summary>
        internal static DatabaseMySql Install()
        {
            DatabaseMySql database = new DatabaseMySql();
            StringBuilder log = new StringBuilder();
            // The log collected during creation becomes the assertion message, so a failed install
            // shows its steps in the test output.
            Assert.True(database.CreateDatabase(log, Db.ConnectionString()), log.ToString());
            return database;
        }

        [Fact]
        public void CreateDatabaseSeedsVersionWorkstationUserProfileAndTrace()
        {
            using DatabaseMySql database = Install();
            VERSION.VERSIONS last = VERSION.Last();

            VERSION version = Assert.Single(database.Versions);
            Assert.Equal(last.ToString(), version.Name);
            Assert.False(database.UpgradeDatabaseRequired());
            WORKSTATION workstation = Assert.Single(database.Workstations);
            Assert.Equal("INSTALL WORKSTATION", workstation.Name);
            USER user = Assert.Single(database.Users());
            Assert.Equal(USER.LEVEL.INSTALL, user.Level);
            Assert.True(user.CheckPassword("CHANGE_ME_INSTALL_PASSWORD"));
            PROFILE profile = Assert.Single(database.Profiles);
            Assert.Equal("INSTALL PROFILE", profile.Name);
            TRACE trace = Assert.IsType<TRACE>(Assert.Single(database.Items(typeof(TRACE))));
            Assert.Equal(TRACE.ACTION.INSTALL, trace.Action);
            Assert.Equal(workstation.Id, trace.WId);
            Assert.Equal(user.Id, trace.UId);
            foreach (ITEM i in new ITEM[] { version, workstation, user, profile, trace })
                Assert.True(i.IsValid(last), i.GetType().Name);
            // Connect loaded the column sizes that Validate checks (latin1: one byte a character).
            Assert.Equal(64, database.MaxStringColumnLength("BRANCHES", "BNAME"));

            // A second instance connects to the installed database; a clone has its own connection.
            using DatabaseMySql other = new DatabaseMySql(Db.ConnectionString());
            Assert.True(other.Connect());
            Assert.True(other.Check());
            using Database clone = other.Clone();
            Assert.True(clone.Check());
            Assert.Equal(version.Hash, Assert.Single(clone.Versions).Hash);
            // After other.dispose(), Check on other returns false, while the clone's Check and
            // read above used its own connection.
            other.dispose();
            Assert.False(other.Check());
        }
    }
}
