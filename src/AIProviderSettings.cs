/*
 * Keeps the list of AI providers and stores it as indented JSON under the user's application data
 * folder. Load reads that file, or falls back to an empty list. AddProvider, SelectProvider and
 * RemoveProvider each change the list and then call Save at once, so the file follows every
 * change. SelectedProvider returns the first provider flagged as selected, or null when none is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ExtraButtons
{
    /// <summary>
    /// Plain data record, serialized by property name. AIChatService reads BaseUrl, Model and
    /// ApiKey from it to build its request.
    /// </summary>
    public class AIProvider
    {
        public string Name { get; set; }
        public string ApiKey { get; set; }
        public string BaseUrl { get; set; }
        public bool IsSelected { get; set; }
        public string Model { get; set; }
    }

    public class AIProviderSettings
    {
        public List<AIProvider> Providers { get; set; } = new List<AIProvider>();

        /// <summary>
        /// Resolves to ExtraButtons\ai_settings.json inside the per-user roaming application data
        /// folder.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ExtraButtons",
            "ai_settings.json"
        );

        // Getter for the currently selected provider
        public AIProvider SelectedProvider => Providers.Find(p => p.IsSelected);

        /// <summary>
        /// Every path returns a non-null instance: a missing file, a read or parse exception, or
        /// JSON that deserializes to null all give empty settings.
        /// </summary>
        public static AIProviderSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    return JsonConvert.DeserializeObject<AIProviderSettings>(json) ?? new AIProviderSettings();
                }
            }
            catch (Exception)
            {
            }
            return new AIProviderSettings();
        }

        public void Save()
        {
            try
            {
                // The directory is created first because File.WriteAllText does not create missing
                // folders. Any exception is caught, so callers are not told when a save fails.
                string directory = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(SettingsPath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every new provider gets the same fixed BaseUrl and Model. It is selected only when the
        /// list was empty, so the first provider added becomes the default.
        /// </summary>
        public void AddProvider(string name, string apiKey)
        {
            var provider = new AIProvider
            {
                Name = name,
                ApiKey = apiKey,
                BaseUrl = "https://generativelanguage.googleapis.com",
                Model = "gemini-1.0-pro",
                IsSelected = Providers.Count == 0
            };
            Providers.Add(provider);
            Save();
        }

        public void SelectProvider(string name)
        {
            foreach (var provider in Providers)
            {
                // The flag is set on each provider whose name matches and cleared on all others.
                // An unknown name leaves none selected.
                provider.IsSelected = provider.Name == name;
            }
            Save();
        }

        public void RemoveProvider(string name)
        {
            Providers.RemoveAll(p => p.Name == name);
            // Keeps a selection while any provider remains. Example: with [A selected, B],
            // removing A removes every entry named A, then flags B.
            if (Providers.Count > 0 && !Providers.Exists(p => p.IsSelected))
            {
                Providers[0].IsSelected = true;
            }
            Save();
        }
    }
}
