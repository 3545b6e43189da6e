// Stand-in for Telerik.Reporting, a report engine, which no package serves here. It has only the
// members that JobHandler calls. Its own package format is JSON text:
//   {"Parameters":[{"Name":"Room","Type":"String","Value":"A"}],"Body":"Room {Room}"}
// (Type: String, DateTime, Integer, Float or Boolean). Rendering, in any format, gives the body as
// UTF-8 text with each {Name} replaced by that parameter's value; printing draws the same text
// through a PrintDocument with the given PrintController and printer settings.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Telerik.Reporting
{
    /// <summary>
    /// UnpackageDocument turns the JSON package into a Report whose parameter values are parsed by
    /// their declared type; callers wrap that Report in an InstanceReportSource, and
    /// ReportProcessor puts the values into the body for rendering or printing.
    /// </summary>
    public enum ReportParameterType { String, DateTime, Integer, Float, Boolean }

    public class ReportParameter
    {
        public string Name { get; set; }
        public ReportParameterType Type { get; set; }
        public object Value { get; set; }
    }

    public class ReportParameterCollection : KeyedCollection<string, ReportParameter>
    {
        protected override string GetKeyForItem(ReportParameter item) { return item.Name; }
    }

    public class Report
    {
        public ReportParameterCollection ReportParameters { get; } = new ReportParameterCollection();
        public string Body { get; set; } = string.Empty;

        /// <summary>The body with each {Name} replaced by the parameter's value.</summary>
        public string Text()
        {
            string text = Body;
            foreach (ReportParameter p in ReportParameters)
                text = text.Replace("{" + p.Name + "}", Convert.ToString(p.Value, CultureInfo.InvariantCulture));
            return text;
        }
    }

    public class ReportPackager
    {
        public object UnpackageDocument(Stream stream)
        {
            using (JsonDocument json = JsonDocument.Parse(stream))
            {
                Report report = new Report();
                JsonElement root = json.RootElement;
                if (root.TryGetProperty("Body", out JsonElement body)) report.Body = body.GetString();
                if (root.TryGetProperty("Parameters", out JsonElement parameters))
                {
                    foreach (JsonElement p in parameters.EnumerateArray())
                    {
                        ReportParameter parameter = new ReportParameter()
                        {
                            Name = p.GetProperty("Name").GetString(),
                            Type = Enum.Parse<ReportParameterType>(p.GetProperty("Type").GetString())
                        };
                        if (p.TryGetProperty("Value", out JsonElement value))
                        {
                            string s = value.ToString();
                            switch (parameter.Type)
                            {
                                case ReportParameterType.DateTime: parameter.Value = DateTime.Parse(s, CultureInfo.InvariantCulture); break;
                                case ReportParameterType.Integer: parameter.Value = long.Parse(s, CultureInfo.InvariantCulture); break;
                                case ReportParameterType.Float: parameter.Value = double.Parse(s, CultureInfo.InvariantCulture); break;
                                case ReportParameterType.Boolean: parameter.Value = bool.Parse(s); break;
                                default: parameter.Value = s; break;
                            }
                        }
                        report.ReportParameters.Add(parameter);
                    }
                }
                return report;
            }
        }
    }

    public abstract class ReportSource { }

    public class InstanceReportSource : ReportSource
    {
        public Report ReportDocument { get; set; }
    }
}

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public byte[] DocumentBytes { get; }
        public RenderingResult(byte[] bytes) { DocumentBytes = bytes; }
    }

    public class ReportProcessor
    {
        public PrintController PrintController { get; set; }

        private static Report Document(ReportSource source)
        {
            InstanceReportSource instance = source as InstanceReportSource;
            // Only an InstanceReportSource holding a document is accepted, and any other source
            // throws here, while Telerik also renders other sources such as UriReportSource and
            // TypeReportSource.
            if (instance == null || instance.ReportDocument == null) throw new ArgumentException("No report document");
            return instance.ReportDocument;
        }

        public RenderingResult RenderReport(string format, ReportSource source, Hashtable deviceInfo)
        {
            return new RenderingResult(Encoding.UTF8.GetBytes(Document(source).Text()));
        }

        public void PrintReport(ReportSource source, PrinterSettings printerSettings)
        {
            string text = Document(source).Text();
            using (PrintDocument document = new PrintDocument())
            {
                document.PrinterSettings = printerSettings;
                if (PrintController != null) document.PrintController = PrintController;
                document.PrintPage += (sender, e) =>
                {
                    using (Font font = new Font(FontFamily.GenericMonospace, 10))
                        e.Graphics.DrawString(text, font, Brushes.Black, e.MarginBounds);
                    e.HasMorePages = false;
                };
                document.Print();
            }
        }
    }
}
