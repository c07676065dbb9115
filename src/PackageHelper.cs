/*
 * Opens a Word .docx template into memory as an Open XML package, hands out its XML parts as
 * XmlDocument objects, writes edited XML back, adds parts and image relationships, and saves the
 * whole package to a new file. Callers name parts by Contextex values, and GetPackageUri turns
 * each one into a part URI. Header and footer URIs are looked up once through the section
 * properties in document.xml and cached until Invalidate clears them. After Save or Dispose the
 * helper can no longer be used, because both close the package and its in-memory stream.
 */
using System;
using System.Text;
using System.IO.Packaging;
using System.IO;
using System.Xml;
using Selmetra.Thermography.SmartView.Base.Language;
using System.Windows.Forms;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    public class PackageHelper: IDisposable
    {

        /// <summary>
        /// Names the parts callers can ask for. Document, DocumentSettings, DocumentCoreProperties
        /// and Styles map to fixed URIs; the six header and footer values are found through
        /// references in document.xml.
        /// </summary>
        public enum Contextex
        {
            Document,
            DocumentSettings,
            DocumentCoreProperties,
            DefaultHeader,
            FirstPageHeader,
            EvenPageHeader,
            DefaultFooter,
            FirstPageFooter,
            EvenPageFooter,
            Styles
        }
        /// <summary>
        /// Element names and w:type values combined into the XPath in GetHeaderFooterURI, for
        /// example footerReference with first.
        /// </summary>
        private const string HEADER = "headerReference";
        private const string FOOTER = "footerReference";
        private const string DEFAULT = "default";
        private const string EVEN = "even";
        private const string FIRST = "first";
        
        private MemoryStream packageStream;
        private Package package;
        private Uri documentCoreProperties = new Uri("/docProps/core.xml", UriKind.Relative);
        private Uri documentURI = new Uri("/word/document.xml", UriKind.Relative);
        private Uri documentSettingsURI = new Uri("/word/settings.xml", UriKind.Relative);
        private Uri documentStylesURI = new Uri("/word/styles.xml", UriKind.Relative);

        /// <summary>
        /// Cached header and footer URIs. Each flag records that its URI has been looked up, so a
        /// null URI with a true flag means the document has no such reference.
        /// </summary>
        private Uri defaultHeader;
        private Boolean isDefaultHeaderSet = false;
        private Uri defaultFooter;
        private Boolean isDefaultFooterSet = false;
        private Uri firstPageHeader;
        private Boolean isFirstPageHeaderSet = false;
        private Uri firstPageFooter;
        private Boolean isFirstPageFooterSet = false;
        private Uri evenPageHeader;
        private Boolean isEvenPageHeaderSet = false;
        private Uri evenPageFooter;
        private Boolean isEvenPageFooterSet = false;

        
        
        public PackageHelper(string fileName)
        {
            try
            {
                // The template is copied into a MemoryStream and opened from there, so the file
                // itself is not held open and every edit stays in memory until Save writes it out.
                byte[] fileContent = File.ReadAllBytes(fileName);
                packageStream = new MemoryStream();
                packageStream.Write(fileContent, 0, fileContent.Length);
                package = Package.Open(packageStream, FileMode.Open, FileAccess.ReadWrite);
            }
            catch (IOException ioex)
            {
                // A locked or unreadable template is reported to the user in the current language,
                // and the exception is then passed on so the caller gets no half-built helper.
                string msg = LanguageLookup.GetString("MESSAGE_THE_TEMPLATE_FILE_SPECIFIED_IS_CURRENTLY_IN_USE") + "\r\n";
                msg += LanguageLookup.GetString("CLOSE") + "\r\n";
                msg += fileName;
                string caption = LanguageLookup.GetString("REPORTS");
                MessageBox.Show(msg, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw ioex;
            }
        }

        /// <summary>
        /// Write-only. Setting a header or footer value clears its cached flag, so the next
        /// GetPackageUri reads document.xml again. The four document-level values change nothing.
        /// </summary>
        public Contextex Invalidate
        {
            set
            {
                if (value == Contextex.DefaultFooter)
                    isDefaultFooterSet = false;
                else if (value == Contextex.EvenPageFooter)
                    isEvenPageFooterSet = false;
                else if (value == Contextex.FirstPageFooter)
                    isFirstPageFooterSet = false;
                else if (value == Contextex.DefaultHeader)
                    isDefaultHeaderSet = false;
                else if (value == Contextex.EvenPageHeader)
                    isEvenPageHeaderSet = false;
                else if (value == Contextex.FirstPageHeader)
                    isFirstPageHeaderSet = false;
            }
        }

        
        public void Dispose()
        {
            package.Close();
            // The package is closed first because closing it writes into packageStream, which must
            // still be open at that point.
            packageStream.Close();
        }

        
        public Uri GetPackageUri(Contextex contex)
        {
            Uri partUri = null;
            switch (contex)
            {
                case Contextex.Document:
                    partUri = documentURI;
                    break;

                case Contextex.DocumentSettings:
                    partUri = documentSettingsURI;
                    break;

                case Contextex.DocumentCoreProperties:
                    partUri = documentCoreProperties;
                    break;

                // Header and footer URIs are resolved lazily. The flag is set even when the lookup
                // returns null, so a missing reference is not searched for again.
                case Contextex.DefaultFooter:
                    if (!isDefaultFooterSet)
                    {
                        defaultFooter = GetHeaderFooterURI(FOOTER, DEFAULT);
                        isDefaultFooterSet = true;
                    }
                    partUri = defaultFooter;
                    break;

                case Contextex.EvenPageFooter:
                    if (!isEvenPageFooterSet)
                    {
                        evenPageFooter = GetHeaderFooterURI(FOOTER, EVEN);
                        isEvenPageFooterSet = true;
                    }
                    partUri = evenPageFooter;
                    break;

                case Contextex.FirstPageFooter:
                    if (!isFirstPageFooterSet)
                    {
                        firstPageFooter = GetHeaderFooterURI(FOOTER, FIRST);
                        isFirstPageFooterSet = true;
                    }
                    partUri = firstPageFooter;
                    break;

                case Contextex.DefaultHeader:
                    if (!isDefaultHeaderSet)
                    {
                        defaultHeader = GetHeaderFooterURI(HEADER, DEFAULT);
                        isDefaultHeaderSet = true;
                    }
                    partUri = defaultHeader;
                    break;
                case Contextex.EvenPageHeader:
                    
                    if (!isEvenPageHeaderSet)
                    {
                        evenPageHeader = GetHeaderFooterURI(HEADER, EVEN);
                        isEvenPageHeaderSet = true;
                    }
                    partUri = evenPageHeader;
                    break;

                case Contextex.FirstPageHeader:
                    if (!isFirstPageHeaderSet)
                    {
                        firstPageHeader = GetHeaderFooterURI(HEADER, FIRST);
                        isFirstPageHeaderSet = true;
                    }
                    partUri = firstPageHeader;
                    break;

                case Contextex.Styles:
                    partUri = documentStylesURI;
                    break;
            }
            // Null for a header or footer that the document does not reference.
            return partUri;
        }

        
        public void Save(string filename)
        {
            package.Flush();
            package.Close();
            // MemoryStream.WriteTo copies the whole buffer whatever the stream's position, so the
            // bytes written when the package closed reach the file. Both the package and the
            // stream end up closed, so the helper cannot be used after saving.
            using (FileStream outputStream = File.Create(filename))
            {
                packageStream.WriteTo(outputStream);
            }
            packageStream.Close();
        }

        
        /// <summary>
        /// Package.CreatePart rejects a URI that already names a part, so callers must choose a
        /// free part name. The data is written whole, and the part is returned so relationships can
        /// be added to it.
        /// </summary>
        public PackagePart CreateNewPart(Uri partUri, string contentType, byte[] data)
        {
            PackagePart docPart = package.CreatePart(partUri, contentType);
            using (Stream stream = docPart.GetStream(FileMode.Create, FileAccess.Write))
            {
                stream.Write(data, 0, data.Length);
            }
            return docPart;
        }
        
        public XmlDocument GetDocPart(Contextex contex)
        {
            // Null when the header or footer is not referenced or its part does not exist.
            XmlDocument result = null;
            Uri partUri = GetPackageUri( contex);
            if (partUri != null)
            {
                result = GetDocPart( partUri);
            }
            return result;
        }
        
        public void SetPart(Contextex partUri, XmlDocument partXml)
        {
            PackagePart part = package.GetPart(GetPackageUri(partUri));
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Write))
            {
                // Truncating first stops the tail of a longer earlier XML from being left after a
                // shorter new one.
                stream.SetLength(0);
                partXml.Save(stream);
            }
            // Mono's package writes the core properties it read when opened over their part when it
            // is closed, so it gets the new title and description as well.
            if (partUri == Contextex.DocumentCoreProperties)
            {
                package.PackageProperties.Title = partXml.SelectSingleNode("/cp:coreProperties/dc:title", Namespaces.NamespaceManager).InnerText;
                package.PackageProperties.Description = partXml.SelectSingleNode("/cp:coreProperties/dc:description", Namespaces.NamespaceManager).InnerText;
            }
        }

        
        /// <summary>
        /// Adds an internal image relationship from the named part to uri and returns the Id the
        /// package generates for it, which the part's markup can use to refer to the image.
        /// </summary>
        public String CreateRelationship(Contextex contex, Uri uri)
        {
            String result = null;
            PackagePart part = package.GetPart(GetPackageUri(contex));
            PackageRelationship rel = part.CreateRelationship(uri, TargetMode.Internal
                , @"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image");
            if (rel != null)
            {
                result = rel.Id;
            }
            return result;
        }

       
        /// <summary>
        /// Looks only at relationships of the package itself, not those of any part, so Ids
        /// returned by CreateRelationship are not found here.
        /// </summary>
        public Uri GetUriOfRelationship( string id)
        {
            PackageRelationship rel = package.GetRelationship(id);
            if (rel != null)
            {
                return rel.TargetUri;
            }
            return null;
        }
        #region privates
        private bool PartExists(Uri partUri)
        {
            return package.PartExists(partUri);
        }

        /// <summary>
        /// Each call parses the part afresh into a new XmlDocument, so edits reach the package only
        /// through SetPart. Returns null if the part does not exist.
        /// </summary>
        private XmlDocument GetDocPart(Uri partUri)
        {
            if (!PartExists( partUri))
            {
                return null;
            }
            PackagePart part = package.GetPart(partUri);
            XmlDocument result = new XmlDocument();
            using (Stream stream = part.GetStream( FileMode.Open, FileAccess.Read))
            {
                result.Load(stream);
            }
            return result;
        }

        private Uri GetHeaderFooterURI( string name,  string type)
        {
            Uri result = null;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(type))
            {
                return null;
            }
            // Only the body-level sectPr is searched, for example
            // w:sectPr/w:headerReference[@w:type="first"]. That sectPr holds the last section's
            // properties; sectPr elements inside paragraphs for earlier sections are not searched.
            XmlDocument docPart = GetDocPart(Contextex.Document);
            if (docPart != null)
            {
                XmlNode headerOrFooter = docPart.SelectSingleNode(string.Format(@"w:document/w:body/w:sectPr/w:{0}[@w:type=""{1}""]",
                    name, type), Namespaces.NamespaceManager);
                if (headerOrFooter != null)
                {
                    XmlElement elem = headerOrFooter as XmlElement;
                    // The r:id attribute names a relationship of document.xml. If its target is
                    // footer1.xml, prefixing /word/ gives the part URI /word/footer1.xml.
                    string attr = elem.GetAttribute("id", @"http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                    result = new Uri(@"/word/" + package.GetPart( GetPackageUri(Contextex.Document)).GetRelationship(attr).TargetUri, UriKind.Relative);
                }
            }
            return result;
        }
        #endregion

    }


}
