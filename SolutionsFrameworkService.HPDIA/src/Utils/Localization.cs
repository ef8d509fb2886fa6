/*
 * Turns a language code and an optional country into a culture name. It then loads a translation
 * XML embedded in the assembly and keeps that culture's element, whose child elements are looked
 * up by key. Language, Country, Initialized and the single Instance are static and shared.
 * Initialize must run before lookups, or they return the key unchanged. IsRTL and SetRTLMode
 * depend on the Language that Initialize stored.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;

namespace SolutionsFrameworkService.HPDIA.Utils
{
    class Localization
    {

        public static bool Initialized = false;
        public static string Language;
        public static string Country;
        public static Localization Instance = new Localization();

        XmlNode transNode;

        public void Initialize(string lang = "", string country = "")
        {
            // Lower-casing makes the matching case-insensitive. Null arguments would throw here.
            Language = lang.ToLower();
            Country = country.ToLower();

            string culture = string.Empty;
            // Several codes share one culture: ca, es, eu and gl give es-ES, and nb, no and nn
            // give nb-NO. An empty or unknown code gives en-US.
            switch (Language)
            {
                case "ar": culture = "ar-SA"; break;
                case "bg": culture = "bg-BG"; break;
                case "ca":
                case "es":
                case "eu":
                case "gl": culture = "es-ES"; break;
                case "pt":
                    // Portuguese becomes pt-BR only for country br, and pt-PT for any other
                    // country.
                    if (Country == "br")
                    {
                        culture = "pt-BR";
                    }
                    else
                    {
                        culture = "pt-PT";
                    }
                    break;
                case "cs": culture = "cs-CZ"; break;
                case "da": culture = "da-DK"; break;
                case "et": culture = "et-EE"; break;
                case "nl": culture = "nl-NL"; break;
                case "fi": culture = "fi-FI"; break;
                case "fr": culture = "fr-FR"; break;
                case "de": culture = "de-DE"; break;
                case "el": culture = "el-GR"; break;
                case "he": culture = "he-IL"; break;
                case "hr": culture = "hr-HR"; break;
                case "hu": culture = "hu-HU"; break;
                case "it": culture = "it-IT"; break;
                case "ja": culture = "ja-JP"; break;
                case "ko": culture = "ko-KR"; break;
                case "lt": culture = "lt-LT"; break;
                case "lv": culture = "lv-LV"; break;
                case "nb":
                case "no":
                case "nn": culture = "nb-NO"; break;
                case "pl": culture = "pl-PL"; break;
                case "ro": culture = "ro-RO"; break;
                case "ru": culture = "ru-RU"; break;
                case "sk": culture = "sk-SK"; break;
                case "sl": culture = "sl-SI"; break;
                case "sr": culture = "sr-BA"; break;
                case "zh":
                    // Chinese becomes zh-HK or zh-TW for those countries, and zh-CN otherwise.
                    switch (Country)
                    {
                        case "hk":
                            culture = "zh-HK";
                            break;
                        case "tw":
                            culture = "zh-TW";
                            break;
                        default:
                            culture = "zh-CN";
                            break;
                    }
                    break;
                case "sv": culture = "sv-SE"; break;
                case "th": culture = "th-TH"; break;
                case "tr": culture = "tr-TR"; break;
                case "uk": culture = "uk-UA"; break;
                case "zz": culture = "zz-ZZ"; break;
                default: culture = "en-US"; break;
            }
            SetTranslationNode(culture);
        }

        /// <summary>
        /// The key is used as an XPath relative to the culture element, so "Title" returns the text
        /// of its Title child. A missing node, invalid XPath or a null culture element all come
        /// back as the key itself.
        /// </summary>
        public string GetTranslationFromKey(string key)
        {
            try
            {
                XmlNode node = transNode.SelectSingleNode(key);
                if (node != null)
                {
                    return node.InnerText;
                }
                else
                {
                    return key;
                }
            }
            catch (Exception)
            {
                return (key);
            }
        }

        private void SetTranslationNode(string locale)
        {
            var assembly = GetType().Assembly;
            using (var stream = assembly.GetManifestResourceStream(@"SolutionsFrameworkService.HPDIA.Resources.Strings.HPDIA_Trans.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);
                // The culture name is looked up as a child element of the document root.
                transNode = doc.DocumentElement.SelectSingleNode(locale);
                // Falls back to en-US. If that element is also absent, transNode stays null and
                // every lookup returns its key.
                if (transNode == null) transNode = doc.DocumentElement.SelectSingleNode("en-US");
                // Set only after the resource loaded and parsed without throwing.
                Initialized = true;
            }

        }

        /// <summary>
        /// Checks the language code, not the culture, so only ar and he count as right-to-left.
        /// </summary>
        public bool IsRTL()
        {
            return (Localization.Language == "ar" || Localization.Language == "he");
        }

        /// <summary>
        /// Only switches a form to right-to-left; left-to-right forms are left unchanged. The
        /// Suspend and Resume calls group the two property changes into one layout pass.
        /// </summary>
        public void SetRTLMode(Form targetWin)
        {
            if (IsRTL())
            {
                targetWin.SuspendLayout();
                targetWin.RightToLeft = RightToLeft.Yes;
                targetWin.RightToLeftLayout = true;
                targetWin.ResumeLayout();
            }
        }
    }
}
