/*
 * Expands a repeating block of a Word document's XML into one filled block per image, asking the
 * renderer for each value by its request name and writing the answer into the block's custom XML
 * tags. Reference sections inside a block recurse into the same method, with the reference images
 * as the list and the current image as parent. Each level lowers referenceTTL by one, which bounds
 * the depth. The two removal lists are filled by the multi-purpose tag pass and read by the table
 * pass, so that order must hold. Cancellation is checked between images.
 */
using System.Collections.Generic;
using System.Xml;
using Selmetra.Thermography.SmartView.Base.Language;
using Selmetra.Thermography.SmartView.Components;
using Selmetra.Thermography.SmartView.CoreClasses;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    public partial class DocxProcessor
    {
        /// <summary>
        /// Fills one copy of repeatingNode per image, in list order, inserted before it: reference
        /// sections first (while referenceTTL allows), then texts, multi-purpose tags, pictures and
        /// tables. Each top-level copy (no parentImage) gets a TOC entry. The caller removes
        /// repeatingNode itself.
        /// </summary>
        private void ProcessImageData(XmlDocument docx, XmlNode repeatingNode, List<object> images, string language, LanguageLookup languageLookup, PackageHelper package, PackageHelper.Contextex docUri, int referenceTTL, object parentImage, List<TOC> tocEntries)
        {
            // If a cancel arrives mid-list, the copies already inserted stay in the document and
            // the rest of the images get none.
            for (int index = 0; index < images.Count; index++)
            {
                if (this.CancellationPending)
                    return;

                // An entry that is not an IsiImage becomes null but still gets a copy, and null is
                // sent with each request for it.
                IsiImage image = images[index] as IsiImage;
                XmlNode clone = repeatingNode.Clone();
                // Each copy goes in just before the template, so copies come out in list order and
                // the untouched template stays last for the next image.
                repeatingNode.ParentNode.InsertBefore(clone, repeatingNode);

                // Reference sections first, so that this image's own tags below leave theirs alone
                if (referenceTTL > 0)
                {
                    // The tag is looked up under its name in the document's language, because the
                    // template's tags are written in that language.
                    string xmlTagTranslated = languageLookup.GetTranslation("REFERENCE_SECTION", language);
                    foreach (XmlNode referenceNode in clone.SelectNodes(string.Format(SELECT_CUSTOM_XML_ELEMENT_STARTING_AT_CURRENT_NODE, xmlTagTranslated), Namespaces.NamespaceManager))
                    {
                        List<object> referenceImages = new List<object>();
                        // The same REFERENCE_INFRARED request is sent for every reference section
                        // in the copy. Only each reference's IsiImage is passed down.
                        foreach (IReferenceImage referenceImage in this.RequestSend(this.RequestStart("REFERENCE_INFRARED", language, image)).Contents as List<IReferenceImage>)
                            referenceImages.Add(referenceImage.IsiImage);

                        // The reference section serves both as template and as insertion point, so
                        // its copies land inside this image's copy. With referenceTTL 2, for
                        // example, an image's references may expand their own reference sections
                        // at 1, but sections met at 0 are left unexpanded. Passing image as parent
                        // keeps reference copies out of the table of contents.
                        this.ProcessImageData(docx, referenceNode, referenceImages, language, languageLookup, package, docUri, referenceTTL - 1, image, tocEntries);
                        // The section is removed here, because in the recursive call this method
                        // never removes its own template.
                        this.RemoveNode(docx, referenceNode);
                    }
                }

                // The name is kept for this copy's table of contents entry.
                string imageName = this.SendAndReplaceCustomXMLTag(docx, language, languageLookup, image, clone, "IMAGE_NAME");
                this.SendAndReplaceCustomXMLTag(docx, language, languageLookup, image, clone, "IMAGE_TIME_TAG");
                this.SendAndReplaceCustomXMLTag(docx, language, languageLookup, image, clone, "IMAGE_COMMENT");
                // Temperature tags go through the variant that applies units.
                this.SendAndReplaceCustomXMLTagWithUnits(docx, language, languageLookup, image, clone, "IMAGE_BACKGROUND_TEMPERATURE");
                this.SendAndReplaceCustomXMLTagWithUnits(docx, language, languageLookup, image, clone, "IMAGE_AVERAGE_TEMPERATURE");

                // Both lists are shared by the two multi-purpose tag calls and passed on to the
                // info and annotation tables, so those tables must be built after these calls.
                List<string> entriesToRemoveFromAnnotationTable = new List<string>();
                List<string> entriesToRemoveFromImageDataTable = new List<string>();
                this.ProcessMultiPurposeTags(docx, clone, image, "ANNOTATION", language, languageLookup, entriesToRemoveFromAnnotationTable, entriesToRemoveFromImageDataTable);
                this.ProcessMultiPurposeTags(docx, clone, image, "IMAGE_DATA", language, languageLookup, entriesToRemoveFromAnnotationTable, entriesToRemoveFromImageDataTable);

                // Every picture tag gets the current referenceTTL.
                foreach (string find in new string[] { "MAIN_IMAGE", "VISIBLE", "IMAGE_GRAPH", "REFERENCE_INFRARED", "REFERENCE_VISIBLE" })
                    this.ProcessImageDataImages(docx, clone, image, find, language, languageLookup, package, docUri, referenceTTL);

                this.ProcessImageDataTables(docx, clone, image, "IMAGE_INFO_TABLE", false, language, languageLookup, entriesToRemoveFromImageDataTable);
                // The compare table is given no removal list.
                this.ProcessImageDataTables(docx, clone, image, "IMAGE_INFO_COMPARE_TABLE", false, language, languageLookup, null);

                // A table whose option is off is removed, as ProcessGeneralLabels removes its label
                if (this.reportSettings.GetBool("IncMarkerTable"))
                    this.ProcessImageDataTables(docx, clone, image, "IMAGE_MARKER_TABLE", true, language, languageLookup, null);
                else
                    this.Replace(language, languageLookup, "IMAGE_MARKER_TABLE", null, false, false, docx, clone);

                // GetBool is also false for a setting that is missing, so the annotation table is
                // built only when the setting holds true.
                if (this.reportSettings.GetBool("IncAnnotationTable"))
                    this.ProcessImageDataTables(docx, clone, image, "IMAGE_ANNOTATION_TABLE", true, language, languageLookup, entriesToRemoveFromAnnotationTable);
                else
                    this.Replace(language, languageLookup, "IMAGE_ANNOTATION_TABLE", null, false, false, docx, clone);

                // Only top-level copies get an entry, numbered from 1 by list position, so the
                // third image gets 3.
                if (parentImage == null)
                    this.InsertTocNode(docx, index + 1, clone, imageName, tocEntries);

                this.TransferCustodyToParents(docx, clone);
            }
        }
    }
}
