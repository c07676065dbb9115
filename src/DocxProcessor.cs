/*
 * Fills a Word (.docx) template with thermal image report content on a BackgroundWorker thread.
 * ProcessDocument validates the inputs, opens the template through PackageHelper, and runs
 * ProcessPackagePart over the main document and then the header and footer parts. Placeholders are
 * w:customXml elements whose w:element is the translated tag name. Each one is replaced with text,
 * pictures, tables or Word fields fetched from the RenderingEngine through dictionary requests, or
 * removed when a setting turns it off. Page size and margins read from the document drive every
 * computed width. TOC entries gathered while thumbnails and image sections are built feed the
 * table of contents inserted last in each part. Errors pile up in ErrorMessage, which also
 * requests cancellation, and each stage checks CancellationPending before it goes on.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Packaging;
using System.Threading;
using Selmetra.Thermography.SmartView.Base.Language;
using Selmetra.Thermography.SmartView.Base.RenderingEngine;
using Selmetra.Thermography.SmartView.Base.Settings;
using Selmetra.Thermography.SmartView.Components;
using Selmetra.Thermography.SmartView.Components.ProfileCtrl;
using Selmetra.Thermography.SmartView.CoreClasses;
using Selmetra.Thermography.Utils;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    public partial class DocxProcessor : BackgroundWorker
    {
        #region Private Props
        /// <summary>
        /// Relative XPath for w:customXml descendants whose w:element equals the argument.
        /// Templates name their placeholders in the document's language, so callers pass
        /// languageLookup.GetTranslation of the tag key, never the key itself. string.Format turns
        /// a null translation into an empty name, which matches only elements whose w:element is
        /// empty.
        /// </summary>
        private const string SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE = ".//w:customXml[@w:element=\"{0}\"]";
        /// <summary>
        /// Fallback grid column width in twentieths of a point (4600 is 230 points). The table
        /// builder uses it when columns are not spread evenly, or when an even split cannot be
        /// computed.
        /// </summary>
        private const string SIZE_OF_TABLE_CELL = "4600";

        /// <summary>
        /// Page geometry in twentieths of a point, seeded with 1440 (one inch) margins on a 12240
        /// by 15840 page, which is 8.5 by 11 inches. SetSectionProperties overwrites these from the
        /// template before any part is processed. The printable width pageWidth - leftMargin -
        /// rightMargin (9360 with these seeds) sizes the header rule table, the thumbnail cells,
        /// evenly spread table columns and TOC tab stops.
        /// </summary>
        private int topMargin = 1440;
        private int rightMargin = 1440;
        private int bottomMargin = 1440;
        private int leftMargin = 1440;
        private int pageWidth = 12240;
        private int pageHeight = 15840;
        #endregion

        #region External Objects
        /// <summary>
        /// Injected collaborators. The rendering engine answers every dictionary request. The image
        /// cache turns each IS2 path into the object sent as REQUEST_IS2. The report settings hold
        /// every Inc*, color and text option read here. The default unit applies when a placeholder
        /// carries no UNITS attribute.
        /// </summary>
        private RenderingEngine renderingEngine;
        private ImageCache imageCache;
        private IXMLReportSettings reportSettings;
        private TemperatureUnit defaultTempUnit;
        #endregion

        #region Public Properties
        /// <summary>
        /// Language code used only for validation messages; an empty value makes ProcessDocument
        /// stop before the template is opened. The language used for filling the template is
        /// detected from the template itself in ProcessDocument.
        /// </summary>
        private string parentLanguage = string.Empty;

        public string ParentLanguage
        {
            get
            {
                return this.parentLanguage;
            }
            set
            {
                this.parentLanguage = value;
            }
        }

        private string templateFile = string.Empty;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string TemplateFile
        {
            get
            {
                return this.templateFile;
            }
            set
            {
                // An invalid path is reported through ErrorMessage, which also calls CancelAsync,
                // and the previous template path is kept unchanged.
                if (FileUtils.ValidateFile(value, true, ".docx") != FileUtils.FileError.NONE)
                {
                    this.ErrorMessage = "MESSAGE_THE_TEMPLATE_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID";
                }
                else
                {
                    this.templateFile = value;
                }
            }
        }

        private List<string> is2FileList = new List<string>();

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public List<string> IS2FileList
        {
            get
            {
                return this.is2FileList;
            }
            set
            {
                // allValid stays false for a null or empty list, so an empty list is rejected just
                // like a bad file. If any path fails, e.g. the second of two, the error is
                // recorded and the old list stays in place.
                bool allValid = false;
                if (value != null && value.Count > 0)
                {
                    foreach (string is2File in value)
                    {
                        if (FileUtils.ValidateFile(is2File, true) != FileUtils.FileError.NONE)
                        {
                            allValid = false;
                            break;
                        }

                        allValid = true;
                    }
                }

                if (!allValid)
                {
                    this.ErrorMessage = "MESSAGE_THE_IS2_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID";
                }
                else
                {
                    this.is2FileList = value;
                }
            }
        }

        private string outputFileName = string.Empty;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string OutputFileName
        {
            get
            {
                return this.outputFileName;
            }
            set
            {
                // Checked with FileUtils.ValidateFile against the .docx extension. On failure the
                // old output path is kept and the error also cancels the worker.
                if (FileUtils.ValidateFile(value, false, ".docx") != FileUtils.FileError.NONE)
                {
                    this.ErrorMessage = "MESSAGE_THE_LOCATION_TO_SAVE_THE_OUTPUT_FILE_TO_IS_NOT_VALID";
                }
                else
                {
                    this.outputFileName = value;
                }
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RenderingEngine RenderingEngine
        {
            get
            {
                return this.renderingEngine;
            }
            set
            {
                this.renderingEngine = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ImageCache ImageCache
        {
            get
            {
                return this.imageCache;
            }
            set
            {
                this.imageCache = value;
            }
        }

        /// <summary>
        /// Default format for placeholder pictures: true means JPEG, false PNG. A SAVE_FORMAT
        /// attribute on a placeholder overrides it in GetImageFormatFromNode. Thumbnail cells
        /// ignore it and are always JPEG, and watermarks are always PNG.
        /// </summary>
        private bool saveFilesAsJPG = true;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool SaveFilesAsJPG
        {
            get
            {
                return this.saveFilesAsJPG;
            }
            set
            {
                this.saveFilesAsJPG = value;
            }
        }

        private string errorMessage = string.Empty;

        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }
            set
            {
                // Each non-empty message is appended on its own line and immediately requests
                // cancellation, so any recorded error stops later stages at their next
                // CancellationPending check. Assigning an empty string is the only way to clear
                // the text. CancelAsync can be called here because the constructors enable
                // WorkerSupportsCancellation.
                if (value.Length > 0)
                {
                    this.errorMessage += value + "\r\n";
                    this.CancelAsync();
                }
                else
                {
                    this.errorMessage = value;
                }
            }
        }

        private string warningMessage = string.Empty;

        public string WarningMessage
        {
            get
            {
                return this.warningMessage;
            }
            set
            {
                // Warnings only accumulate, one per line, and never cancel. An empty assignment is
                // ignored instead of clearing the text. OnDoWork appends this text to the worker
                // result after the errors.
                if (value.Length > 0)
                {
                    this.warningMessage += value + "\r\n";
                }
            }
        }

        public IXMLReportSettings ReportSettings
        {
            get
            {
                return this.reportSettings;
            }
            set
            {
                this.reportSettings = value;
            }
        }

        /// <summary>
        /// Shared by all parts of one run. ProcessDocument replaces it with a new list,
        /// InsertTocNode appends entries while thumbnails and image sections are built, and
        /// ProcessImageDataTableOfContents turns the accumulated entries into TOC paragraphs at the
        /// end of each part.
        /// </summary>
        private List<TOC> tocEntries = new List<TOC>();

        public List<TOC> TocEntries
        {
            get
            {
                return this.tocEntries;
            }
        }

        public TemperatureUnit DefaultTempUnit
        {
            get
            {
                return this.defaultTempUnit;
            }
            set
            {
                this.defaultTempUnit = value;
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Every instance, including those built by the offline constructor through this(), reports
        /// string progress and supports cancellation.
        /// </summary>
        public DocxProcessor()
        {
            // Cancellation must be enabled because the ErrorMessage setter calls CancelAsync on
            // every recorded error, and BackgroundWorker throws InvalidOperationException when
            // cancellation is not supported.
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;
        }

        // OFFLINE REPORT CONSTRUCTOR
        public DocxProcessor(string templateFile, List<string> iS2Files, string outputFileName, ref RenderingEngine renderingEngine) : this()
        {
            // Fields are assigned directly, so the property setters' checks are skipped.
            // ValidateThreadStartParameters repeats those checks when the work starts. ImageCache
            // and ReportSettings still need assigning, since validation rejects a null cache and
            // the processing steps read ReportSettings throughout.
            this.templateFile = templateFile;
            this.is2FileList = iS2Files;
            this.outputFileName = outputFileName;
            this.renderingEngine = renderingEngine;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Adds a string-only overload next to the inherited ReportProgress; it always reports 0
        /// percent, and handlers read the status text from UserState.
        /// </summary>
        public void ReportProgress(string userState)
        {
            // The base BackgroundWorker can only send Percentage Progress and a GenericParameter to the progress handlers
            // Overriding this function allows us to report other useful information to the progress handlers
            base.ReportProgress(0, userState);
        }

        /// <summary>
        /// Forces a garbage collection of generation 0.
        /// </summary>
        private void CleanUp()
        {
            // Called from OnDoWork's finally block after the document is saved or abandoned; only
            // generation 0 is collected.
            GC.Collect(0);
        }

        /// <summary>
        /// Creates an Dictionary<string, object> request with a well defined request name and an active language.
        /// </summary>
        /// <param name="requestName"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        private Dictionary<string, object> RequestStart(string requestName, string language)
        {
            // Every rendering request starts with these two keys. Other helpers add REQUEST_IS2,
            // UNITS, REQUEST_SETTINGS and display options to the same dictionary. Dictionary.Add
            // throws on a duplicate key, so SetCustomAttrib and SetImageDisplaySettings check
            // ContainsKey before adding optional keys.
            Dictionary<string, object> request = new Dictionary<string, object>();
            request.Add("REQUEST_NAME", requestName);
            request.Add("REQUEST_LANGUAGE", language);
            return request;
        }

        /// <summary>
        /// Creates an Dictionary<string, object> request with a well defined request name, an active language, and a specific image.
        /// </summary>
        /// <param name="requestName"></param>
        /// <param name="language"></param>
        /// <param name="image"></param>
        /// <returns></returns>
        private Dictionary<string, object> RequestStart(string requestName, string language, object image)
        {
            // Same as the two-key form plus REQUEST_IS2, which holds the cached image object, a
            // reference image, or, for the report date, the language string.
            Dictionary<string, object> request = this.RequestStart(requestName, language);
            request.Add("REQUEST_IS2", image);

            return request;
        }

        /// <summary>
        /// Sends the request to the rendering engine and handles the rendering engine response.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Result RequestSend(Dictionary<string, object> request)
        {
            // An answer that is not a Result comes back as null. A Result carrying an error
            // message is still returned, but a generic IS2 error is recorded first, which cancels
            // the rest of the run.
            Result response = this.RenderingEngine.Request(request) as Result;
            if (response == null)
                return null;

            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                this.ErrorMessage = LanguageLookup.GetString("MESSAGE_THE_IS2_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID");
            }

            return response;
        }

        /// <summary>
        /// Transforms the Result.Contents into a bitmap
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Bitmap RequestSendBitmap(Dictionary<string, object> request)
        {
            Result response = this.RequestSend(request);
            // Contents is cast with as, so a payload of another type yields null instead of an
            // exception; Replace removes the placeholder when it gets a null bitmap.
            return response.Contents as Bitmap;
        }

        /// <summary>
        /// Transforms the results.Contents into a string
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private string RequestSendString(Dictionary<string, object> request)
        {
            Result response = this.RequestSend(request);
            // A null or empty string from here reaches Replace, which then removes the placeholder
            // instead of writing text.
            return response.Contents as string;
        }

        /// <summary>
        /// Transforms the results.Contents into a List<DataTable>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
		private List<DataTable> RequestSendTable(Dictionary<string, object> request)
		{
            Result response = this.RequestSend(request);

            // ProcessImageDataTables turns a null result into an empty list on its general path,
            // and the compare-table path skips merging when it gets null.
            return response.Contents as List<DataTable>;
		}
        #endregion

        #region Public Abstract Methods
        /// <summary>
        /// OnDoWork: This is called when the user calls the Start() function. 
        ///             It is also automatically called when using the RunWorkerAsync function.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Exceptions are caught here so the worker always completes; failures surface only
            // through ErrorMessage and WarningMessage copied into e.Result.
            try
            {
                this.ProcessDocument();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // A non-empty exception text joins ErrorMessage, whose setter also calls
                // CancelAsync, so the finally block below reports the run as cancelled.
                this.ErrorMessage = ex.Message;
            }
            finally
            {
                try
                {
                    // Free as much memory as we can once the document is done
                    this.CleanUp();
                }
                catch (Exception)
                {
                }

                // CancellationPending is true after a user cancel and also after any recorded
                // error, because ErrorMessage calls CancelAsync.
                if (this.CancellationPending)
                    e.Cancel = true; // Required to say we cancelled the process properly to the Background Worker

                // e.Result starts out null, so these two concatenations produce one string: the
                // error text followed by the warning text. It stays empty when nothing was
                // recorded.
                e.Result +=  this.ErrorMessage;
                e.Result +=  this.warningMessage;
            }
        }

        /// <summary>
        /// Checks every input a run needs, adding a translated message for each failure, and
        /// reports the outcome to ProcessDocument.
        /// </summary>
        private bool? ValidateThreadStartParameters(LanguageLookup languageLookup, string language)
        {
            // Tri-state result: false when any check fails, null when cancellation interrupts the
            // IS2 loop before any failure, and true otherwise. Checks go on after a failure, so
            // every problem is added to ErrorMessage in one pass.
            bool? returnValue = null;

            // Validate the starting Parameters
            if (language == null || language.Length == 0)
            {
                // An empty language returns at once without recording a message.
                returnValue = false;
                return returnValue;
            }

            if (FileUtils.ValidateFile(this.templateFile, true, ".docx") != FileUtils.FileError.NONE)
            {
                returnValue = false;
                this.ErrorMessage = languageLookup.GetTranslation("MESSAGE_THE_TEMPLATE_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID", language);
            }

            try
            {
                // Opening and closing the file shows whether another process has the template
                // locked. The message adds the translated CLOSE text and the template path on
                // separate lines.
                File.OpenRead(this.templateFile).Close();
            }
            catch
            {
                returnValue = false;
                this.ErrorMessage = languageLookup.GetTranslation("MESSAGE_THE_TEMPLATE_FILE_SPECIFIED_IS_CURRENTLY_IN_USE", language) + "\r\n" + languageLookup.GetTranslation("CLOSE", language) + "\r\n" + this.templateFile;
            }

            // Each IS2 path is checked on its own, so several bad files add the same message once
            // per file.
            foreach (string is2File in this.IS2FileList)
            {
                if (this.CancellationPending)
                    return returnValue;

                if (FileUtils.ValidateFile(is2File, true) != FileUtils.FileError.NONE)
                {
                    // All IS2 files must be valid
                    returnValue = false;
                    this.ErrorMessage = languageLookup.GetTranslation("MESSAGE_THE_IS2_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID", language);
                }
            }

            if (FileUtils.ValidateFile(this.outputFileName, false, ".docx") != FileUtils.FileError.NONE)
            {
                returnValue = false;
                this.ErrorMessage = languageLookup.GetTranslation("MESSAGE_THE_LOCATION_TO_SAVE_THE_OUTPUT_FILE_TO_IS_NOT_VALID", language);
            }

            // The rendering engine and the image cache are used by every part; with either missing
            // ProcessDocument stops after validation.
            if (this.renderingEngine == null)
            {
                returnValue = false;
                this.ErrorMessage = languageLookup.GetTranslation("MESSAGE_THE_RENDERING_ENGINE_DOES_NOT_EXIST_OR_IS_INVALID", language);
            }

            if (this.imageCache == null)
            {
                returnValue = false;
                this.ErrorMessage = languageLookup.GetTranslation("MESSAGE_THE_IMAGE_CACHE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID", language);
            }

            // null turns into true only when no check failed; the cancellation return inside the
            // loop skips this fallback and returns null.
            return returnValue ?? true;
        }

        /// <summary>
        /// Gives null while cancellation is pending and true otherwise. ProcessPackagePart ignores
        /// the result and checks CancellationPending itself.
        /// </summary>
        private bool? ValidateDocx(XmlDocument docx)
        {
            bool? returnValue = null;

            if (this.CancellationPending)
                return returnValue;

            // Fall back
            if(returnValue == null)
                returnValue = true;

            return returnValue;
        }

        public void ProcessDocument()
        {
            // Reset per run, so entries from an earlier document never reach this one's table of
            // contents.
            this.tocEntries = new List<TOC>();
            LanguageLookup languageLookup = new LanguageLookup();
            // Validation messages use the ParentLanguage field. Only an explicit false stops here;
            // a null from cancellation falls through to the cancellation check below.
            bool? isValid = this.ValidateThreadStartParameters(languageLookup, this.parentLanguage);
            if (isValid == false)
                return;

            if (this.CancellationPending)
                return;

            // The package is disposed when this block ends, both after saving and after an early
            // cancellation return.
            using (PackageHelper package = new PackageHelper(TemplateFile))
            {

                // Get the currently active languages from the template
                string parentLanguage = this.GetLanguage(package, PackageHelper.Contextex.Document, languageLookup);
                // The parentLanguage local, taken from the first language whose customXml uri
                // appears in the main document, hides the field from here on, so the template
                // decides the translation language. The caller's culture is captured first so the
                // finally block can restore it even if a part throws.
                CultureInfo currentThreadCulture = Thread.CurrentThread.CurrentCulture;

                try
                {
                    // We are setting the CurrentCulture so the Globalization used for formatting dates, times, and numbers switch from
                    // current computers culture to the current document language
                    LanguageLookup.SetCultureForThread(parentLanguage, Thread.CurrentThread);

                    // Must run before any part so page width and margins are known when table,
                    // cell and tab widths are computed.
                    this.SetSectionProperties(package);
                    // The main document goes first. Its thumbnails and image sections fill
                    // tocEntries, and with the title page off it points the first-page header and
                    // footer references at the default parts.
                    this.ProcessPackagePart(package, PackageHelper.Contextex.Document, parentLanguage, languageLookup);
                    this.ProcessPackagePart(package, PackageHelper.Contextex.DefaultFooter, parentLanguage, languageLookup);
                    this.ProcessPackagePart(package, PackageHelper.Contextex.DefaultHeader, parentLanguage, languageLookup);
                    this.ProcessPackagePart(package, PackageHelper.Contextex.EvenPageFooter, parentLanguage, languageLookup);
                    this.ProcessPackagePart(package, PackageHelper.Contextex.EvenPageHeader, parentLanguage, languageLookup);

                    // First-page header and footer parts are filled only when a title page is
                    // included. Without one, the main document's first-page references were
                    // already repointed wherever both references exist.
                    if (this.reportSettings.GetBool("IncTitlePage"))
                    {
                        this.ProcessPackagePart(package, PackageHelper.Contextex.FirstPageFooter, parentLanguage, languageLookup);
                        this.ProcessPackagePart(package, PackageHelper.Contextex.FirstPageHeader, parentLanguage, languageLookup);
                    }
                }
                finally
                {
                    // We are setting the CurrentCulture back to the current computers, thus changing the Globalization settings back to normal
                    LanguageLookup.SetCultureForThread(currentThreadCulture.Name, Thread.CurrentThread);
                }

                // A run with any error or cancellation returns before Save, so the output path is
                // never written.
                if (this.CancellationPending)
                    return;

                // --- Save the document
                package.Save(this.outputFileName);
            }

            this.ReportProgress("Done");
        }

        /// <summary>
        /// Fills one part in a fixed order and writes it back with SetPart. Every tag search starts
        /// at the part's document node, so a tag is handled wherever it sits in that part.
        /// </summary>
        private void ProcessPackagePart(PackageHelper package, PackageHelper.Contextex partToProcess, string language, LanguageLookup languageLookup)
        {
            string xmlTagLookup = string.Empty;
            string xmlTagTranslated = string.Empty;

            // A null part is skipped without recording any error.
            XmlDocument docx = package.GetDocPart(partToProcess);
            if (docx == null) return;
            this.ValidateDocx(docx);

            if (this.CancellationPending)
                return;

            //Select the first node of the WordprocessingML
            XmlNode rootNode = docx.SelectSingleNode("/");

            if (this.CancellationPending)
                return;

            // Lets replace as much Text as we can before building the custom Xml Document
            this.ProcessTitlePage(docx, rootNode, language, languageLookup, package, partToProcess);
            // Title page, header/footer and summary handling run for every part, so a title or
            // summary tag placed in a header or footer is filled the same way as in the body.
            this.ProcessHeaderAndFooter(docx, rootNode, language, languageLookup, package, partToProcess);
            this.ProcessSummarySection(docx, rootNode, language, languageLookup, package, partToProcess);

            if (this.CancellationPending)
                return;

            // Process the Image Files
            List<object> images = new List<object>();
            // One cache entry per IS2 path, in list order. This order fixes the thumbnail order
            // and the order of the TOC entries.
            foreach (string is2File in IS2FileList)
                images.Add(this.imageCache.Peek(is2File));

            // Thumbnails are built before the repeated image sections, so their TOC entries and
            // bookmarks come first in tocEntries.
            this.ProcessImageDataThumbnailTable(docx, rootNode, images, "THUMBNAIL_TABLE", language, languageLookup, package, partToProcess, tocEntries);

            // Process the Image Data that will be applied to the document multiple times (per each IS2 file)
            xmlTagLookup = "IMAGE_SECTION";
            xmlTagTranslated = languageLookup.GetTranslation(xmlTagLookup, language);
            // Each IMAGE_SECTION block goes to ProcessImageData with all images, a starting
            // counter of 1 and the shared tocEntries, and is then deleted with RemoveNode.
            XmlNodeList imageRepeatingNodes = rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            foreach (XmlNode imageRepeatingNode in imageRepeatingNodes)
            {
                this.ProcessImageData(docx, imageRepeatingNode, images, language, languageLookup, package, partToProcess, 1, null, this.tocEntries);
                this.RemoveNode(docx, imageRepeatingNode);
            }

            // Only header parts take the watermark. ReplaceWaterMark returns at once for other
            // parts, or when the Watermark setting holds no Bitmap.
            this.ReplaceWaterMark(docx, rootNode, string.Empty, this.reportSettings.Get("Watermark") as Bitmap, language, languageLookup, package, partToProcess);

            xmlTagLookup = "PAGE_BREAK";
            xmlTagTranslated = languageLookup.GetTranslation(xmlTagLookup, language);
            if (xmlTagTranslated != null)
            {
                // The first PAGE_BREAK marker is always removed without a break. Every later one
                // becomes a page break only when DetailPageBreak is set, else it is removed too.
                // E.g. three markers with DetailPageBreak give breaks at the second and third.
                bool firstNode = true;
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager))
                {

                    if (!firstNode && ReportSettings.GetBool("DetailPageBreak"))
                    {
                        // add page break, inside a run since a paragraph cannot hold a break directly
                        XmlElement xmlElement = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        XmlElement pageBreak = (XmlElement)xmlElement.AppendChild(docx.CreateElement("w", "br", "http://schemas.openxmlformats.org/wordprocessingml/2006/main"));
                        // A w:br of type page starts the following content on a new page. Replace
                        // wraps the run in a paragraph when the marker is not already inside one.
                        pageBreak.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "page");
                        this.Replace(docx, node, xmlTagLookup, xmlElement, language, languageLookup);
                    }
                    else
                    {
                        firstNode = false;
                        this.Replace(docx, node, xmlTagLookup, string.Empty, language, languageLookup);
                    }
                }
            }

            if (this.CancellationPending)
                return;

            // --- REPORT DATE
            xmlTagLookup = "REPORT_DATE";
            xmlTagTranslated = languageLookup.GetTranslation(xmlTagLookup, language);
            if (xmlTagTranslated != null)
            {
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager))
                {
                    // Every REPORT_DATE element sends its own request, with the language also
                    // passed in the REQUEST_IS2 slot. An empty answer removes the element.
                    this.Replace(docx, node, xmlTagLookup, this.RequestSendString(this.RequestStart(xmlTagLookup, language, language)), language, languageLookup);
                }
            }

            // Label tags are replaced with translated captions, or removed when the section they
            // name is disabled.
            this.ProcessGeneralLabels(language, languageLookup, docx, rootNode);

            // For Major chunks of data we call the process directly.
            this.ProcessImageDataTableOfContents(docx, rootNode, language, languageLookup, tocEntries);

            // --- Save the part
            package.SetPart(partToProcess, docx);
        }

        /// <summary>
        /// Resolves the fixed set of label tags in one part; every call uses the general Replace
        /// overload that searches from rootNode.
        /// </summary>
        private void ProcessGeneralLabels(string language, LanguageLookup languageLookup, XmlDocument docx, XmlNode rootNode)
        {
            if (this.CancellationPending)
                return;

            // Each call pairs a template tag with a translation key. The tag's elements become the
            // translated caption when the flag is true and the translation is non-empty, else they
            // are removed. The first five follow Inc* settings, so a label disappears with the
            // section it names; the rest always show.
            Replace(language, languageLookup, "LABEL_REFERENCE_ANNOTATIONS", "REFERENCE_IMAGE_ANNOTATIONS", true, reportSettings.GetBool("IncAnnotationTable"), docx, rootNode);
            Replace(language, languageLookup, "LABEL_MAIN_IMAGE_MARKERS", "MAIN_IMAGE_MARKERS", true, reportSettings.GetBool("IncMarkerTable"), docx, rootNode);
            Replace(language, languageLookup, "LABEL_REFERENCE_MARKERS", "REFERENCE_IMAGE_MARKERS", true, reportSettings.GetBool("IncMarkerTable"), docx, rootNode);
            Replace(language, languageLookup, "LABEL_GRAPH", "GRAPH", true, reportSettings.GetBool("IncHistogram"), docx, rootNode);
            Replace(language, languageLookup, "LABEL_VISIBLE_LIGHT_IMAGE", "VISIBLE_LIGHT_IMAGE", true, reportSettings.GetBool("IncVLReferenceImage"), docx, rootNode);
            
            // General Replacements           
            Replace(language, languageLookup, "REFERENCE", "REFERENCE", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_AMBIENT_AIR_TEMP", "AMBIENT_AIR_TEMP", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_AREA_TAG", "AREA", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_CAMERA_TAG", "CAMERA", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_CAMERA_MANUFACTURER", "CAMERA_MANUFACTURER", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_COMPASS", "COMPASS", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_DESCRIPTION_TAG", "DESCRIPTION", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_DEW_POINT_INSIDE_TAG", "DEW_POINT_INSIDE", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_EMISSIVITY_TAG", "EMISSIVITY_COLON", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_EQUIPMENT_TAG", "EQUIPMENT", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_EQUIPMENT_NAME_TAG", "EQUIPMENT_NAME", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_EXCEPTION_TEMPERATURE", "EXCEPTION_TEMPERATURE", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_INDOOR_AIR_TEMPERATURE_TAG", "INDOOR_AIR_TEMPERATURE", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_INDOOR_RELATIVE_HUMIDITY_TAG", "INDOOR_RELATIVE_HUMIDITY", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_INSPECTED_BY_TAG", "INSPECTED_BY", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_INSPECTION_DATE_TAG", "INSPECTION_DATE", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_LOAD_PERCENT_TAG", "LOAD_PERCENT", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_LOCATION_TAG", "LOCATION", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_MAX_RATED_LOAD_TAG", "MAX_RATED_LOAD", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_OUTDOOR_AIR_TEMPERATURE_TAG", "OUTDOOR_AIR_TEMPERATURE", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_OUTDOOR_RELATIVE_HUMIDITY_TAG", "OUTDOOR_RELATIVE_HUMIDITY", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_POTENTIAL_PROBLEM_TAG", "POTENTIAL_PROBLEM", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_PROBLEM_TAG", "PROBLEM", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_RECOMMENDED_ACTION_TAG", "RECOMMENDED_ACTION", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_REFLECTED_TEMPERATURE_TAG", "REFLECTED_TEMPERATURE", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_REPAIR_PRIORITY_TAG", "REPAIR_PRIORITY", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_WEATHER_CONDITIONS_TAG", "WEATHER_CONDITIONS", true, true, docx, rootNode);
            Replace(language, languageLookup, "LABEL_WIND_SPEED_TAG", "WIND_SPEED", true, true, docx, rootNode);
        }

        /// <summary>
        /// Applies header and footer text, page-number removal, first-page reference rewiring and a
        /// colored rule table.
        /// </summary>
        private void ProcessHeaderAndFooter(XmlDocument docx, XmlNode rootNode, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex partToProcess)
        {
            // Runs for every part. isHeader and isFooter limit the rule table to header and footer
            // parts, while the page-number removal and the first-page reference rewrite also apply
            // to the main document.
            bool includeTitlePage = this.reportSettings.GetBool("IncTitlePage");
            bool isHeader = partToProcess == PackageHelper.Contextex.DefaultHeader || partToProcess == PackageHelper.Contextex.EvenPageHeader || partToProcess == PackageHelper.Contextex.FirstPageHeader;
            bool isFooter = partToProcess == PackageHelper.Contextex.DefaultFooter || partToProcess == PackageHelper.Contextex.EvenPageFooter || partToProcess == PackageHelper.Contextex.FirstPageFooter;
            // Printable width in twentieths of a point, e.g. 12240 - 1440 - 1440 = 9360. It sizes
            // the single grid column and the cell of the rule table.
            string tableSizeInCellSize = System.Convert.ToString(pageWidth - rightMargin - leftMargin);

            List<string> borderColorList = new List<string>(2);

            // Colors default to auto. A chosen color's ToArgb hex puts the alpha byte in the first
            // two of eight digits, e.g. opaque red gives FFFF0000, trimmed to FF0000 for the
            // border color attribute.
            string hexPrimaryColor = "auto";
            if (reportSettings.GetBool("ChangePrimaryColor"))
            {
                Color primaryColor = (Color)this.reportSettings.Get("PrimaryColor");
                hexPrimaryColor = primaryColor.ToArgb().ToString("X");
                if (hexPrimaryColor.Length > 6)
                    hexPrimaryColor = hexPrimaryColor.Substring(2);
            }

            string hexSecondaryColor = "auto";
            if (reportSettings.GetBool("ChangeSecondaryColor"))
            {
                Color secondaryColor = (Color)this.reportSettings.Get("SecondaryColor");
                hexSecondaryColor = secondaryColor.ToArgb().ToString("X");
                if (hexSecondaryColor.Length > 6)
                    hexSecondaryColor = hexSecondaryColor.Substring(2);
            }

            // Replace Header and Footer Text

            this.Replace(language, languageLookup, "PAGE_HEADER_TAG", this.ReportSettings.Get("PageHeader") as string, false, true, docx, rootNode);
            // Header and footer text is used as typed, without translation; a null or empty
            // setting removes the tag.
            this.Replace(language, languageLookup, "PAGE_FOOTER_TAG", this.ReportSettings.Get("PageFooter") as string, false, true, docx, rootNode);

            // Without page numbers, any paragraph holding a field instruction that contains PAGE
            // in any case is dropped, which also catches NUMPAGES and PAGEREF fields in the
            // template. The TOC's PAGEREF fields are built later in ProcessPackagePart, so they
            // are not affected.
            bool numberPages = this.reportSettings.GetBool("NumberPages");
            if (!numberPages)
            {
                // Remove the paragraphs holding page number fields
                string replaceFilterString = ".//w:instrText/text()";
                foreach (XmlNode node in rootNode.SelectNodes(replaceFilterString, Namespaces.NamespaceManager))
                {
                    if (node.Value.Trim().ToUpper().Contains("PAGE"))
                    {
                        // GetAncestor also accepts the node itself, and for an instruction text
                        // node it yields the enclosing paragraph. A paragraph already removed
                        // through an earlier field in it has no parent and is skipped.
                        XmlNode paragraph = this.GetAncestor(node, "w:p");
                        if (paragraph != null)
                        {
                            if (paragraph.ParentNode != null)
                            {
                                paragraph.ParentNode.RemoveChild(paragraph);
                            }
                        }
                    }
                }
            }

            // When the Title Page is disabled, the first page header and footer refer to the default ones
            if (!includeTitlePage)
            {
                // The rewrite happens only while the main document is processed, where the
                // section's header and footer references live.
                if (partToProcess == PackageHelper.Contextex.Document)
                {

                    XmlNode firstPageHeaderReference = docx.SelectSingleNode(".//w:headerReference[@w:type=\"first\"]", Namespaces.NamespaceManager);
                    XmlNode firstPageFooterReference = docx.SelectSingleNode(".//w:footerReference[@w:type=\"first\"]", Namespaces.NamespaceManager);
                    XmlNode defaultPageHeaderReference = docx.SelectSingleNode(".//w:headerReference[@w:type=\"default\"]", Namespaces.NamespaceManager);
                    XmlNode defaultPageFooterReference = docx.SelectSingleNode(".//w:footerReference[@w:type=\"default\"]", Namespaces.NamespaceManager);

                    // Both references must exist. Copying the default reference's relationship id
                    // into the first-page reference points the first page at the default header
                    // part, and package.Invalidate then receives the first-page header context.
                    if (firstPageHeaderReference != null && defaultPageHeaderReference != null)
                    {
                        (firstPageHeaderReference as XmlElement).SetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", (defaultPageHeaderReference as XmlElement).GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"));
                        package.Invalidate = PackageHelper.Contextex.FirstPageHeader;
                    }
                    if (firstPageFooterReference != null && defaultPageFooterReference != null)
                    {
                        (firstPageFooterReference as XmlElement).SetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships", (defaultPageFooterReference as XmlElement).GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"));
                        package.Invalidate = PackageHelper.Contextex.FirstPageFooter;
                    }
                }
            }


            // The rule table has one row and one cell, no side or inner borders, and thick top and
            // bottom borders in the report colors, so it draws two colored lines across the
            // printable width.
            if (isFooter || isHeader)
            {
                XmlElement headFootTable = docx.CreateElement("w", "tbl", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                // Insert the Header table after the last paragraph and the Footer table before the first paragraph,
                // or in the Header/Footer itself if there is no paragraph
                XmlNodeList elementInHeadFootPages = rootNode.SelectNodes(".//w:p", Namespaces.NamespaceManager);
                // In a header the table goes after the last paragraph, in a footer before the
                // first one, so the lines sit between the page body and the header or footer text.
                // With no paragraph it is appended to the w:hdr or w:ftr root; if neither exists
                // the table stays detached and nothing is added.
                if (elementInHeadFootPages.Count > 0)
                {
                    if (isHeader)
                    {
                        elementInHeadFootPages[elementInHeadFootPages.Count - 1].ParentNode.InsertAfter(headFootTable, elementInHeadFootPages[elementInHeadFootPages.Count - 1]);
                    }
                    else if (isFooter)
                    {
                        elementInHeadFootPages[0].ParentNode.InsertBefore(headFootTable, elementInHeadFootPages[0]);
                    }
                }
                else
                {
                    if (isHeader)
                    {
                        XmlNode headerNode = rootNode.SelectSingleNode(".//w:hdr", Namespaces.NamespaceManager);
                        if (headerNode != null)
                            headerNode.AppendChild(headFootTable);
                    }
                    else if (isFooter)
                    {
                        XmlNode footerNode = rootNode.SelectSingleNode(".//w:ftr", Namespaces.NamespaceManager);
                        if (footerNode != null)
                            footerNode.AppendChild(headFootTable);
                    }
                }

                // Colors are listed top then bottom: a header gets primary above secondary, a
                // footer secondary above primary.
                if (headFootTable.ParentNode != null)
                {
                    // We will add the element in our list in the right order.
                    if (isHeader)
                    {
                        borderColorList.Add(hexPrimaryColor);
                        borderColorList.Add(hexSecondaryColor);
                    }
                    else
                    {
                        borderColorList.Add(hexSecondaryColor);
                        borderColorList.Add(hexPrimaryColor);
                    }

                    // Set the Top and Bottom border colors of the new Table
                    XmlElement tableProperties = docx.CreateElement("w", "tblPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement tableStyle = docx.CreateElement("w", "tblStyle", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    tableStyle.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "TableGrid");
                    tableProperties.AppendChild(tableStyle);

                    XmlElement tableWidthProperties = docx.CreateElement("w", "tblW", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    tableWidthProperties.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    tableWidthProperties.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");
                    tableProperties.AppendChild(tableWidthProperties);


                    XmlElement xmlTableBorders = docx.CreateElement("w", "tblBorders", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement xmlTopBorder = docx.CreateElement("w", "top", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    xmlTopBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    // sz is in eighths of a point, so 18 gives a 2.25 point line.
                    xmlTopBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "18");
                    xmlTopBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlTopBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", borderColorList[0]);
                    xmlTableBorders.AppendChild(xmlTopBorder);

                    XmlElement xmlLeftBorder = docx.CreateElement("w", "left", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    xmlLeftBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "none");
                    xmlLeftBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlLeftBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlLeftBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");
                    xmlTableBorders.AppendChild(xmlLeftBorder);

                    XmlElement xmlBottomBorder = docx.CreateElement("w", "bottom", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    xmlBottomBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    xmlBottomBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "18");
                    xmlBottomBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlBottomBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", borderColorList[1]);
                    xmlTableBorders.AppendChild(xmlBottomBorder);

                    XmlElement xmlRightBorder = docx.CreateElement("w", "right", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    xmlRightBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "none");
                    xmlRightBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlRightBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlRightBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");
                    xmlTableBorders.AppendChild(xmlRightBorder);

                    XmlElement xmlInsideHBorder = docx.CreateElement("w", "insideH", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    xmlInsideHBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "none");
                    xmlInsideHBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlInsideHBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlInsideHBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");
                    xmlTableBorders.AppendChild(xmlInsideHBorder);

                    XmlElement xmlInSideVBorder = docx.CreateElement("w", "insideV", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    xmlInSideVBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "none");
                    xmlInSideVBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlInSideVBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    xmlInSideVBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");
                    xmlTableBorders.AppendChild(xmlInSideVBorder);

                    tableProperties.AppendChild(xmlTableBorders);
                    headFootTable.AppendChild(tableProperties);

                    XmlElement tableGrid = docx.CreateElement("w", "tblGrid", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement tableGridCol = docx.CreateElement("w", "gridCol", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    tableGridCol.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", tableSizeInCellSize);
                    tableGrid.AppendChild(tableGridCol);
                    headFootTable.AppendChild(tableGrid);

                    //Create the <w:tr>
                    XmlElement tableRow = docx.CreateElement("w", "tr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    //Create the <w:tc>
                    XmlElement tableCell = docx.CreateElement("w", "tc", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement tableCellProperties = docx.CreateElement("w", "tcPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement tableCellWidth = docx.CreateElement("w", "tcW", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    // The cell width in dxa equals the grid column, so the single cell spans the
                    // whole printable width.
                    tableCellWidth.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", tableSizeInCellSize);
                    tableCellWidth.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "dxa");
                    tableCellProperties.AppendChild(tableCellWidth);
                    tableCell.AppendChild(tableCellProperties);

                    //create a <w:p> to contain the Header/Footer information
                    XmlElement paragraph = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement paragraphProperties = docx.CreateElement("w", "pPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                    //Create <w:pStyle> "Header"
                    XmlElement paragraphStyle = docx.CreateElement("w", "pStyle", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    paragraphStyle.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "Header");
                    paragraphProperties.AppendChild(paragraphStyle);

                    XmlElement runProperties = docx.CreateElement("w", "rPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement size = docx.CreateElement("w", "sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    // A paragraph mark size of 2 half-points, i.e. 1 point, keeps the empty cell's
                    // height close to the two border lines.
                    size.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "2");
                    runProperties.AppendChild(size);


                    XmlElement symbolSize = docx.CreateElement("w", "szCs", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    symbolSize.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "2");
                    runProperties.AppendChild(symbolSize);
                    paragraphProperties.AppendChild(runProperties);

                    paragraph.AppendChild(paragraphProperties);

                    tableCell.AppendChild(paragraph);

                    tableRow.AppendChild(tableCell);

                    // Add the row to the Header/Footer table
                    headFootTable.AppendChild(tableRow);
                }
            }


        }
        /// <summary>
        /// Unwraps or removes the title section, fills the title-page text tags, paints their cell
        /// borders in the report colors, and inserts the logo and title page picture.
        /// </summary>
        private void ProcessTitlePage(XmlDocument docx, XmlNode rootNode, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex docUri)
        {
            if (this.CancellationPending)
                return;

            // Change the table cell color settings
            string hexPrimaryColor = "auto";
            // Same conversion as in ProcessHeaderAndFooter: auto unless the change setting is on,
            // otherwise six hex digits with the alpha byte dropped.
            if (reportSettings.GetBool("ChangePrimaryColor"))
            {
                Color primaryColor = (Color)this.reportSettings.Get("PrimaryColor");
                hexPrimaryColor = primaryColor.ToArgb().ToString("X");
                if (hexPrimaryColor.Length > 6)
                    hexPrimaryColor = hexPrimaryColor.Substring(2);
            }

            string hexSecondaryColor = "auto";
            if (reportSettings.GetBool("ChangeSecondaryColor"))
            {
                Color secondaryColor = (Color)this.reportSettings.Get("SecondaryColor");
                hexSecondaryColor = secondaryColor.ToArgb().ToString("X");
                if (hexSecondaryColor.Length > 6)
                    hexSecondaryColor = hexSecondaryColor.Substring(2);
            }

            //Settings for Removing TitlePage
            // if a document is set to show the title page, we remove the Custom XML element after cloning a copy
            // if a document is set to not show the title page, we just remove the Custom XML element
            bool includeTitlePage = reportSettings.GetBool("IncTitlePage");

            string xmlTagTranslated = languageLookup.GetTranslation("TITLE_PAGE_SECTION_TAG", language);
            
            // Selected from the whole part, not from rootNode. With the title page on, a clone
            // placed before the section is unwrapped by TransferCustodyToParents, so its content
            // stays without the customXml wrapper, and the original is then removed. With it off
            // only the removal happens, so the whole section disappears.
            XmlNodeList titleSection = docx.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            foreach (XmlNode node in titleSection)
            {
                if (includeTitlePage)
                {
                    XmlNode cloneTopDocPart = node.Clone();
                    // insert the clone node before the current element
                    node.ParentNode.InsertBefore(cloneTopDocPart, node);
                    this.TransferCustodyToParents(docx, cloneTopDocPart);
                }
                this.RemoveNode(docx, node);
            }

            //Replace <REPORT_SUBTITLE_TAG>
            string replaceFilterString = "REPORT_SUBTITLE_TAG";
            string replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            string reportSubTitle = this.ReportSettings.Get("ReportSubtitle") as string;


            // Stays true only while every title field met so far is empty: subtitle, company name,
            // company contact, client name and client contact each clear it when set.
            // REPORT_TITLE_TAG is handled last so it can fall back to the translated
            // INFRARED_REPORT when the report has no title text at all.
            bool subTitleCheck = true;

            // If no title page text is set, the report title falls back to INFRARED_REPORT
            if (replaceWith != null)
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    //paint the .border tables case
                    XmlNode parentNode = GetAncestor(node, "w:tc");
                    // The subtitle's cell gets its top border in the primary color and its bottom
                    // border in the secondary color. themeColor is removed because it overrides an
                    // explicit color attribute.
                    if (parentNode != null )
                    {
                        XmlNode topBorder = parentNode.SelectSingleNode(".//w:top", Namespaces.NamespaceManager);
                        if (topBorder != null)
                        {
                            (topBorder as XmlElement).RemoveAttributeNode("themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            (topBorder as XmlElement).SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", hexPrimaryColor);
                        }
                        XmlNode bottomBorder = parentNode.SelectSingleNode(".//w:bottom", Namespaces.NamespaceManager);
                        if (bottomBorder != null)
                        {
                            (bottomBorder as XmlElement).RemoveAttributeNode("themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            (bottomBorder as XmlElement).SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", hexSecondaryColor);
                        }
                    }
                    if (!string.IsNullOrEmpty(reportSubTitle))
                        subTitleCheck = false;

                    // An empty subtitle removes the tag through Replace instead of leaving an
                    // empty run.
                    this.Replace(docx, node, replaceFilterString, reportSubTitle, language, languageLookup);

                    
                }

            //Replace <COMPANY_NAME_TAG>
            replaceFilterString = "COMPANY_NAME_TAG";
            replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            string companyName = this.ReportSettings.Get("CompanyName") as string;
            if (replaceWith != null)
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    if (!string.IsNullOrEmpty(companyName))
                        subTitleCheck = false;
                    this.Replace(docx, node, replaceFilterString, companyName, language, languageLookup);
                }

            //Replace <COMPANY_CONTACT_INFO_TAG>
            replaceFilterString = "COMPANY_CONTACT_INFO_TAG";
            replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            string companyContactInfo = this.ReportSettings.Get("CompanyContactInfo") as string;
            if (replaceWith != null)
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    if (!string.IsNullOrEmpty(companyContactInfo))
                        subTitleCheck = false;
                    this.Replace(docx, node, replaceFilterString, companyContactInfo, language, languageLookup);
                }

            // <CLIENT_NAME_TAG>: we paint the table border color
            replaceFilterString = "CLIENT_NAME_TAG";
            replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            string clientName = this.ReportSettings.Get("ClientName") as string;
            if (replaceWith != null)
            {
                // Unlike the other fields, this flag is cleared before the loop, so a set client
                // name counts even when no CLIENT_NAME_TAG element exists.
                if (!string.IsNullOrEmpty(clientName))
                    subTitleCheck = false;

                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    //paint the .border tables case
                    XmlNode parentNode = GetAncestor(node, "w:tc");
                    // The client name, client contact and prepared-for cells share a left border
                    // painted in the primary color.
                    if (parentNode != null)
                    {
                        XmlNode leftBorder = parentNode.SelectSingleNode(".//w:left", Namespaces.NamespaceManager);
                        if (leftBorder != null)
                        {
                            (leftBorder as XmlElement).RemoveAttributeNode("themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            (leftBorder as XmlElement).SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", hexPrimaryColor);
                        }
                    }
                    if (!string.IsNullOrEmpty(clientName))
                        subTitleCheck = false;

                    this.Replace(docx, node, replaceFilterString, clientName, language, languageLookup);

                }
            }

            //<CLIENT_CONTACT_INFO_TAG> we paint the table border color
            bool clientInfoCheck = false;
            replaceFilterString = "CLIENT_CONTACT_INFO_TAG";
            replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            string clientContactInfo = this.ReportSettings.Get("ClientContactInfo") as string;
            if (replaceWith != null)
            {
                // clientInfoCheck decides whether the PREPARED_FOR label below is kept.
                if (!string.IsNullOrEmpty((this.ReportSettings.Get("ClientContactInfo") as string)))
                    clientInfoCheck = true;

                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    //paint the .border tables case
                    XmlNode parentNode = GetAncestor(node, "w:tc");
                    if (parentNode != null)
                    {
                        XmlNode leftBorder = parentNode.SelectSingleNode(".//w:left", Namespaces.NamespaceManager);
                        if (leftBorder != null)
                        {
                            (leftBorder as XmlElement).RemoveAttributeNode("themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            (leftBorder as XmlElement).SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", hexPrimaryColor);
                        }
                    }

                    if (!string.IsNullOrEmpty(clientContactInfo))
                        subTitleCheck = false;

                    this.Replace(docx, node, replaceFilterString, clientContactInfo, language, languageLookup);
                }
            }
            //<LABEL_PREPARED_FOR_TAG>: Remove the label if the client contact info is empty
            replaceFilterString = "LABEL_PREPARED_FOR_TAG";
            replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            if (replaceWith != null)
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    //paint the .border tables case
                    XmlNode parentNode = GetAncestor(node, "w:tc");
                    if (parentNode != null)
                    {
                        XmlNode leftBorder = parentNode.SelectSingleNode(".//w:left", Namespaces.NamespaceManager);
                        if (leftBorder != null)
                        {
                            (leftBorder as XmlElement).RemoveAttributeNode("themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            (leftBorder as XmlElement).SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", hexPrimaryColor);
                        }
                    }

                    // The label is kept, as the translated PREPARED_FOR text, only with a title
                    // page and client contact info; otherwise the element is removed.
                    if (includeTitlePage && clientInfoCheck != false)
                        this.Replace(docx, node, replaceFilterString, languageLookup.GetTranslation("PREPARED_FOR", language), language, languageLookup);
                    else
                        this.RemoveNode(docx, node);


                }

            //Paint the border of the <TITLE_PAGE_IMAGE> table
            replaceFilterString = "TITLE_PAGE_IMAGE";
            replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            if (replaceWith != null)
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    //paint the .border tables case
                    XmlNode parentNode = GetAncestor(node, "w:tc");
                    // This loop only recolors the image cell's top border in the secondary color;
                    // the title page picture itself is inserted by ProcessImageDataImages at the
                    // end of this method.
                    if (parentNode != null)
                    {
                        XmlNode topBorder = parentNode.SelectSingleNode(".//w:top", Namespaces.NamespaceManager);
                        if (topBorder != null)
                        {
                            (topBorder as XmlElement).RemoveAttributeNode("themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            (topBorder as XmlElement).SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", hexSecondaryColor);
                        }
                    }
                }

            //Replace <REPORT_TITLE_TAG>
            replaceFilterString = "REPORT_TITLE_TAG";
            replaceWith = languageLookup.GetTranslation(replaceFilterString, language);
            string reportTitle = this.ReportSettings.Get("ReportTitle") as string;
            if (replaceWith != null)
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWith), Namespaces.NamespaceManager))
                {
                    //paint the .border tables case
                    XmlNode parentNode = GetAncestor(node, "w:tc");
                    // The report title cell gets a bottom border in the primary color.
                    if (parentNode != null )
                    {
                        XmlNode bottomBorder = parentNode.SelectSingleNode(".//w:bottom", Namespaces.NamespaceManager);
                        if (bottomBorder != null)
                        {
                            (bottomBorder as XmlElement).RemoveAttributeNode("themeColor", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            (bottomBorder as XmlElement).SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", hexPrimaryColor);
                        }
                    }
                    if (!string.IsNullOrEmpty(reportTitle))
                        subTitleCheck = false;
                    // E.g. with title, subtitle, company and client fields all empty, the title
                    // becomes the translated INFRARED_REPORT instead of being removed.
                    if (subTitleCheck)
                        reportTitle = languageLookup.GetTranslation("INFRARED_REPORT", language);
                    this.Replace(docx, node, replaceFilterString, reportTitle, language, languageLookup);
                }

            // Logo and title page picture come straight from the report settings. A null image
            // argument is fine because these tags send no rendering request.
            this.ProcessImageDataImages(docx, rootNode, null, "COMPANY_LOGO_TAG", language, languageLookup, package, docUri, -1);
            this.ProcessImageDataImages(docx, rootNode, null, "TITLE_PAGE_IMAGE_TAG", language, languageLookup, package, docUri, -1);

        }
        /// <summary>
        /// Unwraps or removes the summary section and fills its text, label and optional fields
        /// table.
        /// </summary>
        private void ProcessSummarySection(XmlDocument docx, XmlNode rootNode, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex docUri)
        {
            if (this.CancellationPending)
                return;

            // includeSummaryFieldTable is true when the SummaryFieldsTable setting holds a
            // DataTable. The table is still shown only when the summary itself is included.
            bool includeSummary = reportSettings.GetBool("IncReportSummary");
            bool includeSummaryFieldTable = !(reportSettings.Get("SummaryFieldsTable") as DataTable == null);

            // Handle Summary first
            string xmlTagTranslated = languageLookup.GetTranslation("SUMMARY_SECTION", language);

            
            // Same clone-and-unwrap handling as the title section: with IncReportSummary the
            // content stays without its wrapper, without it the whole section is removed.
            XmlNodeList summarySection = docx.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            foreach (XmlNode node in summarySection)
            {
                if (includeSummary)
                {
                    XmlNode cloneTopDocPart = node.Clone();
                    // insert the clone node before the current element
                    node.ParentNode.InsertBefore(cloneTopDocPart, node);
                    this.TransferCustodyToParents(docx, cloneTopDocPart);
                }
                this.RemoveNode(docx, node);
            }

            // The summary text is inserted untranslated; empty text or a disabled summary removes
            // the tag.
            this.Replace(language, languageLookup, "SUMMARY", this.reportSettings.Get("ReportSummaryText") as string, false, includeSummary, docx, rootNode);
            this.Replace(language, languageLookup, "LABEL_SUMMARY", "SUMMARY", true, includeSummary, docx, rootNode);

            // Send the summary fields table
            string findTemp = "SUMMARY_TABLE";
            string xmlTagLookup = languageLookup.GetTranslation(findTemp, language);
            if (xmlTagLookup != null)
            {
                List<DataTable> tables;

               
                // Create the main table
                 tables = new List<DataTable>();
                // The list holds at most the one summary DataTable. When either flag is off, the
                // elements below are removed instead.
                if(includeSummary)
                    if(includeSummaryFieldTable)
                        tables.Add((DataTable)(reportSettings.Get("SummaryFieldsTable")));
                    
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagLookup), Namespaces.NamespaceManager))
                {
                    // Summary tables are built with borders, without a header row and without
                    // filtering any entries.
                    if (includeSummaryFieldTable != false && includeSummary != false)
                        this.Replace(docx, node, findTemp, tables, false, false, true, false, false, language, languageLookup, null);
                    else
                        this.RemoveNode(docx, node);
                }
            }

            // and replace "SummaryTable" label if this label is inserted as the title for the summary table
            this.Replace(language, languageLookup, "LABEL_SUMMARY_TABLE_TAG", findTemp, true, includeSummary && includeSummaryFieldTable, docx, rootNode);
        }

        /// <summary>
        /// Marks a block as a table of contents target: a TC field, an index marker and a _Toc
        /// bookmark are added around its first run.
        /// </summary>
        private void InsertTocNode(XmlDocument docx, int counter, XmlNode repeatingNode, string imageName, List<TOC> tocEntries)
        {
            // Only the first run inside the block is marked, and nothing happens when the block
            // has no run or the table of contents is disabled.
            XmlNode node = repeatingNode.SelectSingleNode(".//w:r", Namespaces.NamespaceManager);
            if (node != null && this.reportSettings.GetBool("IncTableOfContents"))
            {
                //<w:fldChar w:fldCharType="begin"/>
                XmlElement fldChar = docx.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                fldChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "begin");
                node.AppendChild(fldChar);

                //insert <w:instrText>
                XmlElement instrText = docx.CreateElement("w", "instrText", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                instrText.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "preserve");
                // A TC field carrying the image name as entry text, with entry identifier C and
                // level 1.
                instrText.InnerText = " TC \"" + imageName + "\" \\f C \\l \"1\" ";
                node.AppendChild(instrText);
                //<w:fldChar w:fldCharType="end"/>
                fldChar = docx.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                fldChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "end");
                node.AppendChild(fldChar);

                // The entry id is the list count before adding, so ids run 0, 1, 2 in insertion
                // order. The bookmark below uses the same number, e.g. the first entry gets id 0
                // and bookmark _Toc0, which CreateTocEntryParagraph targets with PAGEREF _Toc0.
                tocEntries.Add(new TOC(imageName, tocEntries.Count.ToString()));

                XmlElement wText = docx.CreateElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                // Marker text holding the same zero-based index, placed first in the run, e.g.
                // !~0~! for the first entry.
                wText.InnerText = "!~" + System.Convert.ToString(tocEntries.Count - 1) + "~!";
                node.InsertBefore(wText, node.FirstChild);

                // Bookmark the entry so the table of contents can reference its page
                XmlElement bookMarkStart = docx.CreateElement("w", "bookmarkStart", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                // The bookmark id is the caller's counter rather than the TOC index; in the
                // thumbnail table it is the image's 1-based position.
                bookMarkStart.SetAttribute("id", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", counter.ToString());
                bookMarkStart.SetAttribute("name", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "_Toc" + System.Convert.ToString(tocEntries.Count - 1));

                XmlElement bookMarkEnd = docx.CreateElement("w", "bookmarkEnd", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                bookMarkEnd.SetAttribute("id", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", counter.ToString());

                // The bookmark brackets the whole run, so a page reference to its _Toc name
                // resolves to the page that holds the run.
                node.ParentNode.InsertBefore(bookMarkStart, node);
                node.ParentNode.InsertAfter(bookMarkEnd, node);
            }
        }
        #endregion

        #region Private Abstract Methods
        /// <summary>
        /// Renders or fetches one picture per placeholder of the given tag and inserts it; disabled
        /// options end up removing their placeholders.
        /// </summary>
        private void ProcessImageDataImages(XmlDocument docx, XmlNode topNode, object image, string find, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex docUri, int referenceTTL)
        {
            if (this.CancellationPending)
                return;

            string xmlTagTranslated = languageLookup.GetTranslation(find, language);
            // Each matching placeholder gets its own request, so one template can show several
            // views of the same image with different tag attributes.
            XmlNodeList imageRepeatingNodes = topNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);

            foreach (XmlNode imageRepeatingNode in imageRepeatingNodes)
            {
                if (this.CancellationPending)
                    return;

                Dictionary<string, object> request = null;
                // A null request means either a logo or title image, which is taken from the
                // settings below, or a disabled option. In the second case bitmap stays null and
                // Replace removes the placeholder, which is how disabled reference images and
                // graphs disappear.
                switch (find)
                {
                    // Handle hooks that do not require any information to be sent
                    case "COMPANY_LOGO_TAG":
                    case "TITLE_PAGE_IMAGE_TAG": break;

                    // Handle Main Image
                    case "MAIN_IMAGE": request = this.RequestStart(find, language, image); 
                        break;

                    // Handle Reference Images
                    case "REFERENCE_INFRARED":
                        if (!reportSettings.GetBool("IncIRReferenceImage"))
                            break;

                        // Infrared reference placeholders reuse the MAIN_IMAGE request name with
                        // whatever image the caller passed.
                        request = this.RequestStart("MAIN_IMAGE", language, image);

                        break;

                    case "VISIBLE": case "REFERENCE_VISIBLE":
                        if (!reportSettings.GetBool("IncVLReferenceImage"))
                            break;

                        request = this.RequestStart("VISIBLE", language, image);

                        // A display setting on the tag wins: the case leaves the key unset, and
                        // SetImageDisplaySettings later copies the tag's value. Without one,
                        // UseViewStateVLImage picks VIEW_SETTINGS or FULL_FRAME here, before
                        // SetImageDisplaySettings could apply its main-image default.
                        string imageDisplaySetting = GetCustomAttrib(imageRepeatingNode, "IMAGE_DISPLAY_SETTING", language, languageLookup);
                        if (!string.IsNullOrEmpty(imageDisplaySetting))
                            break;

                        if (reportSettings.GetBool("UseViewStateVLImage"))
                            imageDisplaySetting = "VIEW_SETTINGS";
                        else
                            imageDisplaySetting = "FULL_FRAME";

                        request["IMAGE_DISPLAY_SETTING"] = imageDisplaySetting;

                        break;

                    // Handle Graphs
                    case "IMAGE_GRAPH":
                        if (this.reportSettings.GetBool("IncHistogram"))
                        {
                            request = this.RequestStart(find, language, image);

                            ChartTypes? profileType;
                            // A PROFILE_TYPE attribute on the tag wins over the ChartType setting;
                            // with neither, the request carries no profile type.
                            profileType = this.GetChartType(imageRepeatingNode, language, languageLookup);
                            if (profileType != null)
                                request.Add("PROFILE_TYPE", (ChartTypes)profileType);
                            else if (this.reportSettings.Get("ChartType") != null)
                            {
                                profileType = this.reportSettings.Get("ChartType") as ChartTypes?;
                                request.Add("PROFILE_TYPE", (ChartTypes)profileType);
                            }
                        }
                        break;
                }

                Bitmap bitmap = null;
                if (request != null)
                {
                    // REQUEST_SETTINGS is added before the display settings for every rendered
                    // tag.
                    request.Add("REQUEST_SETTINGS", this.reportSettings);
                    this.SetImageDisplaySettings(language, languageLookup, imageRepeatingNode, request);
                    bitmap = this.RequestSendBitmap(request);
                }
                else
                    switch (find)
                    {
                        // Handle hooks that do not require any information to be sent
                        case "COMPANY_LOGO_TAG": bitmap = this.reportSettings.Get("Logo") as Bitmap; break;
                        case "TITLE_PAGE_IMAGE_TAG": bitmap = this.reportSettings.Get("TitlePageImage") as Bitmap; break;
                    }

                if (this.CancellationPending)
                    return;

                // One engine call per placeholder; a null bitmap removes the placeholder instead
                // of inserting a picture.
                this.Replace(docx, imageRepeatingNode, find, bitmap, language, languageLookup, package, docUri);
            }
        }

        /// <summary>
        /// Fetches data tables for each placeholder of the tag, filters them and inserts them as
        /// Word tables.
        /// </summary>
        private int ProcessImageDataTables(XmlDocument docx, XmlNode topNode, object image, string find, bool showHeader, string language, LanguageLookup languageLookup, List<string> entriesToRemove)
        {
            // Returns the row count from the last placeholder processed, or 0 when there is none
            // or cancellation stops the loop first.
            int rowCount = 0;
            if (this.CancellationPending)
                return rowCount;

            // Convert the tag to the correctly translated string
            string xmlTagTranslated = languageLookup.GetTranslation(find, language);
            // For IMAGE_INFO_TABLE and IMAGE_INFO tags, two-cell rows with an empty second cell
            // are left out by CreateTableRow.
            bool replaceTableTitle = (find == "IMAGE_INFO_TABLE" || find == "IMAGE_INFO");

            XmlNodeList tableRepeatingNodes = topNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            // The compare table merges the main image's info table with one extra column per
            // reference image, matched on the Name column.
            if (find == "IMAGE_INFO_COMPARE_TABLE")
            {
                foreach (XmlNode repeatingNode in tableRepeatingNodes)
                {
                    if (this.CancellationPending)
                        return rowCount;

                    // The main table is fetched under the IMAGE_INFO_TABLE name with the
                    // placeholder's units and Add_Image_Name. Merging only happens when exactly
                    // one table comes back.
                    Dictionary<string, object> request = this.RequestStart("IMAGE_INFO_TABLE", language, image);
                    request.Add("UNITS", this.GetTempUnitFromNodeOrDefaultProperty(repeatingNode, language, languageLookup));
                    request.Add("REQUEST_SETTINGS", this.reportSettings);
                    request.Add("Add_Image_Name", "true");
                    List<DataTable> mainImageTables = this.RequestSendTable(request);
                    if (mainImageTables != null)
                    {
                        if (mainImageTables.Count == 1)
                        {
                            DataTable main = mainImageTables[0];
                            // Merge the reference image values into the main image table

                            request = this.RequestStart("REFERENCE_INFRARED", language, image);
                            this.RequestSend(request);

                            // The REFERENCE_INFRARED answer must be a list of reference images;
                            // any other payload leaves the main table unmerged.
                            List<IReferenceImage> referenceImages = this.RequestSend(request).Contents as List<IReferenceImage>;
                            if (referenceImages != null)
                            {
                                foreach (IReferenceImage referenceImage in referenceImages)
                                {
                                    request = this.RequestStart("IMAGE_INFO_TABLE", language, referenceImage.IsiImage);
                                    request.Add("UNITS", this.GetTempUnitFromNodeOrDefaultProperty(repeatingNode, language, languageLookup));
                                    request.Add("Add_Image_Name", "true");
                                    request.Add("REQUEST_SETTINGS", this.reportSettings);
                                    List<DataTable> refImageTables = this.RequestSendTable(request);

                                    if (this.CancellationPending)
                                        return rowCount;

                                    if (refImageTables != null)
                                    {
                                        if (refImageTables.Count == 1)
                                        {
                                            DataTable reference = refImageTables[0];
                                            // One new unnamed column per reference image, filled
                                            // row by row. E.g. main rows Max and Min with a
                                            // reference holding Max and Avg: Max gets the
                                            // reference value in the new column, Min leaves it
                                            // empty, and a new row Avg is added holding only its
                                            // name and that value.
                                            DataColumn newColumn = main.Columns.Add();
                                            foreach (DataRow referenceValue in reference.Rows)
                                            {
                                                String name = referenceValue["Name"].ToString();
                                                String value = referenceValue["Value"].ToString();

                                                bool isNamedValueFound = false;
                                                if (main.Columns.Contains("Name"))
                                                {
                                                    DataColumn column = main.Columns["Name"];
                                                    foreach (DataRow mainValue in main.Rows)
                                                    {
                                                        if (!mainValue.IsNull(column) && (mainValue[column].ToString() == name))
                                                        {
                                                            mainValue[newColumn] = value;
                                                            isNamedValueFound = true;
                                                            break;
                                                        }
                                                    }
                                                }

                                                if (!isNamedValueFound)
                                                {
                                                    DataRow mainRow = main.NewRow();
                                                    mainRow["Name"] = name;
                                                    mainRow[newColumn] = value;
                                                    main.Rows.Add(mainRow);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // A merged table with at most one row is dropped from the list, and
                            // Replace then removes the placeholder because no table is exported.
                            if(main.Rows.Count <= 1)
                                mainImageTables.RemoveAt(0);

                            // Compare tables never receive the removal list, so REMOVE_FROM_TABLE
                            // entries do not filter them.
                            rowCount = this.Replace(docx, repeatingNode, find, mainImageTables, showHeader, false, true, replaceTableTitle, false, language, languageLookup, null);
                        }
                    }
                }
            }
            else
            {
                // Most of the tables tags are handled the same way and can be handled in this one loop
                foreach (XmlNode repeatingNode in tableRepeatingNodes)
                {
                    if (this.CancellationPending)
                        return rowCount;

                    List<DataTable> tables;
                    Dictionary<string, object> request = this.RequestStart(find, language, image);
                    request.Add("UNITS", this.GetTempUnitFromNodeOrDefaultProperty(repeatingNode, language, languageLookup));
                    request.Add("REQUEST_SETTINGS", this.reportSettings);                 
                    // A null answer becomes an empty list, which makes Replace remove the
                    // placeholder.
                    tables = this.RequestSendTable(request) ?? new List<DataTable>();

                    int i= 0;
                    // Runs once per original table, with i pointing at the next kept table. A
                    // removal leaves i in place because the following table shifts into that slot.
                    // E.g. [empty, A, B] removes the empty table and then keeps A and B. Marker
                    // tables with a single column are dropped as well.
                    for(int index= tables.Count; index > 0; index--)
                    {
                        DataTable table = tables[i];
                        if (table.Rows.Count == 0)
                        {
                            tables.Remove(table);
                        }
                        else if (find == "IMAGE_MARKER_TABLE" && table.Columns.Count == 1)
                        {
                            tables.Remove(table);
                        }
                        else
                        {
                            i++;
                        }
                    }
                    // entriesToRemove carries the REMOVE_FROM_TABLE values collected by
                    // ProcessMultiPurposeTags; Replace drops rows holding any of them.
                    rowCount = this.Replace(docx, repeatingNode, find, tables, showHeader, false, true, replaceTableTitle, false, language, languageLookup, entriesToRemove);            
                }
            }

            return rowCount;
        }

        /// <summary>
        /// Builds a three-column grid of thumbnails, each cell holding the picture, name, time and
        /// comment, and gives every image a TOC entry.
        /// </summary>
        private void ProcessImageDataThumbnailTable(XmlDocument docx, XmlNode topNode, List<object> images, string find, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex docUri, List<TOC> tocEntries)
        {
            if (this.CancellationPending)
                return;

            // Inline picture run used for every thumbnail; extents are in EMUs, and only the
            // r:embed value is rewritten per image below.
            string imageTable = "<w:r xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">"
                              + "<w:drawing>"
                              + "<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">"
                              + "<wp:extent cx=\"1852882\" cy=\"1569501\" />"
                              + "<wp:effectExtent l=\"19050\" t=\"0\" r=\"0\" b=\"0\" />"
                              + "<wp:docPr id=\"17\" name=\"Picture 0\" descr=\"x.bmp\" />"
                              + "<wp:cNvGraphicFramePr>"
                              + "<a:graphicFrameLocks xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" noChangeAspect=\"1\" />"
                              + "</wp:cNvGraphicFramePr>"
                              + "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
                              + "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                              + "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">"
                              + "<pic:nvPicPr>"
                              + "<pic:cNvPr id=\"0\" name=\"Picture 0\" />"
                              + "<pic:cNvPicPr />"
                              + "</pic:nvPicPr>"
                              + "<pic:blipFill>"
                              + "<a:blip r:embed=\"rId4\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"/>"
                              + "<a:stretch>"
                              + "<a:fillRect />"
                              + "</a:stretch>"
                              + "</pic:blipFill>"
                              + "<pic:spPr>"
                              + "<a:xfrm>"
                              + "<a:off x=\"0\" y=\"0\" />"
                              + "<a:ext cx=\"1859219\" cy=\"1574869\" />"
                              + "</a:xfrm>"
                              + "<a:prstGeom prst=\"rect\">"
                              + "<a:avLst />"
                              + "</a:prstGeom>"
                              + "</pic:spPr>"
                              + "</pic:pic>"
                              + "</a:graphicData>"
                              + "</a:graphic>"
                              + "</wp:inline>"
                              + "</w:drawing>"
                              + "</w:r>";

            string xmlTagLookup = string.Empty;

            Dictionary<string, object> request;

            // Get the TAG from the document
            string xmlTagTranslated = languageLookup.GetTranslation(find, language);

            // Get all the possible TAGs from the document that we need to handle with this tag
            XmlNodeList tableRepeatingNodes = topNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            // Each THUMBNAIL_TABLE element gets its own grid of all images, so every such element
            // renders all images again and adds another TOC entry per image.
            foreach (XmlNode tableRepeatingNode in tableRepeatingNodes)
            {
                if (this.CancellationPending)
                    return;

                // count is the 1-based image position. It picks the column through (count - 1) % 3
                // and is passed to InsertTocNode as the bookmark id.
                int count = 1;
                DataTable parentDataTable = new DataTable();
                parentDataTable.Columns.Add();
                parentDataTable.Columns.Add();
                parentDataTable.Columns.Add();

                DataRow parentRow = parentDataTable.NewRow();
                foreach (object image in images)
                {
                    IsiImage isiImage = image as IsiImage;
                    // Send the request
                    request = this.RequestStart("MAIN_IMAGE", language, isiImage);
                    // Display options come from the table placeholder, so all thumbnails share its
                    // palette, units and size.
                    this.SetImageDisplaySettings(language, languageLookup, tableRepeatingNode, request);
                    Bitmap bitmap = this.RequestSendBitmap(request);

                    if (this.CancellationPending)
                        return;

                    // Save the bitmap as a jpeg to a temporary file to save space
                    FileInfo tempFile = new System.IO.FileInfo(System.IO.Path.GetTempFileName());

                    try
                    {
                        System.Drawing.Imaging.ImageFormat imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                        // Thumbnails are always JPEG, whatever SaveFilesAsJPG says. The bytes go
                        // through a temp file because the package part is created from a byte
                        // array.
                        bitmap.Save(tempFile.FullName, imgFormat);

                        // Need to get the part created first
                        Uri uri = new Uri(
                            "/word/media/" + find + "_" + tempFile.Name.Replace(".tmp", string.Empty) // Need to remove the '.tmp' extention and just let the function determine the type by the image type
                            + "." + imgFormat.ToString().ToLower(), UriKind.Relative);
                        package.CreateNewPart(uri, "image/" + imgFormat.ToString().ToLower(), System.IO.File.ReadAllBytes(tempFile.FullName));

                        //Create the Image relationship from the .rels file
                        Uri uriTarget = PackUriHelper.GetRelativeUri(package.GetPackageUri(docUri), uri);
                        // The part name is /word/media/ plus the tag, an underscore, the temp file
                        // name without .tmp and the lower-cased format name, e.g.
                        // THUMBNAIL_TABLE_tmp1A2B.jpeg. The relationship runs from the current
                        // part to that media part.
                        string imageReferenceId = package.CreateRelationship(docUri, uriTarget);

                        // Add the relationship to the InnerXML of the tag
                        string imageTableInnerXML = imageTable;
                        int imageAttrPos = 0;
                        // Rewrites each r:embed value in the template copy to the new relationship
                        // id, resuming the search after the closing quote.
                        while (imageTableInnerXML.IndexOf("r:embed=\"", imageAttrPos) >= 0)
                        {
                            int posIndex = imageTableInnerXML.IndexOf("r:embed=\"", imageAttrPos) + "r:embed=\"".Length;
                            imageAttrPos = imageTableInnerXML.IndexOf("\"", posIndex + 1);

                            string firstpart = imageTableInnerXML.Substring(0, posIndex);
                            firstpart += imageReferenceId;
                            firstpart += imageTableInnerXML.Substring(imageAttrPos, imageTableInnerXML.Length - imageAttrPos);

                            imageTableInnerXML = firstpart;
                        }

                        // Create the table cell holding the image and its information

                        XmlElement tableCell = docx.CreateElement("w", "tc", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        XmlElement tableCellProperties = docx.CreateElement("w", "tcPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        XmlElement tableCellWidth = docx.CreateElement("w", "tcW", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        // E.g. (12240 - 1440 - 1440) / 3 = 3120 twentieths of a point per cell,
                        // with integer division.
                        int cellWidth = (pageWidth - leftMargin - rightMargin) / 3; //three cells across so one third the total width
                        
                        tableCellWidth.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", cellWidth.ToString());
                        tableCellWidth.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "dxa");
                        tableCellProperties.AppendChild(tableCellWidth);
                        tableCell.AppendChild(tableCellProperties);

                        XmlElement imagePara = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        imagePara.InnerXml = imageTableInnerXML;
                        tableCell.AppendChild(imagePara);

                        // ------------ Image Name
                        imagePara = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        xmlTagLookup = "IMAGE_NAME";
                        xmlTagTranslated = languageLookup.GetTranslation(xmlTagLookup, language);
                        // A customXml element whose w:element is the translated IMAGE_NAME is
                        // created here only so the standard selector and Replace can fill it with
                        // the engine's name string.
                        imagePara.InnerXml = string.Format("<w:pPr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:pStyle w:val=\"SmartView3\" /></w:pPr><w:customXml w:uri=\"http://tempuri.org/{0}.xsd\" w:element=\"{1}\" xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" />", language, xmlTagTranslated);
                        tableCell.AppendChild(imagePara);

                        string imageName = string.Empty;
                        foreach (XmlNode node in tableCell.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager))
                        {
                            request = this.RequestStart(xmlTagLookup, language, isiImage);
                            imageName = this.RequestSendString(request);
                            this.Replace(docx, node, xmlTagLookup, imageName, language, languageLookup);
                        }

                        // The TOC field and bookmark go into the cell before its XML is copied
                        // out, so they travel with the cell text into the final table.
                        this.InsertTocNode(docx, count, tableCell, imageName, tocEntries);

                        if (this.CancellationPending)
                            return;

                        // ------------ Image Time
                        xmlTagLookup = "IMAGE_TIME_TAG";
                        xmlTagTranslated = languageLookup.GetTranslation(xmlTagLookup, language);

                        imagePara = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        imagePara.InnerXml = string.Format("<w:pPr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:pStyle w:val=\"SmartView\" /></w:pPr><w:customXml w:uri=\"http://tempuri.org/{0}.xsd\" w:element=\"{1}\" xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>", language, xmlTagTranslated);
                        tableCell.AppendChild(imagePara);
                        foreach (XmlNode node in tableCell.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager))
                        {
                            request = this.RequestStart(xmlTagLookup, language, isiImage);
                            this.Replace(docx, node, xmlTagLookup, this.RequestSendString(request), language, languageLookup);
                        }

                        // ------------ Image Comment
                        xmlTagLookup = "IMAGE_COMMENT";
                        xmlTagTranslated = languageLookup.GetTranslation(xmlTagLookup, language);

                        imagePara = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        imagePara.InnerXml = string.Format("<w:pPr xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:pStyle w:val=\"SmartView\" /></w:pPr><w:customXml w:uri=\"http://tempuri.org/{0}.xsd\" w:element=\"{1}\" xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"/>", language, xmlTagTranslated);
                        tableCell.AppendChild(imagePara);
                        foreach (XmlNode node in tableCell.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager))
                        {
                            request = this.RequestStart(xmlTagLookup, language, isiImage);
                            this.Replace(docx, node, xmlTagLookup, this.RequestSendString(request), language, languageLookup);
                        }

                        // Add the cell to the Data Table
                        parentRow[(count - 1) % 3] = tableCell.InnerXml;
                        // The cell is stored as XML text; Replace with insertAsXMLNode later sets
                        // that text as the InnerXml of a new w:tc. A row is closed after every
                        // third image unless that image was the last, e.g. 7 images give rows of
                        // 3, 3 and 1. The final row is always added after the loop, so 0 images
                        // still give one empty row.
                        if ((count % 3 == 0) && (count < images.Count))
                        {
                            parentDataTable.Rows.Add(parentRow);
                            parentRow = parentDataTable.NewRow();
                        }

                        count++;
                    }
                    finally
                    {
                        // Remove the temporary file
                        if (tempFile != null)
                            File.Delete(tempFile.FullName);
                    }
                }

                parentDataTable.Rows.Add(parentRow);

                List<DataTable> parentDataTables = new List<DataTable>();
                parentDataTables.Add(parentDataTable);

                // Borderless, no header, evenly spread columns and cells inserted as XML.
                this.Replace(docx, tableRepeatingNode, find, parentDataTables, false, true, false, false, true, language, languageLookup, null);
            }
        }

        /// <summary>
        /// Replaces each TABLE_OF_CONTENTS_SECTION with a Table of Contents content control built
        /// from the collected entries, or removes it.
        /// </summary>
        private void ProcessImageDataTableOfContents(XmlDocument docx, XmlNode topNode, string language, LanguageLookup languageLookup, List<TOC> tocEntries)
        {
            string xmlTagLookup = "TABLE_OF_CONTENTS_SECTION";
            // Numbers the content controls when a part holds several TOC placeholders.
            int sdtId = 1;

            if (this.CancellationPending)
                return;

            // Get the TAG from the document
            string xmlTagTranslated = languageLookup.GetTranslation(xmlTagLookup, language);

            // Get all the possible TAGs from the document that we need to handle with this tag
            XmlNodeList tableRepeatingNodes = topNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            foreach (XmlNode tableRepeatingNode in tableRepeatingNodes)
            {
                if (this.CancellationPending)
                    return;

                // With IncTableOfContents off the placeholder is removed. Otherwise it becomes a
                // content control holding a title paragraph, one paragraph per entry and a closing
                // paragraph.
                if (this.reportSettings.GetBool("IncTableOfContents"))
                {
                    XmlElement sdt = docx.CreateElement("w", "sdt", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement sdtPr = docx.CreateElement("w", "sdtPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement id = docx .CreateElement("w", "id", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    id.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", sdtId.ToString());
                    sdtPr.AppendChild(id);

                    XmlElement docPartObj = docx.CreateElement("w", "docPartObj", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement docPartGallery = docx.CreateElement("w", "docPartGallery", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    docPartGallery.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "Table of Contents");
                    docPartObj.AppendChild(docPartGallery);

                    XmlElement docPartUnique = docx.CreateElement("w", "docPartUnique", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    docPartObj.AppendChild(docPartUnique);
                    sdtPr.AppendChild(docPartObj);
                    sdt.AppendChild(sdtPr);

                    XmlElement sdtContent = docx.CreateElement("w", "sdtContent", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement paragraph = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                    //Create <w:pStyle> "SmartView3"
                    XmlElement paragraphProperties = docx.CreateElement("w", "pPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement paragraphStyle = docx.CreateElement("w", "pStyle", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    paragraphStyle.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "SmartView3");
                    paragraphProperties.AppendChild(paragraphStyle);
                    paragraph.AppendChild(paragraphProperties);

                    // ------------ Table of Contents
                    //1- TITLE
                    XmlElement run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement wText = docx.CreateElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    wText.InnerText = languageLookup.GetTranslation("TABLE_OF_CONTENTS", language);
                    run.AppendChild(wText);
                    paragraph.AppendChild(run);
                    sdtContent.AppendChild(paragraph);

                    //2- TOC field begin
                    List<XmlElement> paragraphField = new List<XmlElement>(3);
                    run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement fldChar = docx.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    fldChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "begin");
                    run.AppendChild(fldChar);
                    paragraphField.Add(run);

                    run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement instrText = docx.CreateElement("w", "instrText", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    // TOC field instruction: \f builds the table from TC fields such as those
                    // InsertTocNode adds, and \h turns the entries into hyperlinks.
                    instrText.InnerText = " TOC \\f \\h \\z \\u ";
                    run.AppendChild(instrText);
                    paragraphField.Add(run);

                    // TOC field separator
                    run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    fldChar = docx.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    fldChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "separate");
                    run.AppendChild(fldChar);
                    paragraphField.Add(run);

                    List<XmlNode> paragraphElements = new List<XmlNode>();
                    // Entries without a name or id are skipped. The field's begin, instruction and
                    // separate runs go into the first kept entry paragraph, so the field opens
                    // there and the closing paragraph below ends it.
                    foreach (TOC tocEntry in tocEntries)
                    {
                        XmlNode newTocEntry = this.CreateTocEntryParagraph(docx, tocEntry.Name, tocEntry.Id);
                        if (newTocEntry == null)
                            continue;

                        if (paragraphElements.Count == 0)
                        {
                            // Insert the toc heading and field begin element only to the first element
                            XmlNode previousRun = newTocEntry.FirstChild;
                            foreach (XmlNode element in paragraphField)
                            {
                                // previousRun starts at the entry's pPr, its first child, so the
                                // three runs end up in the order begin, instruction, separate,
                                // ahead of the entry's text.
                                newTocEntry.InsertAfter(element, previousRun);
                                previousRun = element;
                            }
                        }

                        paragraphElements.Add(newTocEntry);
                    }

                    // Closing TOC with a ending paragraph
                    XmlElement paragraphEnd = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    fldChar = docx.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    fldChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "end");
                    run.AppendChild(fldChar);
                    paragraphEnd.AppendChild(run);

                    //3- Insert the Created Toc entries
                    foreach (XmlNode element in paragraphElements)
                    {
                        sdtContent.AppendChild(element);
                    }

                    sdtContent.AppendChild(paragraphEnd);
                    sdt.AppendChild(sdtContent);

                    // Insert the TOC in its container
                    if (tableRepeatingNode.ParentNode != null && tableRepeatingNode.ParentNode.Name != "w:p")
                    {
                        // At block level the content control replaces the placeholder directly. A
                        // placeholder inside a paragraph instead gets the control after that
                        // paragraph and is then removed, because a block content control cannot
                        // sit inside a w:p.
                        tableRepeatingNode.ParentNode.ReplaceChild(sdt, tableRepeatingNode);
                    }
                    else
                    {
                        tableRepeatingNode.ParentNode.ParentNode.InsertAfter(sdt, tableRepeatingNode.ParentNode);
                        this.RemoveNode(docx, tableRepeatingNode);
                    }

                    //Add a page break after the TOC
                    paragraphEnd = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//<w:r>
                    XmlElement pageBreak = docx.CreateElement("w", "br", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//</w:br>
                    pageBreak.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "page");
                    paragraphEnd.AppendChild(run);
                    run.AppendChild(pageBreak);
                    // The page break paragraph follows the control, so the content after the TOC
                    // starts on a new page.
                    sdt.ParentNode.InsertAfter(paragraphEnd, sdt);

                    sdtId++;
                }
                else
                    this.RemoveNode(docx, tableRepeatingNode);
            }
        }

        /// <summary>
        /// Fills ANNOTATION and IMAGE_DATA placeholders with single values and collects
        /// REMOVE_FROM_TABLE entries for the annotation and image data tables.
        /// </summary>
        private void ProcessMultiPurposeTags(XmlDocument docx, XmlNode topNode, object image, string find, string language, LanguageLookup languageLookup, List<string> entriesToRemoveFromAnnotationTable, List<string> entriesToRemoveFromImageDataTable)
        {
            if (this.CancellationPending)
                return;

            string xmlTagTranslated = languageLookup.GetTranslation(find, language);

            // An untranslated tag, or a part without any such element, returns early.
            if (xmlTagTranslated == null)
                return;

            XmlNodeList otherRepeatingNodes = topNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            if (otherRepeatingNodes.Count <= 0)
                return;

            string removeFromTable;
            foreach (XmlNode otherRepeatingNode in otherRepeatingNodes)
            {
                removeFromTable = string.Empty;
                // Built before the switch; only the ANNOTATION case sends it, with CUSTOM or
                // CATEGORY added.
                Dictionary<string, object> request = this.RequestStart(find, language, image);
                string xml = string.Empty;

                switch (find)
                {                    
                    // Process Multi Use Tags
                    case "ANNOTATION":

                        string category, custom;
                        category = this.GetCustomAttrib(otherRepeatingNode, "CATEGORY", language, languageLookup);
                        custom = this.GetCustomAttrib(otherRepeatingNode, "CUSTOM", language, languageLookup);
                        removeFromTable = this.GetCustomAttrib(otherRepeatingNode, "REMOVE_FROM_TABLE", language, languageLookup);

                        // CUSTOM takes precedence over CATEGORY. With REMOVE_FROM_TABLE equal to
                        // the translated YES, ignoring case, that value is added once to the
                        // annotation removal list, so rows holding it are dropped when the
                        // annotation table is built.
                        if (!string.IsNullOrEmpty(custom))
                        {
                            request.Add("CUSTOM", custom);
                            if (!string.IsNullOrEmpty(removeFromTable) && removeFromTable.ToLower() == languageLookup.GetTranslation("YES", language).ToLower())
                            {
                                if (!entriesToRemoveFromAnnotationTable.Contains(custom))
                                    entriesToRemoveFromAnnotationTable.Add(custom);
                            }
                        }
                        else if (!string.IsNullOrEmpty(category))
                        {
                            request.Add("CATEGORY", category);
                            if (!string.IsNullOrEmpty(removeFromTable) && removeFromTable.ToLower() == languageLookup.GetTranslation("YES", language).ToLower() && !entriesToRemoveFromAnnotationTable.Contains(category))
                                entriesToRemoveFromAnnotationTable.Add(category);
                        }

                        xml = this.RequestSendString(request);

                        this.Replace(docx, otherRepeatingNode, find, xml, language, languageLookup);
                        break;
                    case "IMAGE_DATA":                     
                        // IMAGE_DATA_VALUE holds a translated name. It is compared with each
                        // translation in turn and picks the request name and the caption used for
                        // the removal list. E.g. the translated EMISSIVITY sends IMAGE_EMISSIVITY
                        // and records the EMISSIVITY caption.
                        string imageDataValue = this.GetCustomAttrib(otherRepeatingNode, "IMAGE_DATA_VALUE", language, languageLookup);
                        string imageDataTitle = string.Empty;

                        if (imageDataValue == languageLookup.GetTranslation("IMAGE_TIME_TAG", language))
                        {
                            xml = this.RequestSendString(this.RequestStart("IMAGE_TIME_TAG", language, image));
                            imageDataTitle = languageLookup.GetTranslation("IMAGE_TIME", language);
                        }

                        else if (imageDataValue == languageLookup.GetTranslation("EMISSIVITY", language))
                        {
                            xml = this.RequestSendString(this.RequestStart("IMAGE_EMISSIVITY", language, image));
                            imageDataTitle = languageLookup.GetTranslation("EMISSIVITY", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("BACKGROUND_TEMPERATURE_CAP", language))
                        {
                            // Temperature values carry the placeholder's UNITS, falling back to
                            // DefaultTempUnit.
                            request = this.RequestStart("IMAGE_BACKGROUND_TEMPERATURE", language, image);
                            request.Add("UNITS", this.GetTempUnitFromNodeOrDefaultProperty(otherRepeatingNode, language, languageLookup));
                            xml = this.RequestSendString(request);
                            imageDataTitle = languageLookup.GetTranslation("BACKGROUND_TEMPERATURE", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("IMAGE_RANGE_TAG", language))
                        {
                            xml = this.RequestSendString(this.RequestStart("IMAGE_RANGE", language, image));
                            imageDataTitle = languageLookup.GetTranslation("IMAGE_RANGE", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("AVERAGE_TEMPERATURE_TAG", language))
                        {
                            request = this.RequestStart("IMAGE_AVERAGE_TEMPERATURE", language, image);
                            request.Add("UNITS", this.GetTempUnitFromNodeOrDefaultProperty(otherRepeatingNode, language, languageLookup));
                            xml = this.RequestSendString(request);
                            imageDataTitle = languageLookup.GetTranslation("AVERAGE_TEMPERATURE", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("CAMERA_MODEL_TAG", language))
                        {
                            xml = this.RequestSendString(this.RequestStart("CAMERA_MODEL", language, image));
                            imageDataTitle = languageLookup.GetTranslation("CAMERA_MODEL_CAP", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("CAMERA_MANUFACTURER", language))
                        {
                            xml = this.RequestSendString(this.RequestStart("CAMERA_MANUFACTURER", language, image));
                            imageDataTitle = languageLookup.GetTranslation("CAMERA_MANUFACTURER", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("CAMERA_SERIAL_NUMBER_CAP", language))
                        {
                            xml = this.RequestSendString(this.RequestStart("CAMERA_SERIAL_NUMBER", language, image));
                            imageDataTitle = languageLookup.GetTranslation("CAMERA_SERIAL_NUMBER", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("LENS_DESCRIPTION_TAG", language))
                        {
                            xml = this.RequestSendString(this.RequestStart("CAMERA_LENS_DESCRIPTION", language, image));
                            imageDataTitle = languageLookup.GetTranslation("LENS_DESCRIPTION", language);
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("TRANSMISSION_CORRECTION", language, true))
                        {
                            xml = this.RequestSendString(this.RequestStart("TRANSMISSION_CORRECTION", language, image));
                            imageDataTitle = languageLookup.GetTranslation("TRANSMISSION_CORRECTION", language);
                            // For transmission correction, attenuating media and distance to
                            // target, a literal yes, compared in lower case, adds the caption to
                            // the annotation removal list instead of the image-data list.
                            removeFromTable = this.GetCustomAttrib(otherRepeatingNode, "REMOVE_FROM_TABLE", language, languageLookup);
                            if (!string.IsNullOrEmpty(removeFromTable) && removeFromTable.ToLower() == "yes" && !entriesToRemoveFromAnnotationTable.Contains(imageDataTitle))
                                entriesToRemoveFromAnnotationTable.Add(imageDataTitle);
                            imageDataTitle = string.Empty;
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("ATTENUATING_MEDIA", language, true))
                        {
                            xml = this.RequestSendString(this.RequestStart("ATTENUATING_MEDIA", language, image));
                            imageDataTitle = languageLookup.GetTranslation("ATTENUATING_MEDIA", language);
                            removeFromTable = this.GetCustomAttrib(otherRepeatingNode, "REMOVE_FROM_TABLE", language, languageLookup);
                            if (!string.IsNullOrEmpty(removeFromTable) && removeFromTable.ToLower() == "yes" && !entriesToRemoveFromAnnotationTable.Contains(imageDataTitle))
                                entriesToRemoveFromAnnotationTable.Add(imageDataTitle);
                            imageDataTitle = string.Empty;
                        }
                        else if (imageDataValue == languageLookup.GetTranslation("DISTANCE_TO_TARGET", language, true))
                        {
                            xml = this.RequestSendString(this.RequestStart("DISTANCE_TO_TARGET", language, image));
                            imageDataTitle = languageLookup.GetTranslation("DISTANCE_TO_TARGET", language);
                            removeFromTable = this.GetCustomAttrib(otherRepeatingNode, "REMOVE_FROM_TABLE", language, languageLookup);
                            if (!string.IsNullOrEmpty(removeFromTable) && removeFromTable.ToLower() == "yes" && !entriesToRemoveFromAnnotationTable.Contains(imageDataTitle))
                                entriesToRemoveFromAnnotationTable.Add(imageDataTitle);
                            imageDataTitle = string.Empty;
                        }
                        // Here REMOVE_FROM_TABLE must equal the translated YES exactly, case
                        // included, for the caption to join the image-data removal list.
                        removeFromTable = this.GetCustomAttrib(otherRepeatingNode, "REMOVE_FROM_TABLE", language, languageLookup);
                        if (!string.IsNullOrEmpty(removeFromTable) && removeFromTable == languageLookup.GetTranslation("YES", language) && !entriesToRemoveFromImageDataTable.Contains(imageDataTitle))
                            entriesToRemoveFromImageDataTable.Add(imageDataTitle);

                        this.Replace(docx, otherRepeatingNode, find, xml, language, languageLookup);
                        break;
                    // Any other tag leaves the method on its first placeholder.
                    default:
                        return;
                }
            }
        }
        #endregion

        #region Replace Functions

        /// <summary>
        /// Replaces text in Word 2007(Open XML) documents (.docx).
        /// </summary>
        /// <param name="docx">The document part being processed.</param>
        /// <param name="node">The custom XML node to replace.</param>
        /// <param name="find">Text to find in .docx file</param>
        /// <param name="replaceWith">Text to replace with in .docx file</param>
        public void Replace(XmlDocument docx, XmlNode node, string find, string replaceWith, string language, LanguageLookup languageLookup)
        {
            // Writes text in place of a placeholder, inheriting the template's paragraph and run
            // formatting, and turns line breaks into separate paragraphs.
            if (this.CancellationPending)
                return;

            // The tag key is only checked for a translation here; an untranslated key leaves the
            // placeholder untouched.
            string xmlTagTranslated = languageLookup.GetTranslation(find, language);

            if (xmlTagTranslated == null)
                return;

            // Empty text removes the placeholder through RemoveNode, which also drops a paragraph
            // left without runs.
            if (string.IsNullOrEmpty(replaceWith))
            {
                this.RemoveNode(docx, node);
            }
            else
            {
                bool parentParagraphExists = true;

                // Check to see if the parent paragraph exists and go from here
                XmlElement paragraph = this.GetAncestor(node, "w:p") as XmlElement;
                XmlElement paragraphProperties = null;
                XmlElement run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                XmlElement runProperties = null;
                XmlElement wText = docx.CreateElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                // An enclosing paragraph means an inline placeholder, whose paragraph's first rPr
                // gives the run formatting. Otherwise the placeholder is block-level, and a
                // paragraph is built from the formatting found inside it.
                if (paragraph != null)
                {
                    paragraphProperties = paragraph.SelectSingleNode(".//w:pPr", Namespaces.NamespaceManager) as XmlElement;
                    parentParagraphExists = true;
                }
                else
                {
                    paragraph = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    parentParagraphExists = false;
                }

                runProperties = paragraph.SelectSingleNode(".//w:rPr", Namespaces.NamespaceManager) as XmlElement;
                // customXmlPr is stripped before any cloning, so attribute definitions are not
                // copied into the output.
                this.RemoveCustomXmlProperties(docx, node);

                if (!parentParagraphExists)
                {
                    // The first paragraph and run inside the placeholder are cloned as templates,
                    // so the inserted text keeps the template's paragraph and run styling.
                    if (node.SelectSingleNode(".//w:p", Namespaces.NamespaceManager) != null)
                    {
                        paragraph = node.SelectSingleNode(".//w:p", Namespaces.NamespaceManager).Clone() as XmlElement;
                        paragraphProperties = FindPreviousParameter(paragraph, "pPr") as XmlElement;
                        if (node.SelectSingleNode(".//w:r", Namespaces.NamespaceManager) != null)
                        {
                            run = node.SelectSingleNode(".//w:r", Namespaces.NamespaceManager).Clone() as XmlElement;
                            runProperties = FindPreviousParameter(paragraph, "rPr") as XmlElement;
                        }
                    }
                    else
                    {
                        paragraph = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    }

                    if (paragraphProperties != null)
                        paragraph.AppendChild(paragraphProperties.Clone());

                    paragraph.AppendChild(run);

                    if (runProperties != null)
                        run.AppendChild(runProperties.Clone());
                    run.AppendChild(wText);

                    // If the custom XML element wraps a paragraph inside another element (i.e. a table cell), replace that paragraph
                    if (node.FirstChild != null && node.FirstChild.Name != "w:p" && node.SelectSingleNode(".//w:p", Namespaces.NamespaceManager) != null)
                    {
                        // The placeholder wraps another element holding the paragraph, such as a
                        // table. That inner paragraph is swapped for the new one, and the
                        // placeholder is replaced by a copy of its first child, which unwraps it.
                        node.SelectSingleNode(".//w:p", Namespaces.NamespaceManager).ParentNode.ReplaceChild(paragraph,
                            node.SelectSingleNode(".//w:p", Namespaces.NamespaceManager));
                        node.ParentNode.ReplaceChild(node.FirstChild.Clone(), node);
                    }
                    else
                    {
                        node.ParentNode.ReplaceChild(paragraph, node);
                    }
                }
                else
                {
                    // Insert this node into the parent paragraph
                    paragraph = node.ParentNode as XmlElement;

                    // Clone the children of this node to its parent before the node to be replaced

                    foreach (XmlNode child in node.ChildNodes)
                    {
                        // Copies of the placeholder's children are kept in front of it, then the
                        // placeholder element itself is replaced by the new run.
                        paragraph.InsertBefore(child.Clone(), node);
                    }

                    paragraph.ReplaceChild(run, node);

                    if (runProperties != null)
                        run.AppendChild(runProperties.Clone());
                    run.AppendChild(wText);
                }

                // Line feeds are normalized to CRLF, e.g. "a\nb" becomes "a\r\nb", and an existing
                // "a\r\nb" passes through "a\r\r\nb" back to "a\r\nb". A lone \r is not treated as
                // a break.
                if (replaceWith.Contains("\n"))
                {
                    replaceWith = replaceWith.Replace("\n", "\r\n");
                    replaceWith = replaceWith.Replace("\r\r", "\r");
                }

                // Each CRLF starts a new paragraph. The current text gets the part before the
                // break, the paragraph is cloned, runs holding any w:t after the first are dropped
                // from the clone, and the clone's first w:t takes the rest. E.g. "a\r\nb\r\nc"
                // yields three paragraphs a, b and c.
                while (replaceWith.Contains("\r\n"))
                {
                    // Remaning line feed & get text after
                    wText.InnerText = replaceWith.Substring(0, replaceWith.IndexOf("\r\n"));

                    // Create new paragraph
                    var currParagraph = paragraph;

                    paragraph = paragraph.Clone() as XmlElement;
                    bool isFirst = true;
                    foreach (XmlNode wNode in paragraph.SelectNodes(".//w:t", Namespaces.NamespaceManager))
                    {
                        if (isFirst)
                        {
                            isFirst = false;
                            continue;
                        }

                        wNode.ParentNode.ParentNode.RemoveChild(wNode.ParentNode);
                    }

                    wText = paragraph.SelectSingleNode(".//w:t", Namespaces.NamespaceManager) as XmlElement;

                    currParagraph.ParentNode.InsertAfter(paragraph, currParagraph);
                    replaceWith = replaceWith.Substring(replaceWith.IndexOf("\r\n") + 2);
                }

                wText.InnerText = replaceWith;
            }
        }

        /// <summary>
        /// Puts a prepared XML node, such as a page break run, in place of a placeholder.
        /// </summary>
        public void Replace(XmlDocument docx, XmlNode node, string find, XmlNode replaceWith, string language, LanguageLookup languageLookup)
        {
            // Reports progress for each node insertion, e.g. every page break run.
            this.ReportProgress("\treplacing " + find);

            if (this.CancellationPending)
                return;

            string xmlTagTranslated = languageLookup.GetTranslation(find, language);

            if (xmlTagTranslated == null)
                return;

            if (replaceWith == null || replaceWith.ToString() == string.Empty)
            {
                this.RemoveNode(docx, node);
            }
            else
            {
                // Insert node as Xml, wrapped in a paragraph if the parent is not a paragraph
                if (node.ParentNode != null && node.ParentNode.Name != "w:p")
                {
                    // A run cannot sit directly in a body, cell or header, so outside a paragraph
                    // it is wrapped in a new w:p; inside a paragraph it replaces the placeholder
                    // as it is.
                    XmlElement para = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    para.AppendChild(replaceWith);
                    node.ParentNode.ReplaceChild(para, node);
                }
                else
                {
                    node.ParentNode.ReplaceChild(replaceWith, node);
                }
            }
        }

        /// <summary>
        /// Stores a bitmap as a media part, links it from the current part, and shows it in the
        /// placeholder at the placeholder's size with its aspect ratio kept.
        /// </summary>
        private void Replace(XmlDocument docx, XmlNode node, string find, System.Drawing.Bitmap bitmap, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex docUri)
        {
            if (this.CancellationPending)
                return;

            // A null bitmap, from a disabled option or an empty render result, removes the
            // placeholder.
            if (bitmap == null)
            {
                this.RemoveNode(docx, node);
            }
            else
            {
                // Store the Image Filename here to make sure you delete it at the end of this function regardless if the replacement failed
                FileInfo tempFile = null;

                try
                {
                    System.Drawing.Imaging.ImageFormat defaultImageFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                    if (!this.SaveFilesAsJPG)
                    {
                        defaultImageFormat = System.Drawing.Imaging.ImageFormat.Png;
                    }

                    // Read before RemoveCustomXmlProperties strips the attributes at the end of
                    // this method. SAVE_FORMAT on the tag wins, otherwise SaveFilesAsJPG picks
                    // JPEG or PNG.
                    System.Drawing.Imaging.ImageFormat imgFormat = this.GetImageFormatFromNode(node, language, languageLookup, defaultImageFormat);

                    // Save the bitmap to a temporary file
                    tempFile = new System.IO.FileInfo(System.IO.Path.GetTempFileName());

                    bitmap.Save(tempFile.FullName, imgFormat);

                    // Need to get the part created first
                    Uri uri = new Uri("/word/media/" + find + "_" + tempFile.Name.Replace(".tmp", string.Empty) // Need to remove the '.tmp' extention and just let the function determine the type by the image type
                        + "." + imgFormat.ToString().ToLower(), UriKind.Relative);
                    package.CreateNewPart(uri, "image/" + imgFormat.ToString().ToLower(), System.IO.File.ReadAllBytes(tempFile.FullName));

                    //Create the Image relationship
                    Uri partUri = PackUriHelper.GetRelativeUri(package.GetPackageUri(docUri), uri);
                    // Media part and relationship are created as for thumbnails, with the tag name
                    // as the part name prefix, e.g. MAIN_IMAGE_tmp1A2B.png.
                    string partId = package.CreateRelationship(docUri, partUri);
                    // A placeholder without a picture gets a default inline drawing of 2428875 by
                    // 2057400 EMUs, which is 255 by 216 pixels at 9525 EMUs per pixel. One that
                    // already holds a picture keeps its own drawing and size, and only its
                    // reference is rewritten.
                    if (node.InnerXml.IndexOf("r:embed=\"") < 0)
                    {
                        //Create new Image file

                        XmlElement parent;
                        XmlElement newImage = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                        newImage.InnerXml = "<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" ><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\">" +
                        "<wp:extent cx=\"2428875\" cy=\"2057400\" />" +
                        "<wp:effectExtent l=\"19050\" t=\"0\" r=\"1219\" b=\"0\" />" +
                        "<wp:docPr id=\"1\" name=\"Picture 0\" descr=\"imagePlaceHolder.bmp\" />" +
                        "<wp:cNvGraphicFramePr><a:graphicFrameLocks xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" noChangeAspect=\"1\" />" +
                        "</wp:cNvGraphicFramePr>" +
                        "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
                        "<a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
                        "<pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\">" +
                        "<pic:nvPicPr><pic:cNvPr id=\"0\" name=\"imagePlaceHolder.bmp\" />" +
                        "<pic:cNvPicPr /></pic:nvPicPr>" +
                        "<pic:blipFill>" +
                        "<a:blip r:embed=\"rId4\" cstate=\"print\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" />" +
                        "<a:stretch><a:fillRect /></a:stretch>" +
                        "</pic:blipFill>" +
                        "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\" /><a:ext cx=\"2428875\" cy=\"2057400\" /></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst /></a:prstGeom>" +
                        "</pic:spPr>" +
                        "</pic:pic>" +
                        "</a:graphicData>" +
                        "</a:graphic>" +
                        "</wp:inline>" +
                        "</w:drawing>";

                        // Inside a paragraph the drawing run goes straight into the placeholder;
                        // elsewhere it is wrapped in a new paragraph first.
                        if (node.ParentNode != null && node.ParentNode.Name == "w:p")
                        {
                            node.AppendChild(newImage);
                        }
                        else
                        {
                            parent = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            parent.AppendChild(newImage);
                            node.AppendChild(parent);
                        }
                    }

                    //Adjust Image size
                    XmlNode extent = node.SelectSingleNode(".//wp:extent", Namespaces.NamespaceManager);
                    if (extent != null)
                    {
                        // The first extent found sets the box, and the image is fitted into it
                        // with its aspect ratio kept. E.g. a 240 by 320 image in the default box:
                        // 0.75 is below 2428875 / 2057400, so the height stays 2057400 and the
                        // width becomes 1543050.
                        Size size = this.FitImageToSizeWhilePreservingAspectRatio(new Size(Convert.ToInt32(extent.Attributes["cx"].Value), Convert.ToInt32(extent.Attributes["cy"].Value)), bitmap.Size);

                        // Both wp:extent and a:ext get the fitted size, so the layout size and the
                        // picture transform agree.
                        extent = node.SelectSingleNode(".//wp:extent", Namespaces.NamespaceManager);
                        if (extent != null)
                        {
                            extent.Attributes["cx"].Value = size.Width.ToString();
                            extent.Attributes["cy"].Value = size.Height.ToString();
                        }
                        extent = node.SelectSingleNode(".//a:ext", Namespaces.NamespaceManager);
                        if (extent != null)
                        {
                            extent.Attributes["cx"].Value = size.Width.ToString();
                            extent.Attributes["cy"].Value = size.Height.ToString();
                        }
                    }

                    // Add the relationship to the InnerXML
                    int posAttrPos = 0;
                    // Every r:embed inside the node is pointed at the new relationship id. Each
                    // pass reassigns InnerXml, which rebuilds the node's children, so nodes
                    // selected earlier are not used after this loop.
                    while (node.InnerXml.IndexOf("r:embed=\"", posAttrPos) >= 0)
                    {
                        int posIndex = node.InnerXml.IndexOf("r:embed=\"", posAttrPos) + "r:embed=\"".Length;
                        posAttrPos = node.InnerXml.IndexOf("\"", posIndex + 1);

                        string firstpart = node.InnerXml.Substring(0, posIndex);
                        firstpart += partId;
                        firstpart += node.InnerXml.Substring(posAttrPos, node.InnerXml.Length - posAttrPos);

                        node.InnerXml = firstpart;
                    }

                    // Attributes are stripped before unwrapping, so no customXmlPr is copied to
                    // the parent. TransferCustodyToParents then moves the picture out and removes
                    // the placeholder.
                    this.RemoveCustomXmlProperties(docx, node);
                    this.TransferCustodyToParents(docx, node);
                }
                finally
                {
                    // Remove the temporary file
                    if (tempFile != null)
                        File.Delete(tempFile.FullName);
                }
            }
        }

        /// <summary>
        /// Keeps the fit width when the image is relatively wider than the fit box, else the fit
        /// height, and derives the other from the image ratio, so the result stays inside the box.
        /// E.g. fit 2428875 x 2057400 with a 320 x 240 image gives 2428875 x 1821656. A zero
        /// image height gives an infinite ratio.
        /// </summary>
        private Size FitImageToSizeWhilePreservingAspectRatio(Size fitSize, Size imageSize)
        {
            double fitWidth = System.Convert.ToDouble(fitSize.Width);
            double fitHeight = System.Convert.ToDouble(fitSize.Height);
            double ratio = (double)imageSize.Width / (double)imageSize.Height;

            if(ratio >= fitWidth / fitHeight)
                 fitHeight = fitWidth / ratio;
             else
                 fitWidth = ratio * fitHeight;

            // Both edges are truncated toward zero, so a fitted edge can be one unit short of the
            // exact value.
            return new Size((int)fitWidth, (int)fitHeight);
        }
        /// <summary>
        /// Replaces a custom XML element in Word 2007(Open XML) documents (.docx) with tables.
        /// </summary>
        /// <param name="docx">The document part being processed.</param>
        /// <param name="node">The custom XML node to replace.</param>
        /// <param name="find">Text to find in .docx file</param>
        /// <param name="replacementTables">List of rows and columns repsentations of the data to place within the docx.</param>
        public int Replace(XmlDocument docx, XmlNode node, string find, List<DataTable> replacementTables, bool showHeader, bool insertAsXMLNode, bool drawBorder, bool removeRowIfSecondColumnIsEmpty, bool distributeColumnsEvenly, string language, LanguageLookup languageLookup, List<string> entriesToRemove)
        {
            // count limits the spacer paragraphs to one fewer than the tables, reduced further by
            // tables skipped for having no rows.
            int count = replacementTables.Count - 1;
            int tableCount = 0;
            int rowCount = 0;
            // Grid width for the two default columns; it is overwritten when columns are spread
            // evenly.
            string imageInfoLength = SIZE_OF_TABLE_CELL;

            foreach (DataTable table in replacementTables)
            {
                int markerIndexColumn = -1;
                int categoryIndexColumn = -1;

                if (table.Rows.Count <= 0)
                {
                    count--;
                    continue;
                }

                // Remove table coloumns with only empty strings in it
                List<DataColumn> columnsToDelete = new List<DataColumn>();
                List<DataRow> rowsToDelete = new List<DataRow>();
                // One pass finds columns whose cells are all empty and rows where any cell equals
                // a removal entry. E.g. an entry holding the translated emissivity caption drops
                // the row whose Name cell carries it.
                foreach (DataColumn column in table.Columns)
                {
                    bool removeColumn = true;
                    foreach (DataRow row in table.Rows)
                    {
                        if (row[column] == null || row[column].ToString().Length <= 0)
                            continue;

                        removeColumn = false;
                        if (entriesToRemove != null)
                        {
                            foreach (string entry in entriesToRemove)
                            {
                                if (row[column].ToString() == entry)
                                {
                                    rowsToDelete.Add(row);
                                }
                            }
                        }
                    }
                    
                    if(removeColumn)
                        columnsToDelete.Add(column);
                }

                while (columnsToDelete.Count > 0)
                {
                    table.Columns.Remove(columnsToDelete[0]);
                    columnsToDelete.RemoveAt(0);

                }

                while (rowsToDelete.Count > 0)
                {
                    table.Rows.Remove(rowsToDelete[0]);
                    rowsToDelete.RemoveAt(0);
                }

                // Do not export tables without rows
                if (table.Rows.Count == 0)
                {
                    // A table emptied by these removals is skipped and adds nothing to the
                    // document.
                    continue;
                }

                // Info tables drop rows whose only values sit in Name, MarkerIndex or
                // CategoryIndex, e.g. a name with no reading.
                if (find == "IMAGE_INFO_COMPARE_TABLE" || find == "IMAGE_INFO_TABLE")
                {
                    // Remove the rows that only hold values in the name and index columns,
                    // else users will see extra empty rows in the table
                    List<DataRow> rows = new List<DataRow>();
                    foreach (DataRow row in table.Rows)
                    {
                        bool removeRow = true;
                        foreach (DataColumn column in table.Columns)
                        {                            
                            if (column.ColumnName == "Name" || column.ColumnName == "MarkerIndex" || column.ColumnName == "CategoryIndex")
                            {
                                continue;
                            }

                            if (row[column] == null || row[column].ToString().Length <= 0)
                            {
                                continue;
                            }

                            removeRow = false;
                            break;
                        }

                        if (removeRow)
                            rows.Add(row);
                    }

                    while (rows.Count > 0)
                    {
                        table.Rows.Remove(rows[0]);
                        rows.RemoveAt(0);
                    }
                }

                if (find == "IMAGE_MARKER_TABLE" && table.Columns.Count == 2)
                {
                    continue;   // We don't want to show a Marker table without markers
                }

                // Find the index columns and count the columns to show
                int columnCount = 0;
                // MarkerIndex and CategoryIndex drive merging and are never shown; columnCount
                // counts only the visible columns.
                for (int j = 0; j < table.Columns.Count; j++)
                {
                    if (table.Columns[j].ColumnName == "MarkerIndex")
                    {
                        markerIndexColumn = j;
                        continue;
                    }
                    else if (table.Columns[j].ColumnName == "CategoryIndex")
                    {
                        categoryIndexColumn = j;
                        continue;
                    }
                    columnCount++;
                }
                // Rows are counted before CreateTableRow, so rows it leaves out for an empty
                // second cell are still included.
                rowCount += table.Rows.Count;
                //Create a new Table
                XmlElement tableData = docx.CreateElement("w", "tbl", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                //Create <w:tblPr> (can be kept empty)
                XmlElement tableProperties = docx.CreateElement("w", "tblPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                XmlElement tableStyle = docx.CreateElement("w", "tblStyle", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                tableStyle.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "TableGrid");
                tableProperties.AppendChild(tableStyle);

                XmlElement tableWidthProperties = docx.CreateElement("w", "tblW", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                tableWidthProperties.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                tableWidthProperties.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");
                tableProperties.AppendChild(tableWidthProperties);

                // sz 4 is half a point in eighths of a point, applied to all outer and inner
                // edges.
                if (drawBorder)
                {
                    XmlElement tableBorders = docx.CreateElement("w", "tblBorders", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement topBorder = docx.CreateElement("w", "top", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    topBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    topBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "4");
                    topBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    topBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");

                    XmlElement leftBorder = docx.CreateElement("w", "left", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    leftBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    leftBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "4");
                    leftBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    leftBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");

                    XmlElement bottomBorder = docx.CreateElement("w", "bottom", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    bottomBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    bottomBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "4");
                    bottomBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    bottomBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");

                    XmlElement rightBorder = docx.CreateElement("w", "right", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    rightBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    rightBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "4");
                    rightBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    rightBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");

                    XmlElement insideHBorder = docx.CreateElement("w", "insideH", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    insideHBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    insideHBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "4");
                    insideHBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    insideHBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");

                    XmlElement inSideVBorder = docx.CreateElement("w", "insideV", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    inSideVBorder.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "single");
                    inSideVBorder.SetAttribute("sz", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "4");
                    inSideVBorder.SetAttribute("space", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "0");
                    inSideVBorder.SetAttribute("color", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");

                    tableBorders.AppendChild(topBorder);
                    tableBorders.AppendChild(leftBorder);
                    tableBorders.AppendChild(bottomBorder);
                    tableBorders.AppendChild(rightBorder);
                    tableBorders.AppendChild(insideHBorder);
                    tableBorders.AppendChild(inSideVBorder);

                    tableProperties.AppendChild(tableBorders);
                }

                // Two column tables and evenly distributed tables get a fixed layout
                if (table.Columns.Count == 2 || distributeColumnsEvenly)
                {
                    // Fixed layout makes Word keep the given column widths instead of resizing
                    // columns to their content.
                    XmlElement tableLayout = docx.CreateElement("w", "tblLayout", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    tableLayout.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "fixed");
                    tableProperties.AppendChild(tableLayout);
                }
                XmlElement tableLook = docx.CreateElement("w", "tblLook", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                tableLook.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "04A0");
                tableProperties.AppendChild(tableLook);
                tableData.AppendChild(tableProperties);

                //Create <w:tblGrid> - necessary!
                XmlElement tableGrid = docx.CreateElement("w", "tblGrid", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                XmlElement gridCol = docx.CreateElement("w", "gridCol", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                if (distributeColumnsEvenly)
                {
                    try
                    {
                        // Printable width split over the visible columns, e.g. 9360 / 3 = 3120.
                        // Zero visible columns throws DivideByZeroException, and the catch falls
                        // back to 4600.
                        imageInfoLength = System.Convert.ToString((pageWidth - rightMargin - leftMargin) / columnCount);
                    }
                    catch
                    {
                        imageInfoLength = SIZE_OF_TABLE_CELL;
                    }
                    finally
                    {
                        if (string.IsNullOrEmpty(imageInfoLength))
                            imageInfoLength = SIZE_OF_TABLE_CELL;
                    }

                    //Create <w:gridCol> - necessary - one for each column in the table!
                    for (int i = 0; i < columnCount; i++)
                    {
                        gridCol = docx.CreateElement("w", "gridCol", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        gridCol.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", imageInfoLength);
                        tableGrid.AppendChild(gridCol);
                    }
                }
                else
                {
                    // Tables that are not spread evenly get two grid columns of the default width,
                    // whatever their column count.
                    gridCol = docx.CreateElement("w", "gridCol", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    gridCol.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", imageInfoLength);
                    XmlElement gridCol2 = docx.CreateElement("w", "gridCol", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    gridCol2.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", imageInfoLength);

                    tableGrid.AppendChild(gridCol);
                    tableGrid.AppendChild(gridCol2);
                }

                tableData.AppendChild(tableGrid);
                //Create <w:tr> - insert a row
                //No header: Only write the child nodes
                List<object> rowElements = new List<object>();
                List<bool> rowsToShade = new List<bool>();
                List<int> columnsToSpan = new List<int>();

                int annotationColumn = -1;
                int descriptionColumn = -1;
                //Set table headers if any
                if (showHeader)
                {
                    // Header captions skip the index columns. ANNOTATION's caption spans two grid
                    // columns and DESCRIPTION's gets span 0, which CreateTableRow skips, so one
                    // header cell covers both.
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        if (markerIndexColumn == i || categoryIndexColumn == i)
                            continue;

                        if (table.Columns[i].ColumnName == "ANNOTATION")
                            annotationColumn = i;

                        if (table.Columns[i].ColumnName == "DESCRIPTION")
                            descriptionColumn = i;

                        rowElements.Add(table.Columns[i].Caption);

                        if (i == annotationColumn)
                            columnsToSpan.Add(2);
                        else if (i == descriptionColumn)
                            columnsToSpan.Add(0);
                        else
                            columnsToSpan.Add(1);
                    }

                    if (rowElements.Count > 0)
                    {
                        XmlElement row = this.CreateTableRow(docx, node, rowElements.ToArray(), showHeader, !showHeader, insertAsXMLNode, false/*removeRow*/, distributeColumnsEvenly, null, columnsToSpan.ToArray(), imageInfoLength);
                        if (row != null)
                            tableData.AppendChild(row);
                    }
                }

                // These hold the MarkerIndex and CategoryIndex of the previous row; -1 means no
                // group is open.
                int shadingIndexMarker = -1;
                int shadingIndexCategory = -1;

                foreach (DataRow tableRow in table.Rows)
                {
                    rowElements = new List<object>();
                    rowsToShade = new List<bool>();
                    bool shadingMarker = false;
                    bool shadingCategory = false;

                    // Consecutive rows with the same MarkerIndex continue a vertical merge in
                    // their ordinary cells, e.g. indexes 1, 1, 2 give restart, continue, restart.
                    // A new marker also resets the category group.
                    if (markerIndexColumn != -1)
                    {
                        if (shadingIndexMarker == -1)
                        {
                            shadingIndexMarker = System.Convert.ToInt32(tableRow[markerIndexColumn]);
                        }
                        else
                        {
                            if (shadingIndexMarker == System.Convert.ToUInt32(tableRow[markerIndexColumn]))
                            {
                                shadingMarker = true;
                            }
                            else
                            {
                                shadingMarker = false;
                                shadingIndexMarker = System.Convert.ToInt32(tableRow[markerIndexColumn]);
                                shadingIndexCategory = -1;
                            }
                        }
                    }

                    // DESCRIPTION cells merge while CategoryIndex repeats, a null CategoryIndex
                    // closes the group, and ANNOTATION cells never merge.
                    if (categoryIndexColumn != -1)
                    {
                        if (tableRow.IsNull(categoryIndexColumn) == false)
                        {
                            if (shadingIndexCategory == -1)
                            {
                                shadingIndexCategory = System.Convert.ToInt32(tableRow[categoryIndexColumn]);
                            }
                            else if (shadingIndexCategory == System.Convert.ToUInt32(tableRow[categoryIndexColumn]))
                            {
                                shadingCategory = true;
                            }
                            else
                            {
                                shadingCategory = false;
                                shadingIndexCategory = System.Convert.ToInt32(tableRow[categoryIndexColumn]);
                            }
                        }
                        else
                        {
                            shadingIndexCategory = -1;
                        }
                    }

                    for (int i = 0; i < tableRow.ItemArray.Length; i++)
                    {
                        if (markerIndexColumn == i || categoryIndexColumn == i)
                            continue;

                        if (i != descriptionColumn && i != annotationColumn)
                        {
                            if (shadingMarker)
                                rowsToShade.Add(true);
                            else
                                rowsToShade.Add(false);
                        }
                        else if (i == descriptionColumn)
                        {
                            if (shadingCategory)
                                rowsToShade.Add(true);
                            else
                                rowsToShade.Add(false);
                        }
                        else
                        {
                            rowsToShade.Add(false);
                        }

                        rowElements.Add(tableRow[i]);
                    }

                    if (rowElements.Count > 0)
                    {
                        // Body rows are never shaded as a whole; their first cell is shaded only
                        // in tables without a header, and the merge flags travel in the
                        // cellsToMergeVertically argument.
                        XmlElement row = this.CreateTableRow(docx, node, rowElements.ToArray(), false, !showHeader, insertAsXMLNode, removeRowIfSecondColumnIsEmpty, distributeColumnsEvenly, rowsToShade.ToArray(), null, imageInfoLength);
                        if (row != null)
                            tableData.AppendChild(row);
                    }
                }

                if (rowElements.Count == 2)
                {
                    XmlElement tableLayout = docx.CreateElement("w", "tblLayout", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    tableLayout.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "fixed");
                    tableProperties.AppendChild(tableLayout);
                }

                tableCount++;

                // Insert the table in the doc; tables must not be nested in paragraphs
                node.ParentNode.InsertAfter(tableData, node);
                // Each table goes right after the placeholder, so with several tables the last one
                // in the list ends up first. If the placeholder sits in a paragraph, the table
                // moves after that paragraph, since a table cannot be nested inside a w:p.
                if (tableData.ParentNode != null && tableData.ParentNode.Name == "w:p")
                {
                    tableData.ParentNode.ParentNode.InsertAfter(tableData, tableData.ParentNode);
                }

                // A spacer paragraph goes after every table but the first, separating it from the
                // table inserted before it.
                if (tableCount > 1 && count > 0)
                {
                    XmlElement paraSpacer = docx.CreateElement("w", 
                        "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement runSpacer = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement tSpacer = docx.CreateElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    tSpacer.InnerText = string.Empty;                    
                    runSpacer.AppendChild(tSpacer);
                    paraSpacer.AppendChild(runSpacer);

                    tableData.ParentNode.InsertAfter(paraSpacer, tableData);

                    count--;
                }

                tableCount++;
            }

            // With at least one table the placeholder is unwrapped, otherwise it is removed, so an
            // empty list leaves no trace.
            if (tableCount > 0)
            {
                TransferCustodyToParents(docx, node);
            }
            else
            {
                RemoveNode(docx, node);
            }

            return rowCount;
        }

        /// <summary>
        /// Replaces all custom XML elements tagged with <paramref name="find"/> with the (translated) replacement text,
        /// or removes them if the condition is not met or the replacement text is empty.
        /// </summary>
        /// <param name="find"></param>
        /// <param name="replaceWith"></param>
        /// <param name="translateReplace"></param>
        private void Replace(string language, LanguageLookup languageLookup, string find, string replaceWith, bool translateReplace, bool conditional, XmlDocument docx, XmlNode rootNode)
        {
            if (this.CancellationPending)
                return;

            // With translateReplace false, replaceWith is literal text, as for header, footer and
            // summary text.
            string replaceFilterString = replaceWith;
            if (translateReplace)
                replaceFilterString = languageLookup.GetTranslation(replaceWith, language);

            string replaceWithInDocTemplate = languageLookup.GetTranslation(find, language);
            if (replaceWithInDocTemplate != null)
            {
                foreach (XmlNode node in rootNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, replaceWithInDocTemplate), Namespaces.NamespaceManager))
                {
                    // conditional false removes every element of the tag even when there is text.
                    if (conditional && !(string.IsNullOrEmpty(replaceFilterString)))
                        this.Replace(docx, node, find, replaceFilterString, language, languageLookup);
                    else
                        this.RemoveNode(docx, node);
                }
            }
        }

        /// <summary>
        /// Adds a centered image behind the text of header parts, sized to fit a square box.
        /// </summary>
        private void ReplaceWaterMark(XmlDocument docx, XmlNode node, string find, System.Drawing.Bitmap bitmap, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex docUri)
        {
            if (this.CancellationPending)
                return;

            // Watermarks are added only to header parts; footers and the main document return
            // here.
            if (docUri != PackageHelper.Contextex.DefaultHeader &&  docUri != PackageHelper.Contextex.FirstPageHeader && docUri != PackageHelper.Contextex.EvenPageHeader)
                return;

            if (bitmap == null)
            {
                return;
            }
            else
            {
                System.IO.FileInfo tempFile = null;

                try
                {
                    // Fitted into a 467 by 467 box, whose values are used below as points in the
                    // shape style; e.g. a 640 by 480 image gives 467 by 350.
                    Size reSize = this.FitImageToSizeWhilePreservingAspectRatio(new Size(467, 467), bitmap.Size);

                    float widthRatio = (float)reSize.Width / (float)bitmap.Width;

                    float heightRatio = (float)reSize.Height / (float)bitmap.Height;

                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        g.ScaleTransform(widthRatio, heightRatio);
                    }

                    // Save the watermark as a png to a temporary file
                    tempFile = new System.IO.FileInfo(System.IO.Path.GetTempFileName());

                    // Watermarks are always PNG, and their media part name has no tag prefix.
                    System.Drawing.Imaging.ImageFormat imgFormat = System.Drawing.Imaging.ImageFormat.Png;
                    bitmap.Save(tempFile.FullName, imgFormat);

                    // Need to get the part created first
                    Uri uri = new Uri("/word/media/" + tempFile.Name.Replace(".tmp", string.Empty) + "." //Need to remove the '.tmp' extention and just let the function determine the type by the image type
                        + imgFormat.ToString().ToLower(), UriKind.Relative);
                    package.CreateNewPart(uri, "image/" + imgFormat.ToString().ToLower(), System.IO.File.ReadAllBytes(tempFile.FullName));

                    //Create the Image relationship from the .rels file
                    Uri partUri = PackUriHelper.GetRelativeUri(package.GetPackageUri(docUri), uri);
                    string partId = package.CreateRelationship(docUri, partUri);
                    
                    XmlElement newImage = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement newParagraph = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    // The picture goes in a new paragraph at the end of the header root; if the
                    // part has no w:hdr nothing is inserted.
                    XmlNode root = docx.SelectSingleNode(".//w:hdr", Namespaces.NamespaceManager);
                    if (root == null)
                    {
                        return;
                    }

                    // The paragraph and run are attached before InnerXml is set, so the w, v, o
                    // and r prefixes in the markup resolve against namespaces in scope on the
                    // header root.
                    root.AppendChild(newParagraph);
                    newParagraph.AppendChild(newImage);

                    // A VML shape sized in points from the fitted size, centered horizontally and
                    // vertically on the margins, with allowincell off, that refers to the new
                    // image through r:id.
                    newImage.InnerXml = "<w:pict><v:shape style=\"position:absolute;margin-left:0;margin-top:0;width:" + reSize.Width + "pt;height:" + reSize.Height 
                        + "pt;z-index:-251656192;mso-position-horizontal:center;mso-position-horizontal-relative:margin;mso-position-vertical:center;mso-position-vertical-relative:margin\" o:allowincell=\"f\">" +
                        "<v:imagedata r:id=\"" + partId + "\" o:title=\"imagePlaceHolder\" /></v:shape></w:pict>";

                    // node is the part's root here, so every customXmlPr in the header is removed.
                    this.RemoveCustomXmlProperties(docx, node);
                }
                finally
                {
                    // Remove the temporary file
                    if (tempFile != null)
                        File.Delete(tempFile.FullName);
                }
            }

        }

        /// <summary>
        /// Builds one w:tr from cell values, either as raw cell XML or as formatted text cells with
        /// widths, merges, shading and alignment.
        /// </summary>
        private XmlElement CreateTableRow(XmlDocument docx, XmlNode node, object[] row, bool shadeWholeRow, bool shadeFirstCell, bool insertAsXMLNode, bool removeRowIfSecondColumnIsEmpty, bool distributeEvenly, bool[] cellsToMergeVertically, int[] cellsToMergeHorizontally, string columnWidth)
        {
            // The merge arrays are used only when they have exactly one entry per cell; otherwise
            // they are ignored.
            bool isVerticalMerge = false;
            if (cellsToMergeVertically != null && cellsToMergeVertically.Length == row.Length)
                isVerticalMerge = true;

            bool isHorizontalMerge = false;
            if (cellsToMergeHorizontally != null && cellsToMergeHorizontally.Length == row.Length)
                isHorizontalMerge = true;

            // Only the first cell is shaded through this flag, which is cleared after the first
            // cell built in text mode.
            bool shouldShadeRow = shadeFirstCell;

            XmlElement xmlRow = null;
            if (row.Length > 0)
            {
                if (row.Length == 2)
                {
                    // With removeRowIfSecondColumnIsEmpty, a two-cell row whose second value is
                    // empty yields null, and the caller adds no row.
                    if (removeRowIfSecondColumnIsEmpty && string.IsNullOrEmpty(row[1].ToString()))
                    {
                        return xmlRow;
                    }
                }

                //Create the <w:tr>
                xmlRow = docx.CreateElement("w", "tr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                for (int i = 0; i < row.Length; i++)
                {
                    object cell = row[i];

                    bool isMergeCell = false;
                    if (isVerticalMerge && cellsToMergeVertically[i])
                        isMergeCell = cellsToMergeVertically[i];

                    //Create the <w:p>
                    XmlElement paragraph = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    // Formatting comes from the placeholder: the previous sibling's pPr or rPr if
                    // there is one, otherwise the first one inside it, cloned for each cell.
                    XmlElement paragraphProperties = FindPreviousParameter(node, "pPr") as XmlElement;
                    if (paragraphProperties != null)
                        paragraphProperties = paragraphProperties.Clone() as XmlElement;

                    //Create the <w:r>
                    XmlElement run = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlNode runProperties = FindPreviousParameter(node, "rPr");
                    if (runProperties != null)
                        runProperties = runProperties.Clone() as XmlElement;

                    // Create the <w:t>
                    XmlElement wTextInput = docx.CreateElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                    //Create the <w:tc> and its properties
                    XmlElement xmlCell = docx.CreateElement("w", "tc", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement cellProperties = docx.CreateElement("w", "tcPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement cellWidth = docx.CreateElement("w", "tcW", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement cellVerticalMerge = docx.CreateElement("w", "vMerge", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    XmlElement cellGridSpan = docx.CreateElement("w", "gridSpan", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                    // XML mode puts a string cell in as the w:tc content, and a non-string or
                    // empty cell gets an empty paragraph. Shading, widths and merges are not
                    // applied in this mode.
                    if (insertAsXMLNode)
                    {
                        if ((cell as string) != null && (cell as string).Length > 0)
                            xmlCell.InnerXml = cell.ToString();
                        else
                        {
                            wTextInput.InnerText = string.Empty;
                            run.AppendChild(wTextInput);
                            paragraph.AppendChild(run);
                            xmlCell.AppendChild(paragraph);
                        }

                        xmlRow.AppendChild(xmlCell);
                    }
                    else
                    {
                        if (paragraphProperties == null)
                            paragraphProperties = docx.CreateElement("w", "pPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                        if (runProperties == null)
                            runProperties = docx.CreateElement("w", "rPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

                        if (isHorizontalMerge)
                        {
                            // A span of 0 or less skips the cell entirely; a span above 1 sets
                            // gridSpan.
                            if (cellsToMergeHorizontally[i] <= 0)
                            {
                                continue;
                            }
                            else if (cellsToMergeHorizontally[i] > 1)
                            {
                                cellGridSpan.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", cellsToMergeHorizontally[i].ToString());
                                cellProperties.AppendChild(cellGridSpan);
                            }
                        }

                        // Build the Cell Width and Type
                        cellWidth.SetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", columnWidth);
                        // Fixed dxa widths for rows of up to two cells or evenly spread tables,
                        // auto for wider tables.
                        if (row.Length <= 2 || distributeEvenly)
                        {
                            // The width type is dxa, in 1/20 of a point
                            cellWidth.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "dxa");
                        }
                        else
                        {
                            cellWidth.SetAttribute("type", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "auto");
                        }

                        cellProperties.AppendChild(cellWidth);

                        // vMerge is always written: with val restart it opens a merge group,
                        // without val it continues the group above.
                        if (!isMergeCell)
                            cellVerticalMerge.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "restart");

                        cellProperties.AppendChild(cellVerticalMerge);

                        //Shade this row header with a light gray
                        if (shadeWholeRow || shouldShadeRow)
                        {
                            XmlElement cellShading = docx.CreateElement("w", "shd", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            cellShading.SetAttribute("fill", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "A6A6A6");
                            cellShading.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "clear");
                            
                            cellProperties.AppendChild(cellShading);
                        }

                        xmlCell.AppendChild(cellProperties);

                        // Any keepNext copied from the template is dropped and added back only
                        // with KeepTablesTogether, so that setting alone decides whether rows keep
                        // with the next.
                        XmlElement paragraphProperty = paragraphProperties.SelectSingleNode(".//w:keepNext", Namespaces.NamespaceManager) as XmlElement;
                        if(paragraphProperty != null)
                            paragraphProperties.RemoveChild(paragraphProperty);

                        if (reportSettings.GetBool("KeepTablesTogether"))
                        {
                            paragraphProperty = docx.CreateElement("w", "keepNext", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                            paragraphProperties.AppendChild(paragraphProperty);
                        }

                        // Alignment is always set: left for the shaded first cell, centered for
                        // the rest.
                        paragraphProperty = paragraphProperties.SelectSingleNode(".//w:jc", Namespaces.NamespaceManager) as XmlElement;
                        if(paragraphProperty != null)
                            paragraphProperties.RemoveChild(paragraphProperty);

                        paragraphProperty = docx.CreateElement("w", "jc", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                        if (shouldShadeRow)
                        {
                            paragraphProperty.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "left");
                        }
                        else
                        {
                            paragraphProperty.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "center");
                        }

                        paragraphProperties.AppendChild(paragraphProperty);
                        paragraph.AppendChild(paragraphProperties);

                        shouldShadeRow = false;

                        // Non-string cells such as numbers go through Convert.ToString, which
                        // formats with the current thread culture, i.e. the template language set
                        // in ProcessDocument.
                        string value = cell as string;

                        if (string.IsNullOrEmpty(value))
                        {
                            try
                            {
                                value = Convert.ToString(cell);
                            }
                            catch
                            {
                                value = string.Empty;
                            }
                        }

                        // A space before the degree sign is removed, e.g. "25.3 °C" becomes
                        // "25.3°C".
                        value = value.Replace(" °", "°");

                        // Add the text and formatting
                        run.AppendChild(wTextInput);
                        paragraph.AppendChild(run);
                        // Each line feed gives a separate paragraph in the cell. The same
                        // paragraph is cloned per line with its text reset, and carriage returns
                        // are dropped.
                        string[] splitValues = value.Split("\n".ToCharArray(), StringSplitOptions.None);

                        foreach (string splitValue in splitValues)
                        {
                            wTextInput.InnerText = splitValue.Replace("\r", string.Empty);
                            xmlCell.AppendChild(paragraph.Clone());
                        }
                        xmlRow.AppendChild(xmlCell);
                    }
                }
            }

            return xmlRow;
        }

        /// <summary>
        /// Fills all elements of one tag inside a block with a single engine string for the given
        /// image.
        /// </summary>
        private string SendAndReplaceCustomXMLTag(XmlDocument docx, string language, LanguageLookup languageLookup, IsiImage is2File, XmlNode repeatingNode, string xmlTag)
        {
            string replaceWith = null;

            if (this.CancellationPending)
                return replaceWith;

            string xmlTagTranslated = languageLookup.GetTranslation(xmlTag, language);

            if (xmlTagTranslated == null)
                return replaceWith;

            Dictionary<string, object> request;
            // Nothing is requested when the block has no such element; otherwise one request
            // serves every matching element.
            XmlNodeList nodes = repeatingNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            if (nodes.Count <= 0)
                return replaceWith;

            request = this.RequestStart(xmlTag, language, is2File);
            replaceWith = this.RequestSendString(request);

            // An image without a name falls back to the translated VISIBLE_LIGHT_IMAGE caption.
            if (xmlTag == "IMAGE_NAME" && string.IsNullOrEmpty(replaceWith))
            {
                replaceWith = languageLookup.GetTranslation("VISIBLE_LIGHT_IMAGE", language);

                if (replaceWith == null)
                    return null;
            }

            foreach (XmlNode node in nodes)
            {
                this.Replace(docx, node, xmlTag, replaceWith, language, languageLookup);
            }

            // Returns the text used, or null when no element was found, the tag has no
            // translation, or cancellation is pending.
            return replaceWith;
        }

        /// <summary>
        /// Like SendAndReplaceCustomXMLTag, but for temperature values whose units can differ per
        /// element.
        /// </summary>
        private void SendAndReplaceCustomXMLTagWithUnits(XmlDocument docx, string language, LanguageLookup languageLookup, IsiImage is2File, XmlNode repeatingNode, string xmlTag)
        {
            if (this.CancellationPending)
                return;

            string xmlTagTranslated = languageLookup.GetTranslation(xmlTag, language);

            if (xmlTagTranslated == null)
                return;

            Dictionary<string, object> request;
            XmlNodeList nodes = repeatingNode.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager);
            if (nodes.Count <= 0)
                return;

            // Each element gets its own request because each can name its own UNITS.
            foreach (XmlNode node in nodes)
            {
                request = this.RequestStart(xmlTag, language, is2File);
                request.Add("UNITS", this.GetTempUnitFromNodeOrDefaultProperty(node, language, languageLookup));
                this.Replace(docx, node, xmlTag, this.RequestSendString(request), language, languageLookup);
            }
        }

        /// <summary>
        /// Copies display options from the placeholder's attributes into a request, filling gaps
        /// with report settings.
        /// </summary>
        private void SetImageDisplaySettings(string language, LanguageLookup languageLookup, XmlNode node, Dictionary<string, object> request)
        {
            // SHOW_COLOR_BAR from the tag wins, otherwise IncImagePalette applies; PALETTE is sent
            // only when the tag names one.
            if (!this.SetCustomAttrib(node, "SHOW_COLOR_BAR", request, language, languageLookup))
            {
                request.Add("SHOW_COLOR_BAR", this.reportSettings.GetBool("IncImagePalette"));
            }

            this.SetCustomAttrib(node, "PALETTE", request, language, languageLookup);
            request.Add("UNITS", this.GetTempUnitFromNodeOrDefaultProperty(node, language, languageLookup));

            // A display setting already in the request, as the visible-light case sets it, is
            // kept. Otherwise the tag's value is used, else VIEW_SETTINGS or MATCH_INFRARED_SIZE
            // depending on UseViewStateMainImage.
            if (!request.ContainsKey("IMAGE_DISPLAY_SETTING"))
            {
                string imageDisplaySetting = this.GetCustomAttrib(node, "IMAGE_DISPLAY_SETTING", language, languageLookup);
                if (string.IsNullOrEmpty(imageDisplaySetting))
                {
                    if (reportSettings.GetBool("UseViewStateMainImage"))
                    {
                        imageDisplaySetting = "VIEW_SETTINGS";
                    }
                    else
                    {
                        imageDisplaySetting = "MATCH_INFRARED_SIZE";
                    }
                }
                request.Add("IMAGE_DISPLAY_SETTING", imageDisplaySetting);
            }

            // Convert the blend percentage to the rendering engine's 0-32 scale
            int value;
            try
            {
                // A missing attribute gives an empty string, which Convert.ToInt32 rejects, so no
                // BLEND_PERCENT is sent.
                value = Convert.ToInt32(
                    this.GetCustomAttrib(node, "BLEND_PERCENT", language, languageLookup));

                // The scale is inverted: 0 percent gives 32, 25 gives 32 - 8 = 24, and 100 gives
                // 0.
                value = 32 - (int)(((float)value / 100.0) * 32.0);
                request.Add("BLEND_PERCENT", value);
            }
            catch
            {
            }

            // The placeholder's extent, in pixels, is sent as size when there is one.
            Size? size = this.GetImageSizeFromNode(node);
            if (size != null)
            {
                request.Add("size", (Size)size);
            }
        }
        #endregion

        #region Private Helper Functions
        /// <summary>
        /// Function to allow us to recurs up the Xml Tree to find things like the preceeding Paragraph Property from the current node (current node 
        /// most likely being the current table).
        /// </summary>
        /// <param name="node"></param>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        private XmlNode FindPreviousParameter(XmlNode node, string parameterName)
        {
            // A w:pPr or w:rPr directly under the previous sibling takes priority; otherwise the
            // first one anywhere inside the node is used, or null.
            XmlNode rvalue = null;

            //Get the <w:?Pr> where ? is the parameter name
            if (node.PreviousSibling != null && node.PreviousSibling.SelectSingleNode("w:" + parameterName, Namespaces.NamespaceManager) != null)
            {
                // Get the previous sibling paragraph properties if it exists it takes priority
                rvalue = node.PreviousSibling.SelectSingleNode("w:" + parameterName, Namespaces.NamespaceManager);
            }

            if (rvalue == null)
            {
                // Check if the first node is the paragraph property to provide
                rvalue = node.SelectSingleNode(".//w:" + parameterName, Namespaces.NamespaceManager);
            }

            return rvalue;
        }

        private Size? GetImageSizeFromNode(XmlNode node)
        {
            XmlNode nodeExtents = node.SelectSingleNode(".//wp:extent", Namespaces.NamespaceManager);
            if (nodeExtents != null)
            {
                try
                {
                    string width = nodeExtents.Attributes["cx"].Value;
                    string height = nodeExtents.Attributes["cy"].Value;

                    // Convert the extents from EMUs to pixels
                    int widthValue = Convert.ToInt32(width) / 9525;
                    // Both divisions truncate, e.g. a 2428875 by 2057400 extent gives 255 by 216
                    // pixels; bad or missing cx or cy values give null.
                    int heightValue = Convert.ToInt32(height) / 9525;

                    return new Size(widthValue, heightValue);
                }
                catch
                {
                }
            }

            return null;
        }

        private ChartTypes? GetChartType(XmlNode node, string language, LanguageLookup languageLookup)
        {
            ChartTypes? defaultValue = null;

            string graphType;
            // A missing attribute comes back as an empty string, which matches no case, so missing
            // and unknown values both give null. Values are compared as literal keys, not
            // translated.
            if ((graphType = this.GetCustomAttrib(node, "PROFILE_TYPE", language, languageLookup)) != null)
            {
                switch (graphType)
                {
                    case "LINE":
                        defaultValue = ChartTypes.LINE;
                        break;
                    case "SURFACE":
                        defaultValue = ChartTypes.SURFACE;
                        break;
                    case "X_PROFILE_TAG":
                        defaultValue = ChartTypes.X_PROFILE;
                        break;
                    case "Y_PROFILE_TAG":
                        defaultValue = ChartTypes.Y_PROFILE;
                        break;
                    case "HISTOGRAM":
                        defaultValue = ChartTypes.HISTOGRAM;
                        break;
                }
            }

            return defaultValue;
        }

        private TemperatureUnit GetTempUnitFromNodeOrDefaultProperty(XmlNode node, string language, LanguageLookup languageLookup)
        {
            TemperatureUnit defaultValue = this.defaultTempUnit;

            string tempUnit;
            // UNITS values are compared as literal keys; anything else keeps DefaultTempUnit.
            if ((tempUnit = this.GetCustomAttrib(node, "UNITS", language, languageLookup)) != null)
            {
                switch (tempUnit)
                {
                    case "CELSIUS":
                        defaultValue = TemperatureUnit.Celsius;
                        break;
                    case "FAHRENHEIT":
                        defaultValue = TemperatureUnit.Fahrenheit;
                        break;
                    case "KELVIN":
                        defaultValue = TemperatureUnit.Kelvin;
                        break;
                }
            }

            return defaultValue;
        }

        private ImageFormat GetImageFormatFromNode(XmlNode node, string language, LanguageLookup languageLookup, ImageFormat defaultImageFormat)
        {
            ImageFormat defaultValue = ImageFormat.Jpeg;

            string imageFormat;
            // Only PNG and JPG are recognized; any other or missing SAVE_FORMAT yields the
            // caller's default.
            if ((imageFormat = this.GetCustomAttrib(node, "SAVE_FORMAT", language, languageLookup)) != null)
            {
                switch (imageFormat)
                {
                    case "PNG":
                        defaultValue = ImageFormat.Png;
                        break;
                    case "JPG":
                        defaultValue = ImageFormat.Jpeg;
                        break;
                    default:
                        defaultValue = defaultImageFormat;
                        break;
                }
            }
            else
            {
                defaultValue = defaultImageFormat;
            }

            return defaultValue;
        }

        /// <summary>
        /// Used to get any custom attribute to the document that may be attached to the node during document design
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetCustomAttrib(XmlNode node, string name, string language, LanguageLookup languageLookup)
        {
            string value = string.Empty;
            try
            {
                // Finds the first w:attr anywhere below the node whose w:name equals the
                // translated attribute name, so an attribute on a nested placeholder can also
                // match. A missing element, a missing w:val or an XPath error all give an empty
                // string, never null.
                XmlNode attribute = node.SelectSingleNode(".//w:attr[@w:name=\"" + languageLookup.GetTranslation(name, language) + "\"]", Namespaces.NamespaceManager);
                if (attribute != null && attribute.Attributes["w:val"].Value != null)
                {
                    value = attribute.Attributes["w:val"].Value;
                }
            }
            catch
            {
                value = string.Empty;
            }

            return value;
        }

        private bool SetCustomAttrib(XmlNode node, string name, Dictionary<string, object> request, string language, LanguageLookup languageLookup)
        {
            string value = this.GetCustomAttrib(node, name, language, languageLookup);
            // Adds the value only when it is non-empty and the key is absent, and returns whether
            // it did, so callers can apply their own default.
            if (value.Length > 0 && !request.ContainsKey(name))
            {
                request.Add(name, value);
                return true;
            }

            return false;
        }

        private void RemoveCustomXmlProperties(XmlDocument docx, XmlNode nodeToSearch)
        {
            // customXmlPr
            foreach (XmlNode removeNode in nodeToSearch.SelectNodes(".//w:customXmlPr", Namespaces.NamespaceManager))
            {
                // Removes every customXmlPr below the node, together with its w:attr options;
                // GetCustomAttrib finds nothing afterwards, so attributes must be read first.
                removeNode.ParentNode.RemoveChild(removeNode);
            }
        }

        /// <summary>
        /// Takes all the docx children nodes and the moves them out to one level up the Xml DOM tree before it is removed entirely.
        /// </summary>
        /// <param name="parent"></param>
        private void TransferCustodyToParents(XmlDocument docx, XmlNode parent)
        {
            if (parent.ParentNode == null)
                this.ErrorMessage = "MESSAGE_THE_TEMPLATE_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID";

            // Clones of the children are inserted in order before the wrapper, then RemoveNode
            // deletes the wrapper, leaving its content in place without the customXml element.
            foreach (XmlNode child in parent.ChildNodes)
            {
                parent.ParentNode.InsertBefore(child.Clone(), parent);
            }

            // Try to remove the parent
            this.RemoveNode(docx, parent);
        }

        private XmlNode GetAncestor(XmlNode startNode, string nodeNameToFind)
        {
            XmlNode ancestor = null;

            if (!string.IsNullOrEmpty(nodeNameToFind) && startNode != null)
            {
                // The ancestor-or-self axis also tests the start node, so a node that is itself of
                // the requested type is returned.
                string xpath = "ancestor-or-self::" + nodeNameToFind;
                XmlNode tmpAncestor = startNode.SelectSingleNode(xpath, Namespaces.NamespaceManager);

                if (tmpAncestor != null)
                {
                    ancestor = tmpAncestor;
                }
            }

            return ancestor;
        }

        public void RemoveNode(XmlDocument docx, XmlNode node)
        {
            // The paragraph and the first container found, checked as table cell, header, footer,
            // endnote and then footnote, are looked up before the node is emptied.
            XmlElement paragraph = this.GetAncestor(node, "w:p") as XmlElement;
            XmlNode container = this.GetAncestor(node, "w:tc") as XmlElement;
            if (container == null)
            {
                container = this.GetAncestor(node, "w:hdr") as XmlElement;
            }
            if (container == null)
            {
                container = this.GetAncestor(node, "w:ftr") as XmlElement;
            }

            if (container == null)
            {
                container = this.GetAncestor(node, "w:endnote") as XmlElement;
            }

            if (container == null)
            {
                container = this.GetAncestor(node, "w:footnote") as XmlElement;
            }

            // RemoveAll clears children and attributes, so the counts below no longer include
            // paragraphs that were inside the node.
            node.RemoveAll();
            if (container != null)
            {
                XmlNodeList paragraphs = container.SelectNodes(".//w:p", Namespaces.NamespaceManager);
                // A container left without paragraphs gets an empty one, since table cells,
                // headers and footers must hold at least one paragraph.
                if (paragraphs.Count == 0)
                {
                    container.AppendChild(docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main"));
                }
                // No run element left: remove the parent <w:p> element
                else
                {
                    // With two or more paragraphs left, an enclosing paragraph that no longer
                    // holds a run is removed instead of just the node. With exactly one it is
                    // kept, so the container still has a paragraph. E.g. a cell with a label
                    // paragraph and a tag-only paragraph loses the second paragraph.
                    if (paragraphs.Count >= 2)
                    {
                        if (paragraph != null && paragraph.SelectSingleNode(".//w:r", Namespaces.NamespaceManager) == null)
                        {
                            node = paragraph;
                        }
                    }
                }
            }
            else
            {
                // In the body, a paragraph left without runs is removed together with the node.
                if (paragraph != null && paragraph.SelectSingleNode(".//w:r", Namespaces.NamespaceManager) == null)
                {
                    node = paragraph;
                }
            }

            node.ParentNode.RemoveChild(node);
        }

        public string GetLanguage(PackageHelper package, PackageHelper.Contextex partToProcess, LanguageLookup languageLookup)
        {
            XmlDocument docx = package.GetDocPart(partToProcess);
            if (docx == null)
                return "en";

            // Languages are tried in LanguageLookup.Languages order, and the first whose customXml
            // uri appears anywhere in the part wins. A part without such tags, or a missing part,
            // falls back to en.
            foreach (string language in LanguageLookup.Languages)
            {
                XmlNode customXMLTags = docx.SelectSingleNode("//w:customXml[@w:uri=\"http://tempuri.org/" + language + ".xsd\"]", Namespaces.NamespaceManager);

                if (customXMLTags != null)
                    return language;
            }

            return "en";
        }

        private void SetSectionProperties(PackageHelper package)
        {
            XmlDocument docx = package.GetDocPart(PackageHelper.Contextex.DefaultHeader);
            // The section properties are read from the document
            docx = package.GetDocPart(PackageHelper.Contextex.Document);
                
            if (docx != null)
            {
                // Only the first pgSz and pgMar in the document are read, and missing attributes
                // keep the current values. E.g. a w:left of 1080 with the others absent changes
                // only leftMargin and widens the printable width to 9720.
                XmlNode pageSzNode = docx.SelectSingleNode(".//w:sectPr/w:pgSz", Namespaces.NamespaceManager);
                
                string pageSize = string.Empty;
                if (pageSzNode != null)
                {
                    pageSize = (pageSzNode as XmlElement).GetAttribute("w", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    if(!string.IsNullOrEmpty(pageSize))
                        pageWidth = Convert.ToInt32(pageSize);

                    pageSize = (pageSzNode as XmlElement).GetAttribute("h", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    if(!string.IsNullOrEmpty(pageSize))
                        pageHeight = Convert.ToInt32(pageSize);
                }

                XmlNode pageMarNode = docx.SelectSingleNode(".//w:sectPr/w:pgMar", Namespaces.NamespaceManager);
                
                if (pageMarNode != null)
                {
                    pageSize = (pageMarNode as XmlElement).GetAttribute("top", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    if (!string.IsNullOrEmpty(pageSize))
                        topMargin = Convert.ToInt32(pageSize);

                    pageSize = (pageMarNode as XmlElement).GetAttribute("right", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    if (!string.IsNullOrEmpty(pageSize))
                        rightMargin = Convert.ToInt32(pageSize);

                    pageSize = (pageMarNode as XmlElement).GetAttribute("bottom", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    if (!string.IsNullOrEmpty(pageSize))
                        bottomMargin = Convert.ToInt32(pageSize);

                    pageSize = (pageMarNode as XmlElement).GetAttribute("left", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
                    if (!string.IsNullOrEmpty(pageSize))
                        leftMargin = Convert.ToInt32(pageSize);
                }
            }
        }

        private XmlNode CreateTocEntryParagraph(XmlDocument docx, string displayText, string pageReference)
        {
            // Entries with an empty name or id produce no paragraph, and the caller skips them.
            if (string.IsNullOrEmpty(displayText) || string.IsNullOrEmpty(pageReference))
                return null;

            // Right tab just inside the printable width, e.g. 9360 - 20 = 9340, so page numbers
            // line up at the right margin.
            int tabposition = pageWidth - rightMargin - leftMargin - 20;
            //<w:p>
            XmlElement paragraphTocEntry = docx.CreateElement("w", "p", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");

            //  <w:pPr>
            XmlElement paragraphProperties = docx.CreateElement("w", "pPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            paragraphTocEntry.AppendChild(paragraphProperties);

            //    <w:tabs>
            XmlElement paragraphTabs = docx.CreateElement("w", "tabs", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            paragraphProperties.AppendChild(paragraphTabs);

            //      <w:tab w:val="right" w:pos="..."/>
            XmlElement tabSettings = docx.CreateElement("w", "tab", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            tabSettings.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "right");
            tabSettings.SetAttribute("pos", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", (tabposition).ToString());
            paragraphTabs.AppendChild(tabSettings);

            //    <w:pStyle w:val="SmartView"/>
            XmlElement paragraphStyle = docx.CreateElement("w", "pStyle", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            paragraphStyle.SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "SmartView");
            paragraphProperties.AppendChild(paragraphStyle);

            //  <w:r><w:br/><w:t>...</w:t></w:r>
            XmlElement paragraphRun = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//w:r>
            paragraphTocEntry.AppendChild(paragraphRun);

            // Each entry's run starts with a line break before its text.
            XmlElement break1 = docx.CreateElement("w", "br", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//</w:br>
            paragraphRun.AppendChild(break1);

            XmlElement text = docx.CreateElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//</w:t>
            text.InnerText = displayText;
            paragraphRun.AppendChild(text);

            //  <w:r><w:tab/></w:r>
            paragraphRun = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main"); //w:r>
            paragraphTocEntry.AppendChild(paragraphRun);

            tabSettings = docx.CreateElement("w", "tab", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            paragraphRun.AppendChild(tabSettings);

            //  <w:r><w:fldChar w:fldCharType="begin"/></w:r><w:r><w:instrText> PAGEREF _Toc... \h </w:instrText></w:r><w:r><w:fldChar w:fldCharType="end"/></w:r>
            paragraphRun = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//w:r>
            paragraphTocEntry.AppendChild(paragraphRun);

            XmlElement fldChar = docx.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            fldChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "begin");
            paragraphRun.AppendChild(fldChar);

            paragraphRun = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//w:r>
            paragraphTocEntry.AppendChild(paragraphRun);

            XmlElement instrText = docx.CreateElement("w", "instrText", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            // PAGEREF to the bookmark InsertTocNode named with _Toc plus the same id, e.g. _Toc0;
            // \h makes it a hyperlink.
            instrText.InnerText = string.Format(" PAGEREF _Toc{0} \\h ", pageReference);
            paragraphRun.AppendChild(instrText);

            paragraphRun = docx.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");//w:r>
            paragraphTocEntry.AppendChild(paragraphRun);

            fldChar = docx.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            fldChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "end");
            paragraphRun.AppendChild(fldChar);

            return paragraphTocEntry;
        }

        public string EscapeFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return filter;
            }

            string returnValue = filter;
            // Each special character is wrapped in brackets and a single quote is doubled, e.g.
            // "50%" becomes "50[%]" and "it's" becomes "it''s". Brackets are not in the list, so
            // the ones added are never escaped again.
            foreach (string character in new string[] { "~", "(", ")", "#", "\\", "/", "=", ">", "<", "+", "*", "%", "&", "|", "^", "'", "\"" })
            {
                if (character == "'")
                {
                    returnValue = returnValue.Replace(character, "'" + character);
                }
                else
                {
                    returnValue = returnValue.Replace(character, "[" + character + "]");
                }
            }
            return returnValue;
        }
        #endregion
    }
}
