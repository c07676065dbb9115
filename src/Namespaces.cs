/*
 * Holds the namespace URIs used in WordprocessingML packages and one shared XmlNamespaceManager
 * that binds a short prefix to each, so XPath queries over document parts can use prefixes such as
 * w: or a:. The static constructor fills the manager once, before the class is first used, and
 * callers read it through NamespaceManager.
 */
using System.Xml;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
	public static class Namespaces
	{
		public const string WordprocessingML = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
		public const string DrawingML = "http://schemas.openxmlformats.org/drawingml/2006/main";
		public const string WordprocessingDrawing = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
		public const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		public const string Office = "urn:schemas-microsoft-com:office:office";
		public const string OfficeWord = "urn:schemas-microsoft-com:office:word";
		public const string Vml = "urn:schemas-microsoft-com:vml";
		public const string CoreProperties = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
		public const string DocumentCore = "http://purl.org/dc/elements/1.1/";
		
		/// <summary>
		/// The static constructor builds this once, and every caller gets the same instance, so any
		/// prefix a caller adds to it is seen by all later callers.
		/// </summary>
		private static XmlNamespaceManager namespaceManager;
		public static XmlNamespaceManager NamespaceManager { get { return Namespaces.namespaceManager; } }
		
		static Namespaces()
		{
			NameTable nameTable = new NameTable();
			Namespaces.namespaceManager = new XmlNamespaceManager(nameTable);
			Namespaces.namespaceManager.AddNamespace("w", Namespaces.WordprocessingML);
			Namespaces.namespaceManager.AddNamespace("wp", Namespaces.WordprocessingDrawing);
			Namespaces.namespaceManager.AddNamespace("a", Namespaces.DrawingML);
			// The relationships namespace is bound to e, so XPath must use e: for its attributes,
			// whatever prefix the part itself declares.
			Namespaces.namespaceManager.AddNamespace("e", Namespaces.Relationships);
			Namespaces.namespaceManager.AddNamespace("o", Namespaces.Office);
			Namespaces.namespaceManager.AddNamespace("w10", Namespaces.OfficeWord);
			Namespaces.namespaceManager.AddNamespace("v", Namespaces.Vml);
			Namespaces.namespaceManager.AddNamespace("dc", Namespaces.DocumentCore);
			Namespaces.namespaceManager.AddNamespace("cp", Namespaces.CoreProperties);
		}
	}
}
