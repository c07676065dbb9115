// Stand-in: the renderer's image cache; it reads each stand-in image file once.
using System.Collections.Generic;
using Selmetra.Thermography.SmartView.CoreClasses;

namespace Selmetra.Thermography.SmartView.Base.RenderingEngine
{
    public class ImageCache
    {
        private Dictionary<string, IsiImage> images = new Dictionary<string, IsiImage>();

        public object Peek(string path)
        {
            IsiImage image;
            if (!this.images.TryGetValue(path, out image))
            {
                image = new IsiImage(path);
                this.images.Add(path, image);
            }
            return image;
        }
    }
}
