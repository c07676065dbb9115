// Stand-in: the camera's image file reader is not part of this library. This reader takes the
// plain text stand-in image files (UTF-8, one Key=Value a line, # starts a comment).
using System.Collections.Generic;
using System.IO;

namespace Selmetra.Thermography.IS2File
{
    public static class IS2FileReader
    {
        /// <summary>
        /// Each key with its values in file order; a key may repeat (Row, Marker, Annotation,
        /// Reference).
        /// </summary>
        public static Dictionary<string, List<string>> Read(string path)
        {
            Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || separator < 0)
                    continue;

                string key = line.Substring(0, separator).Trim();
                if (!values.ContainsKey(key))
                    values.Add(key, new List<string>());
                values[key].Add(line.Substring(separator + 1).Trim());
            }
            return values;
        }
    }
}
