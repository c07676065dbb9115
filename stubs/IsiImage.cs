// Stand-in: one stand-in image file, read through IS2FileReader, in place of the camera's image
// class.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Selmetra.Thermography.IS2File;

namespace Selmetra.Thermography.SmartView.CoreClasses
{
    public class IsiImage
    {
        private string folder;
        private Dictionary<string, List<string>> values;
        private List<double[]> rows = new List<double[]>();

        public IsiImage(string path)
        {
            this.folder = Path.GetDirectoryName(path);
            this.values = IS2FileReader.Read(path);
            foreach (string row in this.Values("Row"))
            {
                string[] cells = row.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                double[] temperatures = new double[cells.Length];
                for (int i = 0; i < cells.Length; i++)
                    temperatures[i] = double.Parse(cells[i], CultureInfo.InvariantCulture);
                this.rows.Add(temperatures);
            }
        }

        /// <summary>
        /// The pixel temperatures in °C, one array a row.
        /// </summary>
        public List<double[]> Rows
        {
            get
            {
                return this.rows;
            }
        }

        /// <summary>
        /// The first value of the key, empty when the file has none.
        /// </summary>
        public string Value(string key)
        {
            List<string> list = this.Values(key);
            return list.Count > 0 ? list[0] : string.Empty;
        }

        public List<string> Values(string key)
        {
            List<string> list;
            return this.values.TryGetValue(key, out list) ? list : new List<string>();
        }

        /// <summary>
        /// A file named in this one (Visible, Reference), beside it.
        /// </summary>
        public string PathBeside(string fileName)
        {
            return Path.Combine(this.folder, fileName);
        }
    }
}
