namespace Selmetra.Thermography.SmartView.Base
{
    /// <summary>
    /// The languages of the translation table.
    /// </summary>
    public enum SelmetraSupportedLanguages
    {
        English,
        Korean
    }
}
