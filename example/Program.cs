// Example: a caller of the library. Installs the database, runs a report job to a file and
// records an alarm in the trace. Arguments: MariaDB user, password and, optionally, port.
using System.Text;
using RalroTor;
using SymeVia;
using TSLog21Jobs;

string connectionString = DatabaseMySql.BuildConnectionString(Database.TYPE_LOCAL, string.Empty,
    args.Length > 2 ? ushort.Parse(args[2]) : (ushort)3306, args[0], args[1]);

DatabaseMySql database = new DatabaseMySql();
StringBuilder log = new StringBuilder();
Console.WriteLine("Database installed: " + database.CreateDatabase(log, connectionString));

// A report package in the report engine stand-in's format, with one parameter.
string report = "{\"Parameters\":[{\"Name\":\"Fridge\",\"Type\":\"String\",\"Value\":\"\"}],"
    + "\"Body\":\"Temperatures of {Fridge}\"}";
SHIFT.REPEAT_DAY daily = new SHIFT.REPEAT_DAY();
daily.TimeRanges.Add(0, new SHIFT.REPEAT.TIME_RANGE(DateTime.Today.AddHours(6).Ticks, DateTime.Today.AddHours(7).Ticks));
JOB job = new JOB
{
    Name = "Daily report", Enabled = true, Action = JOB.ACTION.FILE, Format = JOB.FORMAT.CSV,
    Destination = Path.Combine(Path.GetTempPath(), "reports", "fridges_%YEAR%.csv"),
    Report = Encoding.UTF8.GetBytes(report), Repeat = daily,
    Parameters = new Dictionary<string, string> { { "Fridge", "Fridge 1" } },
};
database.Insert(job);

JobHandler handler = new JobHandler(database);
Console.WriteLine("Job run: " + handler.Process(database.Job(job.Id)));
job = database.Job(job.Id);
Console.WriteLine("Job result: " + job.LastResult + ", next run " + job.NextRun);
string file = job.LastResult.Substring("Written file ".Length);
Console.WriteLine("File " + file + ": " + File.ReadAllText(file));

ALARM_SENDER_TRACE trace = new ALARM_SENDER_TRACE(null, null, database);
Console.WriteLine("Alarm: " + trace.Send("operator@example.com", "Fridge 1 above 8 °C", "Fridge 1"));

foreach (TRACE t in database.Traces(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), null, null, Database.AUDIT_MODE.ALL))
    Console.WriteLine("Trace: " + t.Action + " " + t.What + " " + t.Before);
