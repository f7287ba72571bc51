/*
 * Helpers shared by the UI: writing appSettings into the program's config file, retranslating open
 * windows after a culture change, and copying objects through JSON. Retranslation walks each
 * window's logical tree, maps each plain string back to its Multilingual key and looks that key up
 * again in the current culture.
 */
using MYLibrary.Localization;
using Newtonsoft.Json;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MYLibrary.Functions
{
    public static class SharedFunctions
    {
        /// <summary>Writes an appSettings value into the program's .config file.</summary>
        public static void AddOrUpdateAppSettings(string key, string value)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = config.AppSettings.Settings;
            if (settings[key] == null)
                settings.Add(key, value);
            else
                settings[key].Value = value;
            // Saves only the changed parts; RefreshSection makes the next AppSettings read see the
            // new value instead of the cached one.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
        }

        /// <summary>
        /// Translates again, into the current culture, the plain texts of the open windows that were translated before.
        /// </summary>
        public static void TranslateTextInControlInHistory()
        {
            foreach (Window window in Application.Current.Windows)
                Translate(window);
        }

        private static void Translate(object element)
        {
            if (!(element is DependencyObject node))
                return;
            // The headered types are tested before ContentControl because HeaderedContentControl
            // derives from it; for them only the header is retranslated.
            DependencyProperty property = node is HeaderedItemsControl ? HeaderedItemsControl.HeaderProperty
                : node is HeaderedContentControl ? HeaderedContentControl.HeaderProperty
                : node is ContentControl ? ContentControl.ContentProperty
                : node is TextBlock ? TextBlock.TextProperty : null;
            // Bound values and non-string content, such as a nested panel, are skipped here; the
            // recursion below reaches the nested elements.
            if (property != null && !BindingOperations.IsDataBound(node, property) && node.GetValue(property) is string text)
                node.SetValue(property, Retranslate(text));
            foreach (object child in LogicalTreeHelper.GetChildren(node))
                Translate(child);
        }

        private static string Retranslate(string text)
        {
            string key = Multilingual.FindKey(text);
            // FindKey matches a key or a text of any loaded culture, so the text shown in any
            // language maps back to the same key; unknown texts stay as they are.
            return key == null ? text : Multilingual.GetTranslation(key);
        }

        public static T JsonClone<T>(T source)
        {
            // Copies only what Json.NET serializes, into new objects.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }
    }
}
