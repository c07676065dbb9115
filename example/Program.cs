/*
 * Runs one of four operations of the docx reporting library, chosen by the first argument:
 * building a report from a template, a settings file and image files; writing page numbers into a
 * report's table of contents; translating a template's tags into a language; or printing a
 * template's title and description. A report run sets up a DocxProcessor, starts it in the
 * background, and blocks the main thread on an event until the completion handler fires. It then
 * prints the table of contents entries the run collected. The exit code is 0 on success, 1 when a
 * report run ends with a non-empty result text, and 2 for an unknown or missing command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Selmetra.Thermography.SmartView.Base.RenderingEngine;
using Selmetra.Thermography.SmartView.CoreClasses;
using Selmetra.Thermography.Utils;

namespace Selmetra.Thermography.SmartView.Reporting.Docx.Example
{
    /// <summary>
    /// Plays the desktop program that calls the library:
    ///   report &lt;template.docx&gt; &lt;output.docx&gt; &lt;settings file&gt; &lt;image.is2&gt;...
    ///   toc &lt;report.docx&gt; &lt;output.docx&gt; &lt;page&gt;...
    ///   translate &lt;template.docx&gt; &lt;language&gt; &lt;output.docx&gt;
    ///   properties &lt;template.docx&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the empty string matches no case, so control falls through to the
            // usage text and exit code 2.
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "report":
                    // Every argument after the settings file is an image path. For example, six
                    // arguments give two images, and exactly four give an empty list.
                    return Report(args[1], args[2], args[3], new List<string>(args).GetRange(4, args.Length - 4));
                case "toc":
                    List<TOC> tocEntries = new List<TOC>();
                    // Page arguments start at index 3. Each entry's id is its zero-based position
                    // among them, so "toc r.docx o.docx 3 5" gives id "0" with page "3" and id "1"
                    // with page "5", both with empty names.
                    for (int i = 3; i < args.Length; i++)
                    {
                        TOC entry = new TOC(string.Empty, (i - 3).ToString());
                        entry.Page = args[i];
                        tocEntries.Add(entry);
                    }
                    new DocxTagTranslator().InsertTOCPageNumbers(args[1], tocEntries, args[2]);
                    return 0;
                case "translate":
                    new DocxTagTranslator().TranslateDocxToLanguage(args[1], args[2], args[3]);
                    return 0;
                case "properties":
                    // Both lookups below use the dictionary indexer, so the returned dictionary
                    // must hold the Title and Description keys.
                    Dictionary<DocxTagTranslator.DocxProperties, string> properties = new DocxTagTranslator().GetDocumentProperties(args[1]);
                    Console.WriteLine("Title: " + properties[DocxTagTranslator.DocxProperties.Title]);
                    Console.WriteLine("Description: " + properties[DocxTagTranslator.DocxProperties.Description]);
                    return 0;
            }
            // Exit code 2 tells a usage error apart from a report that ends with a message, which
            // gives 1.
            Console.Error.WriteLine("usage: report <template.docx> <output.docx> <settings file> <image.is2>... | toc <report.docx> <output.docx> <page>... | translate <template.docx> <language> <output.docx> | properties <template.docx>");
            return 2;
        }

        private static int Report(string template, string output, string settingsFile, List<string> images)
        {
            DocxProcessor processor = new DocxProcessor();
            processor.ParentLanguage = "en";
            processor.TemplateFile = template;
            processor.IS2FileList = images;
            processor.OutputFileName = output;
            processor.RenderingEngine = new RenderingEngine();
            processor.ImageCache = new ImageCache();
            processor.ReportSettings = new ReportSettings(settingsFile);
            processor.DefaultTempUnit = TemperatureUnit.Celsius;

            // The completion handler writes result from another thread; the wait below ensures it
            // is set before it is read at the end.
            string result = null;
            System.Threading.ManualResetEvent done = new System.Threading.ManualResetEvent(false);
            // Both handlers are attached before RunWorkerAsync, so no progress or completion event
            // is raised without a listener.
            processor.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { Console.WriteLine(e.UserState); };
            processor.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                Console.WriteLine("Cancelled: " + e.Cancelled);
                // A cancelled run reports the processor's ErrorMessage. Otherwise the worker's
                // result is used, and a result that is not a string becomes null.
                result = e.Cancelled ? processor.ErrorMessage : e.Result as string;
                Console.WriteLine("Result: " + result);
                done.Set();
            };
            processor.RunWorkerAsync();
            // RunWorkerAsync returns at once, so the main thread blocks here until the completion
            // handler sets the event.
            done.WaitOne();

            // TocEntries is read only after the wait, once the run has finished filling it.
            foreach (TOC entry in processor.TocEntries)
                Console.WriteLine("TOC " + entry.Id + ": " + entry.Name);
            // A null or empty result counts as success.
            return string.IsNullOrEmpty(result) ? 0 : 1;
        }
    }
}
