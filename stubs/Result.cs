// Stand-in: the renderer's answer to one request.
namespace Selmetra.Thermography.SmartView.Base.RenderingEngine
{
    public class Result
    {
        public object Contents { get; set; }

        /// <summary>
        /// Set when the request could not be answered.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
