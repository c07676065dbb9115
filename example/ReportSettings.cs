/*
 * Loads a settings file of Name=Value lines into a dictionary, converting each value by its name
 * or by its shape, and serves the values to DocxProcessor through GetBool and Get. Lines without
 * '=' are skipped. A later line with the same name overwrites an earlier one, except SummaryField
 * lines, which all add rows to one shared table.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using Selmetra.Thermography.SmartView.Base.Settings;
using Selmetra.Thermography.SmartView.Components.ProfileCtrl;

namespace Selmetra.Thermography.SmartView.Reporting.Docx.Example
{
    /// <summary>
    /// The report settings the desktop program hands to DocxProcessor, read from a file of
    /// Name=Value lines.
    /// </summary>
    public class ReportSettings : IXMLReportSettings
    {
        /// <summary>
        /// Keys are compared case-sensitively. A value is a bool, Color, Bitmap, ChartTypes,
        /// DataTable or string, depending on the line it came from.
        /// </summary>
        private Dictionary<string, object> values = new Dictionary<string, object>();

        public ReportSettings(string fileName)
        {
            // Image values are resolved against the settings file's own folder, not the working
            // directory.
            string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
            DataTable summaryFields = new DataTable();
            summaryFields.Columns.Add("Name");
            summaryFields.Columns.Add("Value");

            foreach (string line in File.ReadAllLines(fileName))
            {
                // The split is at the first '=', so a value may contain more: "Title=a=b" gives
                // the name Title and the value "a=b".
                int separator = line.IndexOf('=');
                if (separator < 0)
                    continue;

                string name = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                string extension = Path.GetExtension(value).ToLower();
                // Checks run in a fixed order: SummaryField and ChartType by name, then by shape.
                // Only exactly "true" or "false" becomes a bool, a '#' followed by six more
                // characters becomes a Color, and an existing .png, .jpg or .bmp file beside the
                // settings file becomes a Bitmap. Anything else stays a string, so "True" is kept
                // as text. ChartType needs an exact member name of ChartTypes, or Enum.Parse
                // throws.
                if (name == "SummaryField")
                {
                    // The value splits on ';' into the Name and Value cells, so "Area;North" gives
                    // the row Area, North. A single part leaves Value empty, and more than two
                    // parts exceed the table's two columns and make Rows.Add throw.
                    summaryFields.Rows.Add(value.Split(';'));
                    // The same table object is stored again at each SummaryField line. The key
                    // exists only when the file has at least one such line.
                    this.values["SummaryFieldsTable"] = summaryFields;
                }
                else if (name == "ChartType")
                    this.values[name] = System.Enum.Parse(typeof(ChartTypes), value);
                else if (value == "true" || value == "false")
                    this.values[name] = value == "true";
                else if (value.StartsWith("#") && value.Length == 7)
                    this.values[name] = ColorTranslator.FromHtml(value);
                else if ((extension == ".png" || extension == ".jpg" || extension == ".bmp") && File.Exists(Path.Combine(folder, value)))
                    this.values[name] = new Bitmap(Path.Combine(folder, value));
                else
                    this.values[name] = value;
            }
        }

        public bool GetBool(string name)
        {
            object value;
            // False for a missing name and for any value that is not a bool. For example,
            // "IncMarkerTable=True" is stored as a string, so it reads as false.
            return this.values.TryGetValue(name, out value) && value is bool && (bool)value;
        }

        public object Get(string name)
        {
            object value;
            // An absent name leaves value null, so Get returns null.
            this.values.TryGetValue(name, out value);
            return value;
        }
    }
}
