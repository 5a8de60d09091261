using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Intel.My.Globalization
{
    /// <summary>
    /// Strings of the WiX localization (.wxl) file chosen for the current UI culture, configured by
    /// the bundle definition's WxlLocalization node.
    /// </summary>
    public static class WxlLocalization
    {
        private static Dictionary<string, string> _strings = new Dictionary<string, string>();
        private static CultureInfo _culture = CultureInfo.CurrentUICulture;

        /// <summary>
        /// Picks the Wxl whose Culture is the current UI culture, else its language, else the
        /// Default one, and loads its String elements. A null node leaves no strings.
        /// </summary>
        public static void LoadConfiguration(XmlNode node)
        {
            _strings = new Dictionary<string, string>();
            if (node == null)
            {
                return;
            }

            Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode wxl in node.ChildNodes)
            {
                if (wxl.Name == "Wxl" && wxl.Attributes["Culture"] != null && wxl.Attributes["File"] != null)
                {
                    files[wxl.Attributes["Culture"].Value] = wxl.Attributes["File"].Value;
                }
            }

            string culture = CultureInfo.CurrentUICulture.Name;
            if (!files.ContainsKey(culture))
            {
                culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            }
            if (!files.ContainsKey(culture))
            {
                culture = node.Attributes["Default"] != null ? node.Attributes["Default"].Value : null;
            }
            if (culture == null || !files.ContainsKey(culture))
            {
                return;
            }

            string startupPath = Path.GetDirectoryName(new Uri(typeof(WxlLocalization).Assembly.CodeBase).LocalPath);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(Path.Combine(startupPath, files[culture]));
            foreach (XmlNode str in doc.GetElementsByTagName("String"))
            {
                if (str.Attributes["Id"] != null)
                {
                    _strings[str.Attributes["Id"].Value] = str.InnerText;
                }
            }
            _culture = new CultureInfo(culture);
        }

        /// <summary>
        /// Returns the localized text, or the id itself when no string has it.
        /// </summary>
        public static string GetString(string id)
        {
            if (id != null && _strings.ContainsKey(id))
            {
                return _strings[id];
            }
            return id;
        }

        public static System.Windows.MessageBoxOptions MessageBoxFlow
        {
            get
            {
                if (_culture.TextInfo.IsRightToLeft)
                {
                    return System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign;
                }
                return System.Windows.MessageBoxOptions.None;
            }
        }
    }
}
