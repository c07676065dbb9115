/*
 * Collects report settings and hands them to DocxProcessor as its IXMLReportSettings: every
 * boolean option is on, along with text, colours, two bitmaps and a summary table. A test names an
 * output with Output, writes image files with Image, then calls Report, which builds and runs a
 * processor and reads the main document XML back through Part. Count then tallies how often a
 * fragment appears in that XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using Selmetra.Thermography.SmartView.Base.RenderingEngine;
using Selmetra.Thermography.SmartView.Base.Settings;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    /// <summary>
    /// The report settings a caller hands in, every option on, and the paths the tests share
    /// (the runner starts in tests/bin/Debug).
    /// </summary>
    public class TestReports : IXMLReportSettings
    {
        public const string Basic = "../../../templates/Basic.docx";
        public const string Thumbnail = "../../../templates/Thumbnail.docx";
        public const string Phase = "../../UnitTesting/TestForNUnitDoNotEdit/SampleIS2/3_Phase_Labeled_PIP.is2";
        public const string Motor = "../../UnitTesting/TestForNUnitDoNotEdit/SampleIS2/Motor_Bearing.is2";

        /// <summary>
        /// Values is public, so a test can change or remove entries after construction; GetBool and
        /// Get read it at call time.
        /// </summary>
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public TestReports()
        {
            // Setting each option true makes the processor take every optional branch of the
            // report.
            foreach (string option in new string[] { "IncTitlePage", "ChangePrimaryColor", "ChangeSecondaryColor", "NumberPages", "IncReportSummary",
                "IncTableOfContents", "DetailPageBreak", "IncImagePalette", "IncIRReferenceImage", "IncVLReferenceImage", "IncHistogram",
                "IncMarkerTable", "IncAnnotationTable", "KeepTablesTogether" })
                this.Values[option] = true;
            this.Values["ReportTitle"] = "Report title text";
            this.Values["ClientName"] = "Client name text";
            this.Values["PageHeader"] = "Page header text";
            this.Values["PageFooter"] = "Page footer text";
            this.Values["ReportSummaryText"] = "Summary text";
            this.Values["PrimaryColor"] = Color.FromArgb(0x1F, 0x4E, 0x79);
            this.Values["SecondaryColor"] = Color.Red;
            this.Values["Logo"] = new Bitmap(8, 4);
            this.Values["Watermark"] = new Bitmap(4, 4);
            DataTable summaryFields = new DataTable();
            summaryFields.Columns.Add("Name");
            summaryFields.Columns.Add("Value");
            summaryFields.Rows.Add("Site", "Summary field value");
            this.Values["SummaryFieldsTable"] = summaryFields;
        }

        public bool GetBool(string name)
        {
            // A missing key gives false, while a key holding a non-bool value throws
            // InvalidCastException on the cast.
            return this.Values.ContainsKey(name) && (bool)this.Values[name];
        }

        public object Get(string name)
        {
            // A missing key yields null instead of the KeyNotFoundException the indexer would
            // throw.
            return this.Values.ContainsKey(name) ? this.Values[name] : null;
        }

        public static string Output(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "docx-tests-" + name);
            // This clears a file left by an earlier run, so a test reads only what this run wrote;
            // File.Delete does not throw when the file is absent.
            File.Delete(path);
            return path;
        }

        /// <summary>
        /// Writes a stand-in image file of Key=Value lines.
        /// </summary>
        public static string Image(string name, params string[] lines)
        {
            string path = Output(name);
            // Each argument becomes one text line, so Image("a.is2", "W=2", "H=3") writes a
            // two-line file.
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// A processor joined as the desktop program joins it, on the stand-in engine.
        /// </summary>
        public DocxProcessor Processor(string template, string output, params string[] images)
        {
            DocxProcessor processor = new DocxProcessor();
            processor.ParentLanguage = "en";
            processor.TemplateFile = template;
            processor.IS2FileList = new List<string>(images);
            processor.OutputFileName = output;
            processor.RenderingEngine = new RenderingEngine();
            processor.ImageCache = new ImageCache();
            // The processor keeps a reference to these settings, so Values edits made before
            // ProcessDocument still reach the report.
            processor.ReportSettings = this;
            return processor;
        }

        /// <summary>
        /// Makes the report and returns its main document part as text.
        /// </summary>
        public string Report(string template, string name, params string[] images)
        {
            DocxProcessor processor = this.Processor(template, Output(name), images);
            processor.ProcessDocument();
            return Part(processor.OutputFileName, PackageHelper.Contextex.Document);
        }

        public static string Part(string docx, PackageHelper.Contextex part)
        {
            // Disposing the package releases the file, so a later Output call can delete it.
            using (PackageHelper package = new PackageHelper(docx))
                return package.GetDocPart(part).OuterXml;
        }

        public static int Count(string text, string part)
        {
            // This counts non-overlapping matches by the length lost on removal: "abab" with "ab"
            // gives (4 - 0) / 2 = 2, and "aaa" with "aa" gives (3 - 1) / 2 = 1; an empty part
            // makes Replace throw ArgumentException.
            return (text.Length - text.Replace(part, string.Empty).Length) / part.Length;
        }
    }
}
