/*
 * Supplies the texts of the GUIs in one language. Each language is one XML file "<CODE>.xml" in a
 * language folder shipped with the program:
 *   <Language culture="de"><Section name="Allgemein"><Text key="Titel">...</Text></Section></Language>
 * GetValue looks a text up by section and key; a missing text gives "section.key", so the gap is
 * visible instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Dorrivan.MultiLanguage.WPF
{
    public class MultiLanguageProvider
    {
        private readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Loads the language file languageCode + ".xml" (e.g. "DE" -> DE.xml) from languageDir;
        /// throws when the file is missing or not readable.
        /// </summary>
        public MultiLanguageProvider(string languageDir, string languageCode)
        {
            string path = Path.Combine(languageDir, languageCode.ToUpperInvariant() + ".xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(path);

            XmlElement root = doc.DocumentElement;
            string culture = root.GetAttribute("culture");
            CurrentCulture = new CultureInfo(string.IsNullOrEmpty(culture) ? languageCode : culture);
            LanguageCode = languageCode.ToUpperInvariant();

            foreach (XmlElement section in root.SelectNodes("Section"))
                foreach (XmlElement text in section.SelectNodes("Text"))
                    _texts[MakeKey(section.GetAttribute("name"), text.GetAttribute("key"))] = text.InnerText;
        }

        /// <summary>
        /// Culture of the loaded language, e.g. "de" or "en".
        /// </summary>
        public CultureInfo CurrentCulture { get; private set; }

        /// <summary>
        /// Code the language was loaded with, upper case ("DE", "EN").
        /// </summary>
        public string LanguageCode { get; private set; }

        public string GetValue(string section, string key)
        {
            string value;
            return _texts.TryGetValue(MakeKey(section, key), out value) ? value : section + "." + key;
        }

        public bool HasValue(string section, string key)
        {
            return _texts.ContainsKey(MakeKey(section, key));
        }

        private static string MakeKey(string section, string key)
        {
            return section + "\n" + key;
        }
    }
}
