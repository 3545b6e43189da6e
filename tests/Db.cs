/*
 * Builds the connection string that every test uses for the local server, taking user, password
 * and port from environment variables, with "backend" and 3306 as defaults. The assembly runs
 * tests one at a time because each test reinstalls the same database.
 */
using SymeVia;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The test account that .ci/run creates on the local MariaDB.</summary>
    static class Db
    {
        public static string User => Environment.GetEnvironmentVariable("BACKEND_DB_USER") ?? "backend";
        public static string Password => Environment.GetEnvironmentVariable("BACKEND_DB_PASSWORD") ?? "backend";
        public static ushort Port => ushort.Parse(Environment.GetEnvironmentVariable("BACKEND_DB_PORT") ?? "3306");
        public static string ConnectionString(string password = null) =>
            DatabaseMySql.BuildConnectionString(Database.TYPE_LOCAL, string.Empty, Port, User, password ?? Password);
    }
}
