/*
 * Short namespace prefixes for Open XML and Office namespaces. The w, cp and dc prefixes appear in
 * the XPath expressions PackageHelper evaluates with Namespaces.NamespaceManager.
 */
namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    public static class Prefixes
    {        
        public const string WordprocessingML = "w";
        public const string WordprocessingDrawing = "wp";      
        public const string DrawingML = "a";
        public const string Relationships = "e";
        public const string Office = "o";
        public const string OfficeWord = "w10";
        public const string Vml = "v";
                
        public const string DocumentCore = "dc";
        public const string CoreProperties = "cp";
    }
}
