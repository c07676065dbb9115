namespace Selmetra.Thermography.Utils
{
    /// <summary>
    /// The units a temperature can be reported in; a UNITS attribute on a tag picks one.
    /// </summary>
    public enum TemperatureUnit
    {
        Celsius,
        Fahrenheit,
        Kelvin
    }
}
