/*
 * Checks DocxTagTranslator on the sample templates: reading and writing the package title and
 * description, translating tag names, tag attributes, settings and styles into Korean, refusing a
 * template with an unknown tag, and writing page numbers into the table of contents of a processed
 * report. Every result is read back from a newly saved file, so each check covers what actually
 * reached the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Xml;
using NUnit.Framework;
using Selmetra.Thermography.SmartView.CoreClasses;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    [TestFixture]
    public class DocxTagTranslatorTests
    {
        [Test]
        public void PropertiesAreReadFromTheTemplate()
        {
            // The dictionary is keyed by DocxProperties and filled from the template's package
            // properties.
            Dictionary<DocxTagTranslator.DocxProperties, string> properties = new DocxTagTranslator().GetDocumentProperties(TestReports.Basic);

            Assert.AreEqual("Basic", properties[DocxTagTranslator.DocxProperties.Title]);
            StringAssert.StartsWith("A report with a title page", properties[DocxTagTranslator.DocxProperties.Description]);
        }

        [Test]
        public void PropertiesAreWrittenToTheSavedFile()
        {
            string output = TestReports.Output("properties.docx");
            using (PackageHelper package = new PackageHelper(TestReports.Thumbnail))
            {
                // Properties are changed on an open package and only reach the file through Save.
                new DocxTagTranslator().SetDocumentProperties(package, "New title", "New description");
                package.Save(output);
            }

            Dictionary<DocxTagTranslator.DocxProperties, string> properties = new DocxTagTranslator().GetDocumentProperties(output);
            Assert.AreEqual("New title", properties[DocxTagTranslator.DocxProperties.Title]);
            Assert.AreEqual("New description", properties[DocxTagTranslator.DocxProperties.Description]);
        }

        [Test]
        public void TemplateIsTranslatedToKorean()
        {
            string output = TestReports.Output("basic_ko.docx");
            new DocxTagTranslator().TranslateDocxToLanguage(TestReports.Basic, "ko", output);

            string document = TestReports.Part(output, PackageHelper.Contextex.Document);
            // The English schema reference must be gone from the body; the settings part names
            // ko.xsd instead.
            StringAssert.DoesNotContain("en.xsd", document);
            // Tag element names are replaced by their Korean keys, including the section and time
            // tags.
            StringAssert.Contains("w:element=\"이미지_구역\"", document);
            StringAssert.Contains("w:element=\"이미지_시간\"", document);
            // Attribute names and values that have a translation change, such as Emissivity, while
            // the unit value FAHRENHEIT is kept as it is, as the lookup does for CELSIUS.
            StringAssert.Contains("<w:attr w:name=\"이미지_데이터_값\" w:val=\"방사율\"", document);
            StringAssert.Contains("w:val=\"FAHRENHEIT\"", document);
            // Headers are translated as well as the body.
            StringAssert.Contains("w:element=\"머리글\"", TestReports.Part(output, PackageHelper.Contextex.FirstPageHeader));
            StringAssert.Contains("ko.xsd", TestReports.Part(output, PackageHelper.Contextex.DocumentSettings));
            // Exactly four places in the styles part get Gulim as the East Asian font.
            Assert.AreEqual(4, TestReports.Count(TestReports.Part(output, PackageHelper.Contextex.Styles), "w:eastAsia=\"Gulim\""));
            // The title property is translated too.
            Assert.AreEqual("기본", new DocxTagTranslator().GetDocumentProperties(output)[DocxTagTranslator.DocxProperties.Title]);
        }

        [Test]
        public void TemplateWithoutDescriptionGetsOne()
        {
            string template = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "docx-tests-no-description")).FullName, "Basic.docx");
            // true lets the copy overwrite one left by an earlier run.
            File.Copy(TestReports.Basic, template, true);
            using (Package package = Package.Open(template, FileMode.Open, FileAccess.ReadWrite))
                package.PackageProperties.Description = null;
            string output = TestReports.Output("no_description_ko.docx");
            new DocxTagTranslator().TranslateDocxToLanguage(template, "ko", output);

            // The translator fills in the missing description in the target language.
            StringAssert.StartsWith("표지", new DocxTagTranslator().GetDocumentProperties(output)[DocxTagTranslator.DocxProperties.Description]);
        }

        [Test]
        public void TranslatedTemplateIsFilledInItsLanguage()
        {
            string template = TestReports.Output("Basic.docx");
            new DocxTagTranslator().TranslateDocxToLanguage(TestReports.Basic, "ko", template);
            // The translated template is filled with one image, and all its Korean tags must be
            // replaced.
            string document = new TestReports().Report(template, "report_ko.docx", TestReports.Phase);

            StringAssert.DoesNotContain("customXml", document);
            // Fixed labels in the output come out in Korean.
            StringAssert.Contains(">주 이미지 마커<", document);
            StringAssert.Contains(">배경 온도<", document);
            Assert.AreEqual(1, TestReports.Count(document, ">방사율<"));
        }

        [Test]
        public void UnknownTagStopsTheTranslation()
        {
            string template = TestReports.Output("unknown.docx");
            using (PackageHelper package = new PackageHelper(TestReports.Thumbnail))
            {
                XmlDocument document = package.GetDocPart(PackageHelper.Contextex.Document);
                ((XmlElement)document.SelectSingleNode("//w:customXml", Namespaces.NamespaceManager)).SetAttribute("element", Namespaces.WordprocessingML, "NO_SUCH_TAG");
                package.SetPart(PackageHelper.Contextex.Document, document);
                package.Save(template);
            }

            string output = TestReports.Output("unknown_ko.docx");
            // Translation throws instead of skipping the tag, and the message names it.
            ArgumentException error = Assert.Throws<ArgumentException>(() => new DocxTagTranslator().TranslateDocxToLanguage(template, "ko", output));
            StringAssert.Contains("NO_SUCH_TAG", error.Message);
            // The failure comes before any output file is written.
            Assert.IsFalse(File.Exists(output));
        }

        [Test]
        public void PageNumbersGoIntoTheTableOfContents()
        {
            TestReports settings = new TestReports();
            DocxProcessor processor = settings.Processor(TestReports.Basic, TestReports.Output("toc.docx"), TestReports.Phase, TestReports.Motor);
            processor.ProcessDocument();
            // Page numbers are set by hand on the collected entries; the second entry owns _Toc1,
            // so its field must show 5.
            processor.TocEntries[0].Page = "3";
            processor.TocEntries[1].Page = "5";
            string output = TestReports.Output("toc_pages.docx");
            // InsertTOCPageNumbers writes a new file from the processed report and the entries.
            new DocxTagTranslator().InsertTOCPageNumbers(processor.OutputFileName, processor.TocEntries, output);

            XmlDocument document = new XmlDocument();
            document.LoadXml(TestReports.Part(output, PackageHelper.Contextex.Document));
            // Finds the run holding the PAGEREF instruction for the second entry.
            XmlNode instruction = document.SelectSingleNode("//w:instrText[contains(., 'PAGEREF _Toc1 ')]", Namespaces.NamespaceManager).ParentNode;
            // The next run must hold the separate field character, and the one after it carries
            // the page number as the field result.
            Assert.AreEqual("separate", instruction.NextSibling.FirstChild.Attributes["w:fldCharType"].Value);
            Assert.AreEqual("5", instruction.NextSibling.NextSibling.InnerText);
            // No page placeholder may survive.
            StringAssert.DoesNotContain("!~", document.OuterXml);
            StringAssert.Contains("Motor Bearing", document.OuterXml);
        }
    }
}
