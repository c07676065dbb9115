/*
 * Exercises PackageHelper over the basic template: reading parts as XML, finding header and footer
 * parts through the document's references, replacing a part, adding a binary part with a
 * relationship, and saving to a new file. One test shows that header lookups are cached until
 * Invalidate names that part, another shows the exceptions for empty, non-zip and rootless
 * packages. The last shows that a locked template opens a form captioned Reports before the
 * constructor throws IOException.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows.Forms;
using System.Xml;
using NUnit.Framework;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    [TestFixture]
    public class PackageHelperTests
    {
        [Test]
        public void PartsAreReadRewrittenAddedAndSaved()
        {
            string output = TestReports.Output("parts.docx");
            string relationshipId;
            using (PackageHelper package = new PackageHelper(TestReports.Basic))
            {
                // These parts must all exist in the basic template.
                foreach (PackageHelper.Contextex part in new PackageHelper.Contextex[] { PackageHelper.Contextex.DocumentSettings, PackageHelper.Contextex.DocumentCoreProperties, PackageHelper.Contextex.Styles })
                    Assert.IsNotNull(package.GetDocPart(part));
                // Header and footer URIs come from the document's references, not from fixed
                // names: here the first-page header is header2.xml.
                Assert.AreEqual("/word/header2.xml", package.GetPackageUri(PackageHelper.Contextex.FirstPageHeader).ToString());
                Assert.AreEqual("/word/footer1.xml", package.GetPackageUri(PackageHelper.Contextex.DefaultFooter).ToString());

                XmlDocument document = package.GetDocPart(PackageHelper.Contextex.Document);
                // Rewrites the first text node, then writes the whole document back with SetPart.
                document.SelectSingleNode("//w:t", Namespaces.NamespaceManager).InnerText = "Rewritten";
                package.SetPart(PackageHelper.Contextex.Document, document);
                Uri image = new Uri("/word/media/added.png", UriKind.Relative);
                package.CreateNewPart(image, "image/png", new byte[] { 1, 2, 3 });
                // The target is made relative to the document part, so it reads media/added.png
                // once saved; the returned id finds the relationship again.
                relationshipId = package.CreateRelationship(PackageHelper.Contextex.Document, PackUriHelper.GetRelativeUri(package.GetPackageUri(PackageHelper.Contextex.Document), image));
                package.Save(output);
            }

            StringAssert.Contains("Rewritten", TestReports.Part(output, PackageHelper.Contextex.Document));
            // The saved file is opened with System.IO.Packaging directly, so the check does not go
            // through PackageHelper.
            using (Package saved = Package.Open(output, FileMode.Open, FileAccess.Read))
            {
                PackagePart document = saved.GetPart(new Uri("/word/document.xml", UriKind.Relative));
                Assert.AreEqual("media/added.png", document.GetRelationship(relationshipId).TargetUri.ToString());
                Assert.AreEqual(3, saved.GetPart(new Uri("/word/media/added.png", UriKind.Relative)).GetStream().Length);
            }
        }

        [Test]
        public void HeaderLookupIsCachedUntilInvalidated()
        {
            using (PackageHelper package = new PackageHelper(TestReports.Basic))
            {
                // The first lookup resolves header2.xml and keeps it.
                Assert.AreEqual("/word/header2.xml", package.GetPackageUri(PackageHelper.Contextex.FirstPageHeader).ToString());
                XmlDocument document = package.GetDocPart(PackageHelper.Contextex.Document);
                ((XmlElement)document.SelectSingleNode("//w:headerReference[@w:type='first']", Namespaces.NamespaceManager)).SetAttribute("id", Namespaces.Relationships, "rId3");
                package.SetPart(PackageHelper.Contextex.Document, document);

                // The document now points the first-page header at rId3, yet the kept URI is still
                // returned.
                Assert.AreEqual("/word/header2.xml", package.GetPackageUri(PackageHelper.Contextex.FirstPageHeader).ToString());
                package.Invalidate = PackageHelper.Contextex.FirstPageHeader;
                Assert.AreEqual("/word/header1.xml", package.GetPackageUri(PackageHelper.Contextex.FirstPageHeader).ToString());
                // A header or footer type the document does not reference gives a null URI and a
                // null part.
                Assert.IsNull(package.GetPackageUri(PackageHelper.Contextex.EvenPageHeader));
                Assert.IsNull(package.GetDocPart(PackageHelper.Contextex.EvenPageFooter));
            }
        }

        [Test]
        public void BrokenPackagesFail()
        {
            string empty = TestReports.Output("empty.docx");
            File.WriteAllText(empty, string.Empty);
            // A zero-length file already fails in the constructor.
            Assert.Throws<FileFormatException>(() => new PackageHelper(empty));
            // Mono opens any other non-zip file as an empty package, so it fails once a part is read
            string notAPackage = TestReports.Output("notapackage.docx");
            File.WriteAllText(notAPackage, "not a zip file");
            Assert.Throws<NullReferenceException>(() => new DocxTagTranslator().GetDocumentProperties(notAPackage));

            string noRoot = TestReports.Output("noroot.docx");
            using (Package package = Package.Open(noRoot, FileMode.Create))
                package.CreatePart(new Uri("/word/document.xml", UriKind.Relative), "application/xml");
            using (PackageHelper package = new PackageHelper(noRoot))
                Assert.Throws<XmlException>(() => package.GetDocPart(PackageHelper.Contextex.Document));
        }

        [Test]
        public void TemplateInUseWarnsThenFails()
        {
            string template = TestReports.Output("inuse.docx");
            File.Copy(TestReports.Basic, template);
            string caption = null;
            // A Windows Forms timer only ticks while a message loop runs on this thread, so it can
            // close the form PackageHelper opens and let the constructor carry on.
            Timer closeDialog = new Timer();
            closeDialog.Interval = 100;
            closeDialog.Tick += delegate
            {
                // Closing a form removes it from OpenForms, so the loop counts down to keep
                // indexes valid; the caption of the last form closed is kept.
                for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
                {
                    caption = Application.OpenForms[i].Text;
                    Application.OpenForms[i].Close();
                }
            };

            // FileShare.None keeps the template locked for the whole block, so PackageHelper
            // cannot open it.
            using (new FileStream(template, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                closeDialog.Start();
                // Once the form is closed, the constructor gives up with IOException.
                Assert.Throws<IOException>(() => new PackageHelper(template));
                closeDialog.Stop();
            }
            // The form shown for the locked file is captioned Reports.
            Assert.AreEqual("Reports", caption);
        }
    }
}
