using System.Collections.Generic;
using System.Linq;

namespace MYLibrary.Localization
{
    /// <summary>
    /// Texts by culture name ("zh_CN", "en_US") and key; a key without a text in the current culture stands for itself.
    /// </summary>
    public static class Multilingual
    {
        private static Dictionary<string, Dictionary<string, string>> resource_ = new Dictionary<string, Dictionary<string, string>>();
        private static string culture_;

        public static void LoadLanguageResource(Dictionary<string, Dictionary<string, string>> resource)
        {
            resource_ = resource;
        }

        public static void SetCulture(string culture)
        {
            culture_ = culture;
        }

        public static string GetTranslation(string key)
        {
            if (key != null && culture_ != null && resource_.TryGetValue(culture_, out var texts) && texts.TryGetValue(key, out var text))
                return text;
            return key;
        }

        /// <summary>The key whose text is the given one in any culture, or null.</summary>
        internal static string FindKey(string text)
        {
            return resource_.Values.SelectMany(texts => texts).Where(pair => pair.Value == text || pair.Key == text)
                .Select(pair => pair.Key).FirstOrDefault();
        }
    }
}
