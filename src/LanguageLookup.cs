using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;

namespace Selmetra.Thermography.SmartView.Base.Language
{
    /// <summary>
    /// The library's translations: tag names, attribute names, labels and messages, read once from
    /// the translation table embedded in the assembly (Translations.xml: one entry a key, with one
    /// attribute a language, English first).
    /// </summary>
    public class LanguageLookup
    {
        private const string ENGLISH = "en";

        private static readonly Dictionary<string, Dictionary<string, string>> table = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> languages = new List<string>();

        static LanguageLookup()
        {
            XmlDocument xmlDoc = new XmlDocument();
            using (System.IO.Stream stream = typeof(LanguageLookup).Assembly.GetManifestResourceStream(typeof(LanguageLookup).Namespace + ".Translations.xml"))
            {
                xmlDoc.Load(stream);
            }

            foreach (XmlElement entry in xmlDoc.DocumentElement.SelectNodes("entry"))
            {
                Dictionary<string, string> texts = new Dictionary<string, string>();
                foreach (XmlAttribute attribute in entry.Attributes)
                {
                    if (attribute.Name == "key")
                        continue;

                    texts[attribute.Name] = attribute.Value;
                    if (!languages.Contains(attribute.Name))
                        languages.Add(attribute.Name);
                }
                table[entry.GetAttribute("key")] = texts;
            }
        }

        /// <summary>
        /// The language codes of the table, English first.
        /// </summary>
        public static List<string> Languages
        {
            get
            {
                return languages;
            }
        }

        /// <summary>
        /// The key's text in that language, matching the key ignoring case; null for a key or
        /// language the table does not hold.
        /// </summary>
        public string GetTranslation(string key, string language)
        {
            Dictionary<string, string> texts;
            string text = null;
            if (key != null && language != null && table.TryGetValue(key, out texts))
                texts.TryGetValue(language, out text);

            return text;
        }

        /// <summary>
        /// With mustExist false, an unknown key comes back unchanged instead of null.
        /// </summary>
        public string GetTranslation(string key, string language, bool mustExist)
        {
            string text = this.GetTranslation(key, language);
            if (text == null && !mustExist)
                return key;

            return text;
        }

        /// <summary>
        /// The key's text in the language of the current thread's UI culture, or in English when
        /// the table has none in that language.
        /// </summary>
        public static string GetString(string key)
        {
            LanguageLookup lookup = new LanguageLookup();
            return lookup.GetTranslation(key, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName)
                ?? lookup.GetTranslation(key, ENGLISH);
        }

        /// <summary>
        /// Formats dates and numbers on the thread in that language; an empty name sets the
        /// invariant culture.
        /// </summary>
        public static void SetCultureForThread(string language, Thread thread)
        {
            CultureInfo culture = string.IsNullOrEmpty(language) ? CultureInfo.InvariantCulture : CultureInfo.CreateSpecificCulture(language);
            thread.CurrentCulture = culture;
            thread.CurrentUICulture = culture;
        }
    }
}
