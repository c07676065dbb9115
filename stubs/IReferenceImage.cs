// Stand-in: the reference image of the renderer's image model, holding the stand-in image file
// that a Reference line names.
using Selmetra.Thermography.SmartView.CoreClasses;

namespace Selmetra.Thermography.SmartView.Components
{
    public interface IReferenceImage
    {
        IsiImage IsiImage { get; }
    }

    public class ReferenceImage : IReferenceImage
    {
        private IsiImage isiImage;

        public ReferenceImage(IsiImage isiImage)
        {
            this.isiImage = isiImage;
        }

        public IsiImage IsiImage
        {
            get
            {
                return this.isiImage;
            }
        }
    }
}
