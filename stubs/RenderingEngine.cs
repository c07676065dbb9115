// Stand-in: the thermal image rendering engine is not part of this library and is not rebuilt.
// This one answers DocxProcessor's requests from the stand-in image files: pictures drawn in grey
// from the temperatures, texts and tables from the file's values.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using Selmetra.Thermography.SmartView.Base.Language;
using Selmetra.Thermography.SmartView.Components;
using Selmetra.Thermography.SmartView.CoreClasses;
using Selmetra.Thermography.Utils;

namespace Selmetra.Thermography.SmartView.Base.RenderingEngine
{
    public class RenderingEngine
    {
        private static readonly string[] INFO_TABLE_ROWS = new string[] {
            "EMISSIVITY", "BACKGROUND_TEMPERATURE", "AVERAGE_TEMPERATURE", "IMAGE_RANGE", "CAMERA_MODEL_CAP", "CAMERA_MANUFACTURER",
            "CAMERA_SERIAL_NUMBER", "LENS_DESCRIPTION", "TRANSMISSION_CORRECTION", "ATTENUATING_MEDIA", "DISTANCE_TO_TARGET", "IMAGE_TIME" };
        private static readonly string[] INFO_TABLE_REQUESTS = new string[] {
            "IMAGE_EMISSIVITY", "IMAGE_BACKGROUND_TEMPERATURE", "IMAGE_AVERAGE_TEMPERATURE", "IMAGE_RANGE", "CAMERA_MODEL", "CAMERA_MANUFACTURER",
            "CAMERA_SERIAL_NUMBER", "CAMERA_LENS_DESCRIPTION", "TRANSMISSION_CORRECTION", "ATTENUATING_MEDIA", "DISTANCE_TO_TARGET", "IMAGE_TIME_TAG" };

        public object Request(Dictionary<string, object> request)
        {
            Result result = new Result();
            string name = request["REQUEST_NAME"] as string;
            string language = request["REQUEST_LANGUAGE"] as string;
            IsiImage image = (request.ContainsKey("REQUEST_IS2") ? request["REQUEST_IS2"] : null) as IsiImage;
            TemperatureUnit units = request.ContainsKey("UNITS") ? (TemperatureUnit)request["UNITS"] : TemperatureUnit.Celsius;

            if (name == "REPORT_DATE")
                result.Contents = DateTime.Today.ToShortDateString();
            else if (image == null)
                result.ErrorMessage = LanguageLookup.GetString("MESSAGE_THE_IS2_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID");
            else
                result.Contents = this.Answer(name, language, image, units, request);

            if (result.Contents == null && name != "VISIBLE" && result.ErrorMessage == null)
                result.ErrorMessage = LanguageLookup.GetString("MESSAGE_THE_IS2_FILE_SPECIFIED_DOES_NOT_EXIST_OR_IS_INVALID");
            return result;
        }

