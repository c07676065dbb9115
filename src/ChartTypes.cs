namespace Selmetra.Thermography.SmartView.Components.ProfileCtrl
{
    /// <summary>
    /// The kinds of graph an IMAGE_GRAPH tag can ask for.
    /// </summary>
    public enum ChartTypes
    {
        LINE,
        SURFACE,
        X_PROFILE,
        Y_PROFILE,
        HISTOGRAM
    }
}
