namespace Selmetra.Thermography.SmartView.Base.Settings
{
    /// <summary>
    /// The report settings the caller hands to DocxProcessor, read by name.
    /// </summary>
    public interface IXMLReportSettings
    {
        bool GetBool(string name);

        object Get(string name);
    }
}