        private object Answer(string name, string language, IsiImage image, TemperatureUnit units, Dictionary<string, object> request)
        {
            switch (name)
            {
                case "MAIN_IMAGE":
                    object showColorBar;
                    request.TryGetValue("SHOW_COLOR_BAR", out showColorBar);
                    return DrawThermalImage(image, request.ContainsKey("size") ? (Size?)request["size"] : null,
                        string.Equals(Convert.ToString(showColorBar), "true", StringComparison.OrdinalIgnoreCase));
                case "VISIBLE":
                    if (image.Value("Visible").Length == 0)
                        return null;
                    using (Image visible = Image.FromFile(image.PathBeside(image.Value("Visible"))))
                        return new Bitmap(visible);
                case "IMAGE_GRAPH": return DrawHistogram(image);
                case "IMAGE_NAME": return image.Value("Name");
                case "IMAGE_TIME_TAG":
                    if (image.Value("Time").Length == 0)
                        return string.Empty;
                    return DateTime.ParseExact(image.Value("Time"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).ToString();
                case "IMAGE_COMMENT": return image.Value("Comment");
                case "CAMERA_MODEL": return image.Value("CameraModel");
                case "CAMERA_MANUFACTURER": return image.Value("CameraManufacturer");
                case "CAMERA_SERIAL_NUMBER": return image.Value("CameraSerialNumber");
                case "CAMERA_LENS_DESCRIPTION": return image.Value("LensDescription");
                case "IMAGE_EMISSIVITY": return image.Value("Emissivity");
                case "TRANSMISSION_CORRECTION": return image.Value("TransmissionCorrection");
                case "ATTENUATING_MEDIA": return image.Value("AttenuatingMedia");
                case "DISTANCE_TO_TARGET": return image.Value("DistanceToTarget");
                case "IMAGE_BACKGROUND_TEMPERATURE":
                    if (image.Value("BackgroundTemperature").Length == 0)
                        return string.Empty;
                    return FormatTemperature(double.Parse(image.Value("BackgroundTemperature"), CultureInfo.InvariantCulture), units);
                case "IMAGE_AVERAGE_TEMPERATURE":
                    double sum = 0;
                    int count = 0;
                    foreach (double[] row in image.Rows)
                        foreach (double temperature in row)
                        {
                            sum += temperature;
                            count++;
                        }
                    return count == 0 ? string.Empty : FormatTemperature(sum / count, units);
                case "IMAGE_RANGE":
                    double minimum, maximum;
                    if (!GetRange(image, out minimum, out maximum))
                        return string.Empty;
                    return FormatTemperature(minimum, units) + " - " + FormatTemperature(maximum, units);
                case "ANNOTATION":
                    string category = (request.ContainsKey("CUSTOM") ? request["CUSTOM"] : request.ContainsKey("CATEGORY") ? request["CATEGORY"] : null) as string;
                    foreach (string annotation in image.Values("Annotation"))
                    {
                        string[] parts = annotation.Split(';');
                        if (parts[0] == category)
                            return parts[1];
                    }
                    return string.Empty;
                case "REFERENCE_INFRARED":
                    List<IReferenceImage> references = new List<IReferenceImage>();
                    foreach (string reference in image.Values("Reference"))
                        references.Add(new ReferenceImage(new IsiImage(image.PathBeside(reference))));
                    return references;
                case "IMAGE_INFO_TABLE": return this.InfoTable(language, image, units, request.ContainsKey("Add_Image_Name"));
                case "IMAGE_MARKER_TABLE": return MarkerTable(language, image, units);
                case "IMAGE_ANNOTATION_TABLE": return AnnotationTable(language, image);
            }
            return null;
        }

        private List<DataTable> InfoTable(string language, IsiImage image, TemperatureUnit units, bool addImageName)
        {
            LanguageLookup languageLookup = new LanguageLookup();
            DataTable table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Value");
            if (addImageName)
                table.Rows.Add(languageLookup.GetTranslation("NAME", language), image.Value("Name"));

            Dictionary<string, object> request = new Dictionary<string, object>();
            for (int i = 0; i < INFO_TABLE_ROWS.Length; i++)
                table.Rows.Add(languageLookup.GetTranslation(INFO_TABLE_ROWS[i], language), this.Answer(INFO_TABLE_REQUESTS[i], language, image, units, request));

            return new List<DataTable>() { table };
        }

        private static List<DataTable> MarkerTable(string language, IsiImage image, TemperatureUnit units)
        {
            LanguageLookup languageLookup = new LanguageLookup();
            DataTable table = new DataTable();
            table.Columns.Add("MarkerIndex", typeof(int));
            table.Columns.Add("Name").Caption = languageLookup.GetTranslation("NAME", language);
            table.Columns.Add("Temperature").Caption = languageLookup.GetTranslation("TEMPERATURE", language);
            List<string> markers = image.Values("Marker");
            for (int i = 0; i < markers.Count; i++)
            {
                // name;x;y
                string[] parts = markers[i].Split(';');
                double temperature = image.Rows[int.Parse(parts[2])][int.Parse(parts[1])];
                table.Rows.Add(i, parts[0], FormatTemperature(temperature, units));
            }
            return new List<DataTable>() { table };
        }

