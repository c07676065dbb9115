namespace Selmetra.Thermography.SmartView.CoreClasses
{
    /// <summary>
    /// One table of contents entry: the image name, the id of its _Toc bookmark and, once known,
    /// its page.
    /// </summary>
    public class TOC
    {
        private string name;
        private string id;
        private string page;

        public TOC(string name, string id)
        {
            this.name = name;
            this.id = id;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        public string Id
        {
            get
            {
                return this.id;
            }
        }

        public string Page
        {
            get
            {
                return this.page;
            }
            set
            {
                this.page = value;
            }
        }
    }
}
