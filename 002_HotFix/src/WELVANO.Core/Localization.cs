using System.Collections.Generic;
using System.IO;

namespace WELVANO.Core
{
    /// <summary>
    /// The app's texts in the chosen locale, read from the key=value file of that locale that ships
    /// with the code, and the chosen data website.
    /// </summary>
    public class Localization
    {
        public enum eWebSite
        {
            CN,
            US,
            JP
        }

        public enum eLocale
        {
            en_US
        }

        static Localization _instance;

        public static Localization Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Localization();
                    _instance.SetLocale(eLocale.en_US);
                }
                return _instance;
            }
        }

        Dictionary<string, string> _texts = new Dictionary<string, string>();

        public eWebSite WebSite { get; private set; }

        public void SetWebSite(eWebSite site)
        {
            WebSite = site;
        }

        public void SetLocale(eLocale locale)
        {
            var texts = new Dictionary<string, string>();
            using (var reader = new StreamReader(typeof(Localization).Assembly.GetManifestResourceStream(locale + ".txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                        texts[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
            _texts = texts;
        }

        /// <summary>
        /// The text of the key in the current locale; a single space for a key it lacks.
        /// </summary>
        public string Get(string key)
        {
            string text;
            return _texts.TryGetValue(key, out text) ? text : " ";
        }
    }
}
