/*
 * Drives DocxProcessor end to end against the sample templates and images that TestReports
 * supplies, then reads the saved parts back as raw XML text and checks for expected strings and
 * counts. Most tests build a processor from a TestReports settings object, run it with
 * ProcessDocument or as a background worker, and then inspect ErrorMessage, TocEntries and the
 * output file. Values changed on a settings object take effect at the next Processor or Report
 * call, which DetailPageBreakSeparatesImageSections relies on. The last tests call GetLanguage and
 * EscapeFilter directly on a bare processor.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using NUnit.Framework;
using Selmetra.Thermography.SmartView.Base.Language;
using Selmetra.Thermography.SmartView.CoreClasses;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    [TestFixture]
    public class DocxProcessorTests
    {
        [Test]
        public void ReportFillsEveryTagOfTheBasicTemplate()
        {
            TestReports settings = new TestReports();
            // Two images, Phase then Motor; this order decides the section order checked below.
            DocxProcessor processor = settings.Processor(TestReports.Basic, TestReports.Output("basic.docx"), TestReports.Phase, TestReports.Motor);
            processor.ProcessDocument();

            // An empty string, not null, means the run recorded no error.
            Assert.AreEqual(string.Empty, processor.ErrorMessage);
            string document = TestReports.Part(processor.OutputFileName, PackageHelper.Contextex.Document);
            string header = TestReports.Part(processor.OutputFileName, PackageHelper.Contextex.DefaultHeader);
            // Every tag must be replaced in the body and in all four header and footer parts; a
            // leftover customXml element means a tag was not handled.
            foreach (PackageHelper.Contextex part in new PackageHelper.Contextex[] { PackageHelper.Contextex.Document, PackageHelper.Contextex.DefaultHeader,
                PackageHelper.Contextex.FirstPageHeader, PackageHelper.Contextex.DefaultFooter, PackageHelper.Contextex.FirstPageFooter })
                StringAssert.DoesNotContain("customXml", TestReports.Part(processor.OutputFileName, part));

            // Title page, date, summary and its table
            StringAssert.Contains("Report title text", document);
            StringAssert.Contains("w:color=\"1F4E79\"", document);
            // The date is expected in the short date pattern of the culture CreateSpecificCulture
            // builds from en, whatever the test machine's own culture is.
            StringAssert.Contains(DateTime.Today.ToString("d", CultureInfo.CreateSpecificCulture("en")), document);
            StringAssert.Contains("Summary text", document);
            StringAssert.Contains("Summary field value", document);
            // Two image sections in image order, each with its own texts, the first with its reference
            Assert.Less(document.IndexOf("TC \"3 Phase Labeled PIP\""), document.IndexOf("TC \"Motor Bearing\""));
            StringAssert.Contains("Phase B runs hot", document);
            StringAssert.Contains("Within limits", document);
            StringAssert.Contains("71.6 °F", document);
            StringAssert.Contains(">3 Phase Reference<", document);
            StringAssert.Contains(">36.0°C<", document);
            // Pictures: logo, two main images, one visible, two graphs, one reference infrared
            Assert.AreEqual(7, TestReports.Count(document, "<a:blip "));
            // Marker table, and the rows REMOVE_FROM_TABLE drops: Emissivity is left in the two
            // compare tables only, Severity in the reference annotation table only
            StringAssert.Contains(">71.6°C<", document);
            Assert.AreEqual(2, TestReports.Count(document, ">Emissivity<"));
            Assert.AreEqual(1, TestReports.Count(document, ">Severity<"));
            // Table of contents with an entry for each section, watermark in the headers only
            CollectionAssert.AreEqual(new string[] { "3 Phase Labeled PIP", "Motor Bearing" }, processor.TocEntries.ConvertAll(entry => entry.Name));
            // _Toc1 belongs to the second entry, as PageNumbersGoIntoTheTableOfContents shows when
            // it sets that entry's page and reads it back from this field.
            StringAssert.Contains("PAGEREF _Toc1", document);
            // A page placeholder is left in the body for InsertTOCPageNumbers to replace later;
            // the translator tests check that none remains after that step.
            StringAssert.Contains("!~1~!", document);
            // The watermark picture is a VML image that must sit in the header part and not be
            // repeated in the body.
            StringAssert.Contains("v:imagedata", header);
            StringAssert.DoesNotContain("v:imagedata", document);
            StringAssert.Contains("Page header text", header);
            StringAssert.Contains("Main Image Markers", document);
        }

        [Test]
        public void ThumbnailReportHasACellPerImage()
        {
            TestReports settings = new TestReports();
            DocxProcessor processor = settings.Processor(TestReports.Thumbnail, TestReports.Output("thumbnail.docx"), TestReports.Phase, TestReports.Motor);
            processor.ProcessDocument();

            string document = TestReports.Part(processor.OutputFileName, PackageHelper.Contextex.Document);
            StringAssert.DoesNotContain("customXml", document);
            Assert.AreEqual(2, TestReports.Count(document, "<a:blip "));
            // With two images the thumbnail template must give exactly two table cells and two
            // pictures, one of each per image, and still two TOC entries.
            Assert.AreEqual(2, TestReports.Count(document, "<w:tc>"));
            StringAssert.Contains("Within limits", document);
            Assert.AreEqual(2, processor.TocEntries.Count);
        }

        [Test]
        public void OptionsThatAreOffRemoveTheirParts()
        {
            TestReports settings = new TestReports();
            // All six switches are turned off before Processor reads the settings, and only one
            // image is used.
            foreach (string option in new string[] { "IncTitlePage", "NumberPages", "IncReportSummary", "IncTableOfContents", "IncMarkerTable", "IncAnnotationTable" })
                settings.Values[option] = false;
            DocxProcessor processor = settings.Processor(TestReports.Basic, TestReports.Output("off.docx"), TestReports.Phase);
            processor.ProcessDocument();

            string document = TestReports.Part(processor.OutputFileName, PackageHelper.Contextex.Document);
            StringAssert.DoesNotContain("customXml", document);
            StringAssert.DoesNotContain("Report title text", document);
            // With the title page off, the first-page header reference points at rId3, which in
            // the basic template resolves to /word/header1.xml instead of the header2.xml it
            // starts with (see HeaderLookupIsCachedUntilInvalidated).
            StringAssert.Contains("<w:headerReference w:type=\"first\" r:id=\"rId3\"", document);
            StringAssert.Contains("<w:footerReference w:type=\"first\" r:id=\"rId5\"", document);
            // With page numbering off, no PAGE field is left in the default footer.
            StringAssert.DoesNotContain("PAGE", TestReports.Part(processor.OutputFileName, PackageHelper.Contextex.DefaultFooter));
            StringAssert.DoesNotContain("Summary", document);
            // With the table of contents off, no w:sdt element remains and no TOC entries are
            // collected.
            StringAssert.DoesNotContain("w:sdt", document);
            Assert.IsEmpty(processor.TocEntries);
            StringAssert.DoesNotContain("Phase A", document);
            // The Main Image Markers heading that the full run shows must be gone.
            StringAssert.DoesNotContain("Markers", document);
            StringAssert.DoesNotContain(">Location<", document);
        }

        [Test]
        public void LoneTagWithAttributesIsFilled()
        {
            // Works on a copy so the shared basic template is left unchanged.
            string template = TestReports.Output("lone_tag_template.docx");
            File.Copy(TestReports.Basic, template);
            using (PackageHelper package = new PackageHelper(template))
            {
                XmlDocument document = package.GetDocPart(PackageHelper.Contextex.Document);
                // The background temperature tag must exist in the basic template, or the next
                // lines throw.
                XmlNode tag = document.SelectSingleNode("//w:customXml[@w:element='IMAGE_BACKGROUND_TEMPERATURE']", Namespaces.NamespaceManager);
                // A shallow clone copies the parent element and its attributes but none of its
                // children, giving an empty element to hold the tag alone.
                XmlNode lone = tag.ParentNode.CloneNode(false);
                // A deep copy of the tag goes in, and its first attribute value becomes KELVIN, so
                // the output unit comes from that attribute.
                lone.AppendChild(tag.CloneNode(true)).SelectSingleNode(".//w:attr/@w:val", Namespaces.NamespaceManager).Value = "KELVIN";
                // The new element goes directly after the original parent, as its sibling.
                tag.ParentNode.ParentNode.InsertAfter(lone, tag.ParentNode);
                package.SetPart(PackageHelper.Contextex.Document, document);
                package.Save(template);
            }

            // 295.2 K and the 71.6 °F checked in the basic report are the same temperature: (71.6
            // − 32) / 1.8 = 22.0 °C, and 22.0 + 273.15 = 295.15, shown with one decimal.
            StringAssert.Contains(">295.2 K<", new TestReports().Report(template, "lone_tag.docx", TestReports.Phase));
        }

        [Test]
        public void ImageNameWithMarkupIsWrittenAsText()
        {
            // The image name holds &, < and >, which are special characters in XML.
            DocxProcessor processor = new TestReports().Processor(TestReports.Basic, TestReports.Output("markup_name.docx"),
                TestReports.Image("markup_name.is2", "Name=Pump & Motor <2>", "Row=20 21", "Row=22 23"));
            processor.ProcessDocument();

            // In the raw part text the TC field shows the name entity-escaped, so it was written
            // as text rather than as markup, while TocEntries keeps the name unescaped.
            StringAssert.Contains("TC \"Pump &amp; Motor &lt;2&gt;\"", TestReports.Part(processor.OutputFileName, PackageHelper.Contextex.Document));
            Assert.AreEqual("Pump & Motor <2>", processor.TocEntries[0].Name);
        }

        [Test]
        public void DetailPageBreakSeparatesImageSections()
        {
            TestReports settings = new TestReports();
            string withBreaks = settings.Report(TestReports.Basic, "breaks.docx", TestReports.Phase, TestReports.Motor);
            settings.Values["DetailPageBreak"] = false;
            string withoutBreaks = settings.Report(TestReports.Basic, "nobreaks.docx", TestReports.Phase, TestReports.Motor);

            // With two image sections, DetailPageBreak adds exactly one page break, so the count
            // with it on is one more than with it off.
            Assert.AreEqual(TestReports.Count(withoutBreaks, "w:type=\"page\"") + 1, TestReports.Count(withBreaks, "w:type=\"page\""));
            // The added break is a run of its own placed right before a bookmark start; the match
            // is on the exact serialized text, including the space before the slash.
            StringAssert.Contains("<w:r><w:br w:type=\"page\" /></w:r><w:bookmarkStart", withBreaks);
        }

        [Test]
        public void BadInputsGiveTheirMessages()
        {
            // A bare processor checks each property as it is set and collects messages instead of
            // throwing.
            DocxProcessor processor = new DocxProcessor();
            // An image file given as the template is rejected, and TemplateFile reads back empty.
            processor.TemplateFile = TestReports.Phase;
            // An empty image list counts as invalid input.
            processor.IS2FileList = new System.Collections.Generic.List<string>();
            processor.OutputFileName = "no/such/folder/out.docx";
            Assert.AreEqual(string.Empty, processor.TemplateFile);
            StringAssert.Contains("MESSAGE_THE_TEMPLATE_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID", processor.ErrorMessage);
            StringAssert.Contains("MESSAGE_THE_IS2_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID", processor.ErrorMessage);
            StringAssert.Contains("MESSAGE_THE_LOCATION_TO_SAVE_THE_OUTPUT_FILE_TO_IS_NOT_VALID", processor.ErrorMessage);
            // A failed property check leaves CancellationPending set.
            Assert.IsTrue(processor.CancellationPending);

            processor = new TestReports().Processor(TestReports.Basic, TestReports.Output("noengine.docx"), TestReports.Phase);
            // These two are cleared after Processor has set them, so the check happens when
            // ProcessDocument runs.
            processor.RenderingEngine = null;
            processor.ImageCache = null;
            processor.ProcessDocument();
            StringAssert.Contains("The rendering engine does not exist or is invalid.", processor.ErrorMessage);
            StringAssert.Contains("The image cache specified does not exist or is invalid.", processor.ErrorMessage);
            // No output file is written when ProcessDocument stops on these errors.
            Assert.IsFalse(File.Exists(processor.OutputFileName));
        }

        [Test]
        public void BackgroundRunReportsProgressAndResult()
        {
            DocxProcessor processor = new TestReports().Processor(TestReports.Basic, TestReports.Output("async.docx"), TestReports.Phase);
            // The worker raises its events off the test thread, so the test waits on handles
            // instead of reading results at once.
            ManualResetEvent done = new ManualResetEvent(false);
            ManualResetEvent progressDone = new ManualResetEvent(false);
            RunWorkerCompletedEventArgs completed = null;
            // A progress report whose user state is Done must arrive.
            processor.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { if ((string)e.UserState == "Done") progressDone.Set(); };
            processor.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) { completed = e; done.Set(); };
            processor.RunWorkerAsync();

            // Completion is awaited for up to a minute first; only if it arrives does the && go on
            // to wait up to ten seconds for the Done report.
            Assert.IsTrue(done.WaitOne(60000) && progressDone.WaitOne(10000));
            Assert.IsFalse(completed.Cancelled);
            // A successful run completes with an empty string as its Result.
            Assert.AreEqual(string.Empty, completed.Result);
            Assert.IsTrue(File.Exists(processor.OutputFileName));
        }

        [Test]
        public void FailedBackgroundRunReportsItsError()
        {
            // The row line here holds the word hot, and the test expects this image to make the
            // run fail.
            DocxProcessor processor = new TestReports().Processor(TestReports.Basic, TestReports.Output("damaged.docx"),
                TestReports.Image("damaged.is2", "Name=Damaged", "Row=20 hot"));
            ManualResetEvent done = new ManualResetEvent(false);
            bool cancelled = false;
            processor.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) { cancelled = e.Cancelled; done.Set(); };
            processor.RunWorkerAsync();

            Assert.IsTrue(done.WaitOne(60000));
            // A failure ends the worker as Cancelled, with the reason in ErrorMessage and no
            // output file.
            Assert.IsTrue(cancelled);
            Assert.IsNotEmpty(processor.ErrorMessage);
            Assert.IsFalse(File.Exists(processor.OutputFileName));
        }

        [Test]
        public void CancelledRunSavesNothing()
        {
            DocxProcessor processor = new TestReports().Processor(TestReports.Basic, TestReports.Output("cancel.docx"), TestReports.Phase, TestReports.Motor);
            ManualResetEvent done = new ManualResetEvent(false);
            bool cancelled = false;
            processor.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) { cancelled = e.Cancelled; done.Set(); };
            processor.RunWorkerAsync();
            // Cancelling right after the start must still stop the run before anything is saved.
            processor.CancelAsync();

            Assert.IsTrue(done.WaitOne(60000));
            Assert.IsTrue(cancelled);
            Assert.IsFalse(File.Exists(processor.OutputFileName));
        }

        [Test]
        public void LanguageComesFromTheTags()
        {
            string korean = TestReports.Output("language_ko.docx");
            // Makes a Korean copy of the thumbnail template for GetLanguage to read.
            new DocxTagTranslator().TranslateDocxToLanguage(TestReports.Thumbnail, "ko", korean);
            DocxProcessor processor = new DocxProcessor();
            using (PackageHelper package = new PackageHelper(TestReports.Thumbnail))
                Assert.AreEqual("en", processor.GetLanguage(package, PackageHelper.Contextex.Document, new LanguageLookup()));
            using (PackageHelper package = new PackageHelper(korean))
                Assert.AreEqual("ko", processor.GetLanguage(package, PackageHelper.Contextex.Document, new LanguageLookup()));
        }

        [Test]
        public void EscapedFilterMatchesTheValueLiterally()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Name");
            table.Rows.Add("50% O'Brien*(1)");
            table.Rows.Add("50x O'Brienzz1)");
            // EscapeFilter prepares a value for a DataTable LIKE filter.
            string escaped = new DocxProcessor().EscapeFilter("50% O'Brien*(1)");

            // Each %, *, ( and ) is wrapped in square brackets and each single quote is doubled: %
            // becomes [%], * becomes [*], ( becomes [(], ) becomes [)], ' becomes ''.
            Assert.AreEqual("50[%] O''Brien[*][(]1[)]", escaped);
            // The second row differs only where % and * stand, and only the first row must match.
            Assert.AreEqual(1, table.Select("Name LIKE '" + escaped + "'").Length);
            // A null value comes back as null.
            Assert.IsNull(new DocxProcessor().EscapeFilter(null));
        }
    }
}