        private static List<DataTable> AnnotationTable(string language, IsiImage image)
        {
            LanguageLookup languageLookup = new LanguageLookup();
            DataTable table = new DataTable();
            table.Columns.Add("ANNOTATION").Caption = languageLookup.GetTranslation("ANNOTATION_CAP", language);
            table.Columns.Add("DESCRIPTION").Caption = languageLookup.GetTranslation("DESCRIPTION", language);
            table.Columns.Add("CategoryIndex", typeof(int));
            List<string> annotations = image.Values("Annotation");
            for (int i = 0; i < annotations.Count; i++)
            {
                // category;value
                string[] parts = annotations[i].Split(';');
                table.Rows.Add(parts[0], parts[1], i);
            }
            return new List<DataTable>() { table };
        }

        private static string FormatTemperature(double celsius, TemperatureUnit units)
        {
            switch (units)
            {
                case TemperatureUnit.Fahrenheit: return (celsius * 9 / 5 + 32).ToString("0.0") + " °F";
                case TemperatureUnit.Kelvin: return (celsius + 273.15).ToString("0.0") + " K";
                default: return celsius.ToString("0.0") + " °C";
            }
        }

        private static bool GetRange(IsiImage image, out double minimum, out double maximum)
        {
            minimum = double.MaxValue;
            maximum = double.MinValue;
            foreach (double[] row in image.Rows)
                foreach (double temperature in row)
                {
                    minimum = Math.Min(minimum, temperature);
                    maximum = Math.Max(maximum, temperature);
                }
            return minimum <= maximum;
        }

        /// <summary>
        /// One grey pixel a temperature, black at the minimum and white at the maximum, scaled to
        /// size when given; the colour bar is a strip on the right from the maximum down to the
        /// minimum.
        /// </summary>
        private static Bitmap DrawThermalImage(IsiImage image, Size? size, bool showColorBar)
        {
            double minimum, maximum;
            GetRange(image, out minimum, out maximum);
            double span = maximum > minimum ? maximum - minimum : 1;
            int height = image.Rows.Count;
            int width = height > 0 ? image.Rows[0].Length : 0;
            int barWidth = showColorBar ? Math.Max(1, width / 4) : 0;

            Bitmap pixels = new Bitmap(Math.Max(1, width + barWidth), Math.Max(1, height));
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                    pixels.SetPixel(x, y, Grey((image.Rows[y][x] - minimum) / span));
                for (int x = width; x < width + barWidth; x++)
                    pixels.SetPixel(x, y, Grey(height > 1 ? 1 - (double)y / (height - 1) : 1));
            }

            if (size == null)
                return pixels;

            Bitmap scaled = new Bitmap(Math.Max(1, size.Value.Width), Math.Max(1, size.Value.Height));
            using (Graphics graphics = Graphics.FromImage(scaled))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                graphics.DrawImage(pixels, new Rectangle(0, 0, scaled.Width, scaled.Height));
            }
            pixels.Dispose();
            return scaled;
        }

        /// <summary>
        /// Ten bars, each as high as the share of temperatures in its tenth of the range.
        /// </summary>
        private static Bitmap DrawHistogram(IsiImage image)
        {
            double minimum, maximum;
            GetRange(image, out minimum, out maximum);
            double span = maximum > minimum ? maximum - minimum : 1;
            int[] bins = new int[10];
            int total = 0;
            foreach (double[] row in image.Rows)
                foreach (double temperature in row)
                {
                    bins[Math.Min(9, (int)((temperature - minimum) / span * 10))]++;
                    total++;
                }

            Bitmap graph = new Bitmap(200, 120);
            using (Graphics graphics = Graphics.FromImage(graph))
            {
                graphics.Clear(Color.White);
                for (int i = 0; i < bins.Length; i++)
                {
                    int barHeight = total == 0 ? 0 : 110 * bins[i] / total;
                    graphics.FillRectangle(Brushes.DimGray, i * 20 + 2, 115 - barHeight, 16, barHeight);
                }
                graphics.DrawLine(Pens.Black, 0, 115, 199, 115);
            }
            return graph;
        }

        private static Color Grey(double level)
        {
            int value = (int)Math.Round(Math.Max(0, Math.Min(1, level)) * 255);
            return Color.FromArgb(value, value, value);
        }
    }
}
