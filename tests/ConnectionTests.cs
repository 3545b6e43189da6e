/*
 * Checks that TestDatabase returns an empty string for the configured test account, and a message
 * containing "Access denied" when the password is wrong.
 */
using SymeVia;
using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void TestDatabaseReachesTheLocalServerAndReportsAWrongPassword()
        {
            DatabaseMySql database = new DatabaseMySql();
            Assert.Equal(string.Empty, database.TestDatabase(Db.ConnectionString()));
            string message = database.TestDatabase(Db.ConnectionString("wrong"));
            Assert.Contains("Access denied", message);
        }
    }
}
