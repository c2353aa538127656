/*
 * A lazily created singleton that maps language names to key-to-text dictionaries. LoadLanguages
 * reads Languages.json through the IAssetsManager dependency service as a JSON list of file names.
 * It then loads each listed file as a JSON object of strings and keeps the non-empty ones under
 * that file name. SetLanguage accepts only names already loaded, so it must come after
 * LoadLanguages. GetLocalizedString falls back to returning the key itself.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Ixreza
{
    public class LocalizationManager
    {

        private static LocalizationManager m_instance;

        public static LocalizationManager GetInstance
        {
            get
            {
                // The instance is created on first access, with no locking around the check.
                if (m_instance == null)
                {
                    m_instance = new LocalizationManager();
                }
                return m_instance;
            }
        }

        private Dictionary<string, Dictionary<string, string>> m_localizations = new Dictionary<string, Dictionary<string, string>>();

        private String m_sCurrentLanguage = "";

        private LocalizationManager()
        {
            m_sCurrentLanguage = "";
        }

        public String GetLocalizedString(String sKey)
        {
            // An empty current language short-circuits the lookup. Any other value was admitted by
            // SetLanguage, so the outer dictionary lookup cannot miss. A missing key returns the
            // key unchanged.
            if(m_sCurrentLanguage != "" && m_localizations[m_sCurrentLanguage].ContainsKey(sKey))
            {
                return m_localizations[m_sCurrentLanguage][sKey];
            }
            return sKey;
        }

        public void SetLanguage(String sLanguage)
        {
            // Unknown names are ignored, and the previously selected language stays active.
            if (m_localizations.ContainsKey(sLanguage))
            {
                m_sCurrentLanguage = sLanguage;
            }
        }

        public void LoadLanguages()
        {
            try
            {
                var _assetsManager = DependencyService.Get<IAssetsManager>();
                String sLanguages = _assetsManager.LoadTextFile("Languages.json");
                if(sLanguages.Length > 0)
                {
                    // Each listed name doubles as the file name and the language key. For example,
                    // if the list holds "es.json", SetLanguage must then be called with "es.json".
                    List<String> languageNames = JsonConvert.DeserializeObject<List<String>>(sLanguages);
                    foreach(var languageName in languageNames)
                    {
                        String sLanguage = _assetsManager.LoadTextFile(languageName);
                        if(sLanguage.Length > 0)
                        {
                            Dictionary<string, string> dicLanguage = JsonConvert.DeserializeObject<Dictionary<string, string>>(sLanguage);
                            if (dicLanguage.Count > 0)
                            {
                                // Add throws on a duplicate name, such as a repeated list entry or
                                // a second LoadLanguages call. The catch below then ends the load,
                                // and languages added before the duplicate are kept.
                                m_localizations.Add(languageName, dicLanguage);
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Any failure, such as an unavailable service, bad JSON or a duplicate, stops the
                // remaining loads and clears the selection, so lookups return raw keys until
                // SetLanguage succeeds.
                m_sCurrentLanguage = "";
            }
        }
    }
}
