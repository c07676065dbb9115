using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Selmetra.Thermography.SmartView.Base.Language;

using Selmetra.Thermography.SmartView.CoreClasses;


namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
	/// <summary>
	/// This class is responisble for translating a docx file to the Language of choice
	/// </summary>
	public class DocxTagTranslator
	{

		#region Constructors

		/// <summary>
		/// Default Constructor
		/// </summary>
		public DocxTagTranslator()
		{
		}

		#endregion

		#region Enums

		/// <summary>
		/// Document properties read from the docx
		/// </summary>
		public enum DocxProperties
		{
			Title = 0,
			Description = 1,
		}

		#endregion

		#region Methods

		/// <summary>
		/// Retrives the document properties of the docx:  
		/// Though technically these should be editable by the user, we made them part of the template and we 
		/// need to know what <see cref="DocxProperties"/> they are currently in. 
		/// tracking
		/// </summary>
		/// <param name="docxFileName">file to read</param>
		/// <returns></returns>
		public Dictionary<DocxProperties, string> GetDocumentProperties(string docxFileName)
		{
			// Both keys are always present in the result; a property that is missing or empty in
			// the docx stays null rather than being left out.
			Dictionary<DocxProperties, string> docxProperties = new Dictionary<DocxProperties, string>(2);
			docxProperties.Add(DocxProperties.Title, null);
			docxProperties.Add(DocxProperties.Description, null);

			//opens docx package
			using (PackageHelper package = new PackageHelper(docxFileName))
			{
				//get core properties from package
				XmlDocument xmlDoc = package.GetDocPart(PackageHelper.Contextex.DocumentCoreProperties);

				//find title property
				XmlNode titleNode = xmlDoc.SelectSingleNode("/cp:coreProperties/dc:title", Namespaces.NamespaceManager);
				// An empty title is treated like a missing one, so callers only ever see null or a
				// non-empty string.
				if (titleNode != null && !string.IsNullOrEmpty(titleNode.InnerText))
				{
					docxProperties[DocxProperties.Title] = titleNode.InnerText;
				}

				//find description property
				XmlNode descriptionNode = xmlDoc.SelectSingleNode("/cp:coreProperties/dc:description", Namespaces.NamespaceManager);
				if ((descriptionNode != null) && !string.IsNullOrEmpty(descriptionNode.InnerText))
				{
					docxProperties[DocxProperties.Description] = descriptionNode.InnerText;
				}
			}

			return docxProperties;
		}

		/// <summary>
		/// Saves the correct Title and Description to the docx file.  This should be called each time
		/// the language of the report is changed.
		/// </summary>
		/// <param name="package"></param>
		/// <param name="title"></param>
		/// <param name="description"></param>
		public void SetDocumentProperties(PackageHelper package, string title, string description)
		{
			try
			{
				//get core properties from package
				XmlDocument xmlDoc = package.GetDocPart(PackageHelper.Contextex.DocumentCoreProperties);

				// set title property
				// A title or description element the core properties lack is added.
				XmlNode titleNode = xmlDoc.SelectSingleNode("/cp:coreProperties/dc:title", Namespaces.NamespaceManager)
					?? xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateElement(Prefixes.DocumentCore, "title", Namespaces.DocumentCore));
				titleNode.InnerText = title;

				// set description property
				XmlNode descriptionNode = xmlDoc.SelectSingleNode("/cp:coreProperties/dc:description", Namespaces.NamespaceManager)
					?? xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateElement(Prefixes.DocumentCore, "description", Namespaces.DocumentCore));
				descriptionNode.InnerText = description;

				package.SetPart(PackageHelper.Contextex.DocumentCoreProperties, xmlDoc);
			}
			catch (Exception)
			{
				// The exception reaches the caller with its stack trace.
				throw;
			}
		}

		/// <summary>
		/// Inserts the page numbers
		/// </summary>
		/// <param name="docxToTranslate"></param>
		/// <param name="tocEntries"></param>
		/// <param name="outputFileName"></param>
		public void InsertTOCPageNumbers(string docxToTranslate, List<TOC> tocEntries, string outputFileName)
		{

			Exception rethrowEx = null;
			using (PackageHelper package = new PackageHelper(docxToTranslate))
			{
				try
				{
					// find all tags we need to insert page numbers to and insert them
					XmlDocument xmlDoc = package.GetDocPart(PackageHelper.Contextex.Document);
					// Selecting "/" gives the document node, so the relative ".//" searches below
					// cover the whole part.
					XmlNode node = xmlDoc.SelectSingleNode("/", Namespaces.NamespaceManager);


					XmlNodeList hyperTags = node.SelectNodes(".//w:instrText", Namespaces.NamespaceManager);

					// switch for xml tags found
					foreach (XmlNode tag in hyperTags)
					{
						// search for target id's
						if (tag.InnerText.StartsWith(" PAGEREF _Toc"))
						{
							// get target id
							string targetID = tag.InnerText.Replace(" PAGEREF _Toc", string.Empty).Replace(" \\h ", string.Empty);

							// find page number and add node its following toc so the target can be found
							foreach (TOC entry in tocEntries)
							{
								if (entry.Id == targetID)
								{
									XmlElement newTextNode = xmlDoc.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
									XmlElement newText = xmlDoc.CreateElement("w", "t", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
									newText.InnerText = entry.Page;
									newTextNode.AppendChild(newText);
									// Both new runs go directly after the instruction run, so the
									// one inserted second comes first: the result is instrText,
									// then separate, then the page text. The field then shows the
									// page number as its result.
									tag.ParentNode.ParentNode.InsertAfter(newTextNode, tag.ParentNode);

									// new parent node for <w:fldChar w:fldCharType=\"separate\" />
									newTextNode = xmlDoc.CreateElement("w", "r", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
									XmlElement newChar = xmlDoc.CreateElement("w", "fldChar", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
									newChar.SetAttribute("fldCharType", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "separate");
									newTextNode.AppendChild(newChar);
									tag.ParentNode.ParentNode.InsertAfter(newTextNode, tag.ParentNode);
									// Only the first TOC entry with a matching id is used.
									break;
								}
							}
						}
					}

					//REMOVE ALL !~<id>~! tags
					DocxProcessor localDocxProcessor = new DocxProcessor();
					{
						// Text runs of the form "!~<id>~!" are removed only after the page numbers
						// are in. The list is read whole first: it is read lazily, and a removed
						// node would end it.
						XmlNodeList textTags = node.SelectNodes(".//w:t", Namespaces.NamespaceManager);
						foreach (XmlNode tag in textTags.Cast<XmlNode>().ToList())
						{
							if (!string.IsNullOrEmpty(tag.InnerText) && tag.InnerText.StartsWith("!~") && tag.InnerText.EndsWith("~!"))
							{
								localDocxProcessor.RemoveNode(xmlDoc, tag);
							}
						}

						package.SetPart(PackageHelper.Contextex.Document, xmlDoc);
						package.Save(outputFileName);
					}
				}
				catch (Exception ex)
				{
					// The exception is held until the package has been disposed by the using
					// block, and is thrown afterwards.
					rethrowEx = ex;
				}
			}

			if (rethrowEx != null)
				throw rethrowEx;

		}

		/// <summary>
		/// Translates the custom xml tags of the docx to the given language, sets the
		/// translated title and description and saves the result.
		/// </summary>
		/// <param name="docxToTranslate"></param>
		/// <param name="languageToTranslateTo"></param>
		/// <param name="outputFileName"></param>
		public void TranslateDocxToLanguage(string docxToTranslate, string languageToTranslateTo, string outputFileName)
		{
			Exception rethrowEx = null;

			using (PackageHelper package = new PackageHelper(docxToTranslate))
			{
				try
				{
					//don't have to load separately for each part of the package
					LanguageLookup translator = new LanguageLookup();  //We should only load once.

					// Every header, footer and settings part is passed through; a part the
					// template lacks comes back null and is skipped in TranslatePackagePart.
					TranslatePackagePart(package, PackageHelper.Contextex.Document, languageToTranslateTo, translator);
					TranslatePackagePart(package, PackageHelper.Contextex.DefaultHeader, languageToTranslateTo, translator);
					TranslatePackagePart(package, PackageHelper.Contextex.EvenPageHeader, languageToTranslateTo, translator);
					TranslatePackagePart(package, PackageHelper.Contextex.FirstPageHeader, languageToTranslateTo, translator);
					TranslatePackagePart(package, PackageHelper.Contextex.DefaultFooter, languageToTranslateTo, translator);
					TranslatePackagePart(package, PackageHelper.Contextex.EvenPageFooter, languageToTranslateTo, translator);
					TranslatePackagePart(package, PackageHelper.Contextex.FirstPageFooter, languageToTranslateTo, translator);
					TranslatePackagePart(package, PackageHelper.Contextex.DocumentSettings, languageToTranslateTo, translator);

					// default values
					string fileName = Path.GetFileNameWithoutExtension(docxToTranslate) + Path.GetExtension(docxToTranslate);
					string description = string.Empty;

					// Matching is exact and case-sensitive. For any other file name the title
					// stays the bare file name with its extension and the description stays empty.
					switch (fileName)
					{
						case "Basic.docx":
							fileName = translator.GetTranslation("FILENAME_BASICREPORT", languageToTranslateTo);
							description = translator.GetTranslation("FILEDESC_BASICREPORT", languageToTranslateTo);
							break;
						case "Comparison.docx":
							fileName = translator.GetTranslation("FILENAME_COMPARISONREPORT", languageToTranslateTo);
							description = translator.GetTranslation("FILEDESC_COMPARISONREPORT", languageToTranslateTo);
							break;
						case "Thumbnail.docx":
							fileName = translator.GetTranslation("FILENAME_THUMBNAILSREPORT", languageToTranslateTo);
							description = translator.GetTranslation("FILEDESC_THUMBNAILSREPORT", languageToTranslateTo);
							break;
						case "Basic Building Diagnostic.docx":
							fileName = translator.GetTranslation("FILENAME_BASICBUILDDIAGNOSTICREPORT", languageToTranslateTo);
							description = translator.GetTranslation("FILEDESC_BASICBUILDINGDIAGNOSTICREPORT", languageToTranslateTo);
							break;
						case "Basic Electromechanical.docx":
							fileName = translator.GetTranslation("FILENAME_BASICELECTROMECHANICALREPORT", languageToTranslateTo);
							description = translator.GetTranslation("FILEDESC_BASICELECTROMECHANICALREPORT", languageToTranslateTo);
							break;
					}

					// set translated name and description
					this.SetDocumentProperties(package, fileName, description);

					//Special Fonts
					if (languageToTranslateTo == "ko")
					{
						// This must run before Save, because the styles part is written back into
						// the package and not to disk.
						SetSmartViewStylesToUseFont(package, "Gulim");
					}

					package.Save(outputFileName);
				}
				catch (Exception ex)
				{
					rethrowEx = ex;
				}
			}

			if (rethrowEx != null)
				throw rethrowEx;
		}

		/// <summary>
		/// Translates the custom xml tags of one package part to the given language.
		/// </summary>
		/// <param name="package"></param>
		/// <param name="part"></param>
		/// <param name="language"></param>
		/// <param name="translator"></param>
		private void TranslatePackagePart(PackageHelper package, PackageHelper.Contextex part, string language, LanguageLookup translator)
		{
			XmlDocument xmlDoc = package.GetDocPart(part);
			// The part is optional in a template, so it is skipped without error.
			if (xmlDoc == null)
				return;

			XmlNode node = xmlDoc.SelectSingleNode("/", Namespaces.NamespaceManager);

			//Change all of the customXML URI's to the new language
			XmlNodeList nodeList = node.SelectNodes(".//w:customXml", Namespaces.NamespaceManager);
			XmlNodeList nodeListAttr = node.SelectNodes(".//w:customXmlPr/w:attr", Namespaces.NamespaceManager);

			TranslateCustomXmlNodes(language, translator, nodeList);
			TranslateCustomXmlPrNodes(language, translator, nodeListAttr);

			// attached schema needs to be modified
			nodeList = node.SelectNodes(".//w:attachedSchema", Namespaces.NamespaceManager);

			foreach (XmlNode cur in nodeList)
			{
				(cur as XmlElement).SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", string.Format("http://tempuri.org/{0}.xsd", language));
			}

			// Reset package for modified part
			package.SetPart(part, xmlDoc);
		}

		/// <summary>
		/// Sets the SmartView styles to use "font", which must already be installed on the system.
		/// </summary>
		/// <param name="package"></param>
		/// <param name="font"></param>
		private void SetSmartViewStylesToUseFont(PackageHelper package, string font)
		{
			//w:style[@w:styleId="English"]/w:rPr/w:rFonts
			string fontsXPath = ".//w:style[@w:styleId=\"{0}\"]/w:rPr/w:rFonts";
			string runPropertiesXPath = ".//w:style[@w:styleId=\"{0}\"]/w:rPr";
			string styleXPath = ".//w:style[@w:styleId=\"{0}\"]";
			List<string> names = new List<string>();
			names.Add("SmartView");
			names.Add("SmartView1");
			names.Add("SmartView2");
			names.Add("SmartView3");

			List<string> atts = new List<string>();
			atts.Add("w:ascii");
			atts.Add("w:eastAsia");
			atts.Add("w:hAnsi");

			// A template without a styles part is left unchanged.
			XmlDocument xmlDoc = package.GetDocPart(PackageHelper.Contextex.Styles);
			if (xmlDoc == null)
				return;


			// Each SmartView style gets a w:rPr/w:rFonts element, created where it is missing,
			// with ascii, eastAsia and hAnsi all set to the font.
			foreach (string styleId in names)
			{
				XmlNode fontsTag = xmlDoc.SelectSingleNode(string.Format(fontsXPath, styleId), Namespaces.NamespaceManager);
				if (fontsTag == null)
				{
					fontsTag = xmlDoc.CreateElement("w:rFonts", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
					XmlNode runPropertiesTag = xmlDoc.SelectSingleNode(string.Format(runPropertiesXPath, styleId), Namespaces.NamespaceManager);
					if (runPropertiesTag == null)
					{
						runPropertiesTag = xmlDoc.CreateElement("w:rPr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
						XmlNode styleTag = xmlDoc.SelectSingleNode(string.Format(styleXPath, styleId), Namespaces.NamespaceManager);
						// If the template has no style with this id, styleTag is null here and
						// AppendChild throws.
						styleTag.AppendChild(runPropertiesTag);
					}
					runPropertiesTag.AppendChild(fontsTag);

				}

				foreach (string att in atts)
				{
					XmlAttribute attTag = fontsTag.Attributes.GetNamedItem(att) as XmlAttribute;
					if (attTag != null)
					{
						attTag.Value = font;
					}
					else
					{
						attTag = xmlDoc.CreateAttribute(att, "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
						attTag.Value = font;
						fontsTag.Attributes.Append(attTag);
					}
				}
			}

			// reset the part
			package.SetPart(PackageHelper.Contextex.Styles, xmlDoc);
		}

		/// <summary>
		/// Translates the element names of the customXml nodes and points them to the language's schema.
		/// </summary>
		/// <param name="language"></param>
		/// <param name="translator"></param>
		/// <param name="customXmlNodesFound"></param>
		private static void TranslateCustomXmlNodes(string language, LanguageLookup translator, XmlNodeList customXmlNodesFound)
		{
			foreach (XmlNode cur in customXmlNodesFound)
			{
				// modify the uri
				string uri = string.Format("http://tempuri.org/{0}.xsd", language);
				(cur as XmlElement).SetAttribute("uri", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", uri);
				// Element names are upper-cased before lookup, so "Image_Time" and "IMAGE_TIME"
				// look up the same key.
				string strEle = (cur as XmlElement).GetAttribute("element", "http://schemas.openxmlformats.org/wordprocessingml/2006/main").ToUpper();

				string translatedStr = translator.GetTranslation(strEle, language, true);

				// These four tags are translated from their separate "_TAG" keys, and whatever the
				// lookup above returned is discarded.
				if (strEle == "IMAGE_TIME")
					translatedStr = translator.GetTranslation("IMAGE_TIME_TAG", language);
				if (strEle == "CLIENT_CONTACT_INFO")
					translatedStr = translator.GetTranslation("CLIENT_CONTACT_INFO_TAG", language);
				if (strEle == "COMPANY_LOGO")
					translatedStr = translator.GetTranslation("COMPANY_LOGO_TAG", language);
				if (strEle == "TITLE_PAGE_IMAGE")
					translatedStr = translator.GetTranslation("TITLE_PAGE_IMAGE_TAG", language);

				// An empty translation aborts the whole document. This keeps a custom tag from
				// being left with an empty element name.
				if (string.IsNullOrEmpty(translatedStr))
					throw new ArgumentException(string.Format("Translation Error >{0}< translated to language >{1}< is >{2}<", strEle, language, translatedStr));

				(cur as XmlElement).SetAttribute("element", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", translatedStr);

			}
		}

		/// <summary>
		/// Translates the name and value of each custom XML property and points it at the
		/// language's schema. A missing translation for either one throws ArgumentException.
		/// </summary>
		private static void TranslateCustomXmlPrNodes(string language, LanguageLookup translator, XmlNodeList customXmlNodesFound)
		{
			foreach (XmlNode cur in customXmlNodesFound)
			{
				// modify the uri
				string uri = string.Format("http://tempuri.org/{0}.xsd", language);
				(cur as XmlElement).SetAttribute("uri", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", uri);

				string strName = (cur as XmlElement).GetAttribute("name", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
				string translatedName = translator.GetTranslation(strName, language, true);

				if (string.IsNullOrEmpty(translatedName))
					throw new ArgumentException(string.Format("XmlPr Translation Error >{0}< translated to language >{1}< is >{2}<", strName, language, translatedName));

				(cur as XmlElement).SetAttribute("name", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", translatedName);

				string strVal = (cur as XmlElement).GetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
				// The value is looked up with the final flag false, unlike the name above; it is
				// still required to be non-empty.
				string translatedValue = translator.GetTranslation(strVal, language, false);
				if (string.IsNullOrEmpty(translatedValue))
					throw new ArgumentException(string.Format("XmlPr Translation Error >{0}< translated to language >{1}< is >{2}<", strVal, language, translatedValue));

				(cur as XmlElement).SetAttribute("val", "http://schemas.openxmlformats.org/wordprocessingml/2006/main", translatedValue);
			}
		}


		#endregion

	}
}
