/*
 * Runs scheduled report jobs: a job's stored report package is unpacked, its parameters are filled
 * from the job's settings, and the rendered report is printed, written to a file or emailed
 * according to the job's action. Process is the only public method and dispatches to Print, File
 * or Email, each of which, once past its early checks, builds the report through GetReport and
 * records the outcome on the job and in the trace table. Parameter values and file destinations
 * may hold %NAME% tokens for the current time or program version, expanded by the nested
 * PARAMETRIC_STRING. The outcome text lives in one field shared by all calls; each action resets
 * it on entry and LastResult reads the most recent one.
 */
using log4net;
using log4net.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace TSLog21Jobs
{
    public class JobHandler
    {
        /// <summary>
        /// Expands %NAME% tokens in a job-supplied text and converts the result to the type a
        /// report parameter needs. A text starting with @ is taken literally minus that character;
        /// otherwise each built-in token is replaced in turn, and unknown tokens stay as written.
        /// </summary>
        private class PARAMETRIC_STRING
        {
            /// <summary>
            /// Not one of the built-in tokens: FillParameters compares a report parameter's value
            /// against %CONNECTION_STRING% itself and substitutes the database connection string.
            /// </summary>
            public static string PARAMETER_CONNECTION_STRING = "CONNECTION_STRING";

            /// <summary>
            /// A named token; the built-in names compute their value from the clock or the assembly
            /// on each read, while any other name yields the value given at construction.
            /// </summary>
            public class PARAMETER
            {
                public String Name;
                private String value;

                private void Init()
                {
                    Name = String.Empty;
                    value = String.Empty;
                }

                public PARAMETER(String name)
                {
                    Init();
                    Name = name;
                }

                public PARAMETER(String name, String value)
                {
                    Init();
                    Name = name;
                    this.value = value;
                }

                /// <summary>
                /// The literal text searched for in the source, e.g. Name YEAR matches %YEAR%.
                /// </summary>
                public string Match { get { return "%" + Name + "%"; } }

                /// <summary>
                /// Clock values are read fresh on every access and are not zero-padded, so month
                /// three gives 3, not 03; NOW uses the current culture's date format. Any
                /// exception, such as a failed version lookup, turns into an empty string.
                /// </summary>
                public string Value
                {
                    get {
                        try
                        {
                            switch (Name)
                            {
                                case "NOW":
                                    return DateTime.Now.ToString();
                                case "YEAR":
                                    return DateTime.Now.Year.ToString();
                                case "MONTH":
                                    return DateTime.Now.Month.ToString();
                                case "DAY":
                                    return DateTime.Now.Day.ToString();
                                case "HOUR":
                                    return DateTime.Now.Hour.ToString();
                                case "MINUTE":
                                    return DateTime.Now.Minute.ToString();
                                case "SECOND":
                                    return DateTime.Now.Second.ToString();
                                case "WEEK":
                                    // The week number follows the current culture's calendar, week
                                    // rule and first day of week, so the same day can get
                                    // different numbers on differently configured machines.
                                    return System.Globalization.CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(DateTime.Now, System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule, System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek).ToString();
                                case "VERSION":
                                    // The file version of the assembly that holds this code, read
                                    // from its file on disk.
                                    return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                                default:
                                    return value;
                            }
                        }
                        catch (Exception ex) { }
                        return String.Empty;
                    }
                }                
            }

            public const string IGNORE = "@";
            public const char DELIMITER = '%';
            private const string PARAMETER_NOW = "NOW";
            private const string PARAMETER_YEAR = "YEAR";
            private const string PARAMETER_MONTH = "MONTH";
            private const string PARAMETER_DAY = "DAY";
            private const string PARAMETER_HOUR = "HOUR";
            private const string PARAMETER_MINUTE = "MINUTE";
            private const string PARAMETER_SECOND = "SECOND";
            private const string PARAMETER_WEEK = "WEEK";
            private const string PARAMETER_VERSION = "VERSION";

            private String source;

            private void Init()
            {
                source = String.Empty;
            }

            /// <summary>
            /// Each instance builds its own list of the nine built-in tokens; Process replaces them
            /// in this order.
            /// </summary>
            private List<PARAMETER> PARAMETERS = new List<PARAMETER>()
            {
                new PARAMETER(PARAMETER_VERSION),
                new PARAMETER(PARAMETER_WEEK),
                new PARAMETER(PARAMETER_NOW),
                new PARAMETER(PARAMETER_YEAR),
                new PARAMETER(PARAMETER_MONTH),
                new PARAMETER(PARAMETER_DAY),
                new PARAMETER(PARAMETER_HOUR),
                new PARAMETER(PARAMETER_MINUTE),
                new PARAMETER(PARAMETER_SECOND),
            };

            public PARAMETRIC_STRING(String source)
            {
                Init();
                this.source = source;
            }

            /// <summary>
            /// Expansion runs on every ToString call, so two calls can differ if the clock moved
            /// between them, e.g. Run_%MINUTE% read at minute 5 gives Run_5. A null source throws
            /// from StartsWith.
            /// </summary>
            private String Process()
            {
                string result = source;

                if (source.StartsWith(IGNORE))
                {
                    result = source.Substring(1);
                    return result;
                }
                else
                {
                    foreach (PARAMETER parameter in PARAMETERS)
                    {
                        result = result.Replace(parameter.Match, parameter.Value);
                    }

                    return result;
                }
            }

            public override string ToString()
            {
                return Process();
            }

            /// <summary>
            /// Expands, then parses as a 64-bit integer, e.g. %DAY% on the ninth gives 9; text that
            /// does not parse or overflows gives -1.
            /// </summary>
            public long ToInt64()
            {
                try
                {
                    return Int64.Parse(ToString());
                }
                catch (Exception)
                {
                    return -1;
                }
            }

            /// <summary>
            /// Accepts True or False in any letter case, with surrounding spaces allowed; anything
            /// else gives false.
            /// </summary>
            public bool ToBoolean()
            {
                try
                {
                    return Boolean.Parse(ToString());
                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// Parses with the current culture, so the decimal separator depends on the machine;
            /// failure gives NaN.
            /// </summary>
            public Double ToDouble()
            {
                try
                {
                    return Double.Parse(ToString());
                }
                catch (Exception)
                {
                    return Double.NaN;
                }
            }

            /// <summary>
            /// Parses with the current culture; failure, such as on an empty string, gives
            /// DateTime.MinValue.
            /// </summary>
            public DateTime ToDateTime()
            {
                try
                {
                    return DateTime.Parse(ToString());
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }

        private ILog logger;
        private SymeVia.Database database;
        /// <summary>
        /// Outcome text of the most recent Print, File or Email run, or of a parameter error inside
        /// it; UpdateJob also copies it onto the job.
        /// </summary>
        private string lastResult;
        public string LastResult { get { return lastResult; } }

        private void Init()
        {
            logger = null;
            database = null;
            lastResult = String.Empty;
        }

        /// <summary>
        /// The database supplies the email configuration and connection string and receives job
        /// updates and trace rows; the logger may be null, and each log call checks for that.
        /// </summary>
        public JobHandler(SymeVia.Database database, ILog logger = null)
        {
            Init();
            this.database = database;
            this.logger = logger;
        }

        /// <summary>
        /// Stamps the run time and result on the job, asks the job's Repeat for the next run after
        /// lastRun, and saves the job; nothing is saved when there is no database or its Check
        /// fails, and save errors are only logged.
        /// </summary>
        private void UpdateJob(SymeVia.JOB job, DateTime? lastRun)
        {
            try
            {
                if (database == null)
                    return;
                if (!database.Check())
                    return;

                job.LastRun = lastRun;
                job.LastResult = lastResult;
                job.NextRun = job.Repeat.Next(lastRun);

                if (logger != null)
                    logger.Info("Updating job Id:" + job.Id.ToString() + " Name:" + job.Name + " Last result:" + job.LastResult + " NextRun:" + job.NextRun.ToString());
                database.Update(job);
            }
            catch (System.Exception error)
            {
                if (logger != null)
                    logger.Error("Error printing", error);
            }
        }

        /// <summary>
        /// Copies job parameters onto report parameters of the same name, converting each value to
        /// the report parameter's declared type; job keys the report does not declare are ignored,
        /// and types other than the five handled keep their value. A failing parameter is logged
        /// and recorded in lastResult but does not stop the others; only an error outside the loop
        /// makes this return false. A null report counts as success.
        /// </summary>
        private bool FillParameters(SymeVia.JOB job, Report report)
        {
            if (report == null)
                return true;

            try
            {
                if (job.Parameters != null)
                {
                    foreach (KeyValuePair<string, string> parameter in job.Parameters)
                    {
                        try
                        {
                            if (report.ReportParameters.Contains(parameter.Key))
                            {
                                switch (report.ReportParameters[parameter.Key].Type)
                                {
                                    case ReportParameterType.String:
                                        // The test is on the report parameter's current value from
                                        // the report definition, not on the job's value: a
                                        // definition value of %CONNECTION_STRING% is replaced by
                                        // the database connection string whatever the job
                                        // supplies.
                                        if (Equals(report.ReportParameters[parameter.Key].Value, "%" + PARAMETRIC_STRING.PARAMETER_CONNECTION_STRING + "%"))
                                        {
                                            report.ReportParameters[parameter.Key].Value = database.ConnectionString;
                                        }
                                        else
                                        {
                                            report.ReportParameters[parameter.Key].Value = new PARAMETRIC_STRING(parameter.Value).ToString();
                                        }
                                        break;
                                    case ReportParameterType.Integer:
                                        // Conversion failures do not throw here: an unparsable
                                        // value becomes -1 for integers, false for booleans, NaN
                                        // for floats and DateTime.MinValue for dates, and that
                                        // value is assigned.
                                        report.ReportParameters[parameter.Key].Value = new PARAMETRIC_STRING(parameter.Value).ToInt64();
                                        break;
                                    case ReportParameterType.Boolean:
                                        report.ReportParameters[parameter.Key].Value = new PARAMETRIC_STRING(parameter.Value).ToBoolean();
                                        break;
                                    case ReportParameterType.Float:
                                        report.ReportParameters[parameter.Key].Value = new PARAMETRIC_STRING(parameter.Value).ToDouble();
                                        break;
                                    case ReportParameterType.DateTime:
                                        report.ReportParameters[parameter.Key].Value = new PARAMETRIC_STRING(parameter.Value).ToDateTime();
                                        break;
                                }
                            }
                        }
                        catch (Exception subError)
                        {
                            lastResult = subError.Message; 
                            if (logger != null)
                                logger.Error("Error filling parameter " + parameter.Key, subError);
                        }
                    }
                }

                return true;
            }
            catch (Exception error)
            {
                lastResult = error.Message;
                if (logger != null)
                    logger.Error("Error filling parameters", error);
                return false;
            }
        }

        /// <summary>
        /// Unpacks the job's stored report package bytes into a Report and fills its parameters; an
        /// unpacking error or a false from FillParameters yields null, with the reason in
        /// lastResult.
        /// </summary>
        private Report GetReport(SymeVia.JOB job)
        {
            try
            {
                Report report = null;

                ReportPackager reportPackager = new ReportPackager();

                using (MemoryStream reportDefinition = new MemoryStream(job.Report))
                {
                    // The package must hold a Report; any other document type makes the cast throw
                    // and lands in the catch.
                    report = (Report)reportPackager.UnpackageDocument(reportDefinition);
                }

                if (!FillParameters(job, report))
                    return null;

                return report;
            }
            catch (Exception error)
            {
                lastResult = error.Message;
                if (logger != null)
                    logger.Error("Error creating report", error);
                return null;
            }
        }

        /// <summary>
        /// Prints the report to the installed printer whose name equals the job's destination,
        /// ignoring letter case; when none matches, the fresh PrinterSettings is used, which in
        /// System.Drawing targets the system default printer.
        /// </summary>
        private bool Print(SymeVia.JOB job)
        {
            lastResult = String.Empty;
            // This return comes before the try, so a job without a report gets neither the job
            // update nor the trace row that the finally below writes.
            if (job.Report == null)
            {
                lastResult = "Report missing";
                if (logger != null)
                    logger.Error(lastResult);
                return false;
            }

            try
            {
                Report report = GetReport(job);
                if (report == null)
                    return false;

                PrinterSettings settings = new PrinterSettings();
                if (settings == null)
                {
                    lastResult = "No printer found";
                    return false;
                }

                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    if (printer.ToUpper().Equals(job.Destination.ToUpper()))
                    {
                        settings = new PrinterSettings();
                        settings.PrinterName = printer;
                    }
                }

                // StandardPrintController prints without showing a progress dialog.
                System.Drawing.Printing.PrintController printController = new System.Drawing.Printing.StandardPrintController();
                ReportProcessor reportProcessor = new ReportProcessor();
                reportProcessor.PrintController = printController;
                InstanceReportSource instanceReportSource = new InstanceReportSource();
                instanceReportSource.ReportDocument = report;
                reportProcessor.PrintReport(instanceReportSource, settings);

                lastResult = "Report printed to " + settings.PrinterName;
                if (logger != null)
                    logger.Info(lastResult);
                return true;
            }
            catch (System.Exception error)
            {
                lastResult = error.Message; 
                if (logger != null)
                    logger.Error("Error printing", error);
                return false;
            }
            finally
            {
                // Runs on every exit from the try, including a null report, so each attempted
                // print advances NextRun and leaves a trace row holding lastResult, LastRun and
                // NextRun as text.
                UpdateJob(job, DateTime.Now);
                database.AddTrace(SymeVia.TRACE.ACTION.SERVICE_PRINT, lastResult, job.LastRun.HasValue ? job.LastRun.Value.ToString() : String.Empty, job.NextRun.HasValue ? job.NextRun.Value.ToString() : String.Empty);
            }
        }

        /// <summary>
        /// Adds an allow rule giving Everyone (the world SID) full control of the written file; a
        /// failure is logged as a warning and does not fail the job.
        /// </summary>
        private void GrantFileAccess(string file)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(file);
                FileSecurity fileSecurity = fileInfo.GetAccessControl();
                fileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                fileInfo.SetAccessControl(fileSecurity);
            }
            catch (Exception error)
            {
                if (logger != null)
                    logger.Warn("Can not grant access to file:" + file, error);
            }
        }

        /// <summary>
        /// Renders the report in the job's format and writes it to the job's destination after
        /// expanding its tokens; the folder is created if missing, an existing file is deleted
        /// first, and the written file is opened to everyone through GrantFileAccess.
        /// </summary>
        private bool File(SymeVia.JOB job)
        {
            lastResult = String.Empty;
            if (job.Report == null)
            {
                lastResult = "Report missing";
                if (logger != null)
                    logger.Error(lastResult);
                return false;
            }

            if (job.Format == SymeVia.JOB.FORMAT.NONE)
            {
                lastResult = "No file format set";
                if (logger != null)
                    logger.Error(lastResult);
                return false;
            }


            try
            {
                Report report = GetReport(job);
                if (report == null)
                    return false;


                String destinationFile = new PARAMETRIC_STRING(job.Destination).ToString();
                String pathName = Path.GetDirectoryName(destinationFile);
                String fileName = Path.GetFileNameWithoutExtension(destinationFile);

                String extension = Path.GetExtension(destinationFile);
                // The format replaces whatever extension the destination had, e.g.
                // out\daily_%DAY%.txt with PDF becomes out\daily_9.PDF on the ninth; the same name
                // is also the rendering format passed to the report processor.
                switch (job.Format)
                {
                    case SymeVia.JOB.FORMAT.PDF:
                        extension = "PDF";
                        break;
                    case SymeVia.JOB.FORMAT.XLS:
                        extension = "XLS";
                        break;
                    case SymeVia.JOB.FORMAT.CSV:
                        extension = "CSV";
                        break;
                    case SymeVia.JOB.FORMAT.RTF:
                        extension = "RTF";
                        break;
                    case SymeVia.JOB.FORMAT.XPS:
                        extension = "XPS";
                        break;
                }

                if (!Directory.Exists(pathName))
                {
                    try
                    {
                        Directory.CreateDirectory(pathName);
                    }
                    catch (Exception error)
                    {
                        lastResult = error.Message;
                        if (logger != null)
                            logger.Error("Error creating folder", error);
                        return false;
                    }
                }

                String destinationPath = Path.Combine(pathName, fileName + "." + extension);

                try
                {
                    // A delete failure, such as the file being held open, ends the job with the
                    // exception text as result.
                    if (System.IO.File.Exists(destinationPath))
                        System.IO.File.Delete(destinationPath);
                }
                catch (Exception error)
                {
                    lastResult = error.Message;
                    if (logger != null)
                        logger.Error("Error deleting file", error);
                    return false;
                }

                try
                {
                    ReportProcessor reportProcessor = new ReportProcessor();
                    InstanceReportSource instanceReportSource = new InstanceReportSource();
                    instanceReportSource.ReportDocument = report;
                    // Rendering finishes in memory before the file is created, so a render error
                    // leaves no partial file.
                    RenderingResult result = reportProcessor.RenderReport(extension, instanceReportSource, null);

                    using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create))
                    {
                        fileStream.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
                    }

                    GrantFileAccess(destinationPath);
                    lastResult = "Written file " + destinationPath;
                    if (logger != null)
                        logger.Info(lastResult);

                    return true;
                }
                catch (Exception error)
                {
                    lastResult = error.Message;
                    if (logger != null)
                        logger.Error("Error creating file", error);

                    return false;
                }
            }
            catch (System.Exception error)
            {
                lastResult = error.Message; 
                if (logger != null)
                    logger.Error("Error creating file", error);
                return false;
            }
            finally
            {
                // Every exit from the outer try, including the folder and delete failures, updates
                // the job and adds a SERVICE_FILE trace row; the two checks above the try skip
                // this.
                UpdateJob(job, DateTime.Now);
                database.AddTrace(SymeVia.TRACE.ACTION.SERVICE_FILE, lastResult, job.LastRun.HasValue ? job.LastRun.Value.ToString() : String.Empty, job.NextRun.HasValue ? job.NextRun.Value.ToString() : String.Empty);
            }
        }

        /// <summary>
        /// Renders the report in the job's format and mails it as a single attachment named after
        /// the job to the job's destination, through the email sender configured in the database as
        /// ALARM_SENDER_EMAIL_MK.
        /// </summary>
        private bool Email(SymeVia.JOB job)
        {
            lastResult = String.Empty;
            if (job.Report == null)
            {
                lastResult = "Report missing";
                if (logger != null)
                    logger.Error(lastResult);
                return false;
            }

            if (job.Format == SymeVia.JOB.FORMAT.NONE)
            {
                lastResult = "No file format set";
                if (logger != null)
                    logger.Error(lastResult);
                return false;
            }

            try
            {
                // The destination must look like one email address; the match ignores letter case
                // and is limited to 250 ms, and a timeout counts as invalid.
                if (!System.Text.RegularExpressions.Regex.IsMatch(job.Destination, @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-0-9a-z]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$", System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250)))
                {
                    lastResult = "Destination is not a valid email address";
                    if (logger != null)
                        logger.Error(lastResult);
                    return false;
                }

            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException timeoutException)
            {
                lastResult = "Destination is not a valid email address";
                if (logger != null)
                    logger.Error(lastResult);
                return false;
            }

            // Like the address check, a missing email configuration returns before the try whose
            // finally updates the job, so NextRun is not advanced for these failures.
            SymeVia.CONFIGURATION configuration = database.Configuration(SymeVia.CONFIGURATION.TYPE.ALARM_SENDER_EMAIL_MK);
            if (configuration == null)
            {
                lastResult = "No EMail sender configured";
                if (logger != null)
                    logger.Error(lastResult);
                return false;
            }

            RalroTor.ALARM_SENDER_EMAIL_MK sender = new RalroTor.ALARM_SENDER_EMAIL_MK(logger, configuration);
            try
            {
                Report report = GetReport(job);
                if (report == null)
                    return false;

                String format = String.Empty;
                switch (job.Format)
                {
                    case SymeVia.JOB.FORMAT.PDF:
                        format = "PDF";
                        break;
                    case SymeVia.JOB.FORMAT.XLS:
                        format = "XLS";
                        break;
                    case SymeVia.JOB.FORMAT.CSV:
                        format = "CSV";
                        break;
                    case SymeVia.JOB.FORMAT.RTF:
                        format = "RTF";
                        break;
                    case SymeVia.JOB.FORMAT.XPS:
                        format = "XPS";
                        break;
                }

                try
                {
                    ReportProcessor reportProcessor = new ReportProcessor();
                    InstanceReportSource instanceReportSource = new InstanceReportSource();
                    instanceReportSource.ReportDocument = report;
                    RenderingResult result = reportProcessor.RenderReport(format, instanceReportSource, null);

                    // The attachment name is the job name plus the format, e.g. a job named Daily
                    // with PDF is attached as Daily.PDF.
                    RalroTor.ALARM_SENDER_EMAIL_MK.ATTACHMENT[] attachments = new RalroTor.ALARM_SENDER_EMAIL_MK.ATTACHMENT[1];
                    attachments[0] = new RalroTor.ALARM_SENDER_EMAIL_MK.ATTACHMENT(job.Name + "." + format, result.DocumentBytes);
                    // The sender's returned text becomes the result, and the method reports
                    // success whenever rendering and this call do not throw.
                    lastResult = sender.Send(job.Destination, job.Name, "TSlog21 Report", attachments);
                    if (logger != null)
                        logger.Info(lastResult);

                    return true;
                }
                catch (Exception error)
                {
                    lastResult = error.Message;
                    if (logger != null)
                        logger.Error("Error creating file", error);

                    return false;
                }
            }
            catch (System.Exception error)
            {
                lastResult = error.Message;
                if (logger != null)
                    logger.Error("Error creating file", error);
                return false;
            }
            finally
            {
                UpdateJob(job, DateTime.Now);
                // Records a SERVICE_EMAIL trace row with the same fields as Print and File.
                database.AddTrace(SymeVia.TRACE.ACTION.SERVICE_EMAIL, lastResult, job.LastRun.HasValue ? job.LastRun.Value.ToString() : String.Empty, job.NextRun.HasValue ? job.NextRun.Value.ToString() : String.Empty);
            }
        }


        /// <summary>
        /// Entry point for one job: null, disabled or report-less jobs and the NONE action return
        /// false without touching the job or the trace, as do actions this switch does not list.
        /// </summary>
        public bool Process(SymeVia.JOB job)
        {
            if (job == null || !job.Enabled || job.Report == null)
                return false;

            switch (job.Action)
            {
                case SymeVia.JOB.ACTION.PRINT:
                    return Print(job);
                case SymeVia.JOB.ACTION.FILE:
                    return File(job);
                case SymeVia.JOB.ACTION.EMAIL:
                    return Email(job);
                case SymeVia.JOB.ACTION.NONE:
                    return false;
                default:
                    return false;
            }
        }
    }
}
