using SymeVia;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The test account that .ci/run creates on the local MariaDB.</summary>
    static class Db
    {
        public static string User => Environment.GetEnvironmentVariable("BACKEND_DB_USER") ?? "backend";
        public static string Password => Environment.GetEnvironmentVariable("BACKEND_DB_PASSWORD") ?? "backend";
        public static string ConnectionString(string password = null) =>
            DatabaseMySql.BuildConnectionString(Database.TYPE_LOCAL, string.Empty, 3306, User, password ?? Password);
    }
}
