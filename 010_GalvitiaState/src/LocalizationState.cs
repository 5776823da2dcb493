/*
 * Resolves a requested language tag against a set of available languages, each with a key, name,
 * flag, translations and e-mail recipients. The constructor tries an exact case-insensitive key
 * match first, then a match on the part before the first hyphen. On success it stores the matched
 * key and sets the static SelectedCulture. GetSelectedLanguage returns the language for the stored
 * key, or the first one.
 */
using Galvitia.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galvitia.State
{
    public class LocalizationLanguageState
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Flag { get; set; }
        public IDictionary<string, string> Translations { get; set; }
        /// <summary>
        /// The e-mail recipients of this language; none unless set.
        /// </summary>
        public IList<LocalizationEmailState> Emails { get; set; } = new List<LocalizationEmailState>();

        public LocalizationLanguageState(
            string key,
            string name,
            string flag,
            IDictionary<string, string> translations)
        {
            Key = key;
            Name = name;
            Flag = flag;
            Translations = translations;
        }

        public override string ToString()
        {
            // Throws if Translations is null; the number shown is the count of translation
            // entries.
            return $"[{Key}] {Name} ({Translations.Count})";
        }
    }

    public class LocalizationState
    {
        public string SelectedLanguage { get; private set; } = "en-US";
        /// <summary>
        /// Static, so the latest successful match in any instance sets it for the whole process; an
        /// unmatched request leaves the earlier culture in place.
        /// </summary>
        public static CultureInfo SelectedCulture { get; private set; } = CultureInfo.GetCultureInfo("en-US");
        public IEnumerable<LocalizationLanguageState> AvailableLanguages { get; }

        public LocalizationState(
            string selectedLanguage,
            IEnumerable<LocalizationLanguageState> availableLanguages)
        {
            SelectedLanguage = selectedLanguage;
            AvailableLanguages = availableLanguages;

            // With a null list nothing is matched and SelectedLanguage stays exactly as requested.
            // The exact lookup and its GetCultureInfo call sit outside the try, so a null request
            // or an unknown culture key throws to the caller.
            if (AvailableLanguages != null)
            {
                // Checking language with culture
                var language = AvailableLanguages.FirstOrDefault(f => f.Key.ToLower() == selectedLanguage.ToLower());
                if (language != null)
                {
                    SelectedLanguage = language.Key;
                    SelectedCulture = CultureInfo.GetCultureInfo(language.Key);
                    return;
                }

                // Checking language without culture
                try
                {
                    // Example: request "de-AT" against keys "de-DE" and "en-US" fails the exact
                    // match, then "de" equals "de" and SelectedLanguage becomes "de-DE". Only the
                    // first prefix match is used.
                    language = AvailableLanguages.FirstOrDefault(f => f.Key.Split('-')[0].ToLower() == selectedLanguage.Split('-')[0].ToLower());
                    if (language != null)
                    {
                        SelectedLanguage = language.Key;
                        SelectedCulture = CultureInfo.GetCultureInfo(language.Key);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Localization requested {selectedLanguage}, error: {ex.Message}");
                }
            }
        }

        public LocalizationState With(
            string selectedLanguage = null,
            IEnumerable<LocalizationLanguageState> availableLanguages = null)
        {
            return new LocalizationState(
                selectedLanguage ?? SelectedLanguage,
                availableLanguages ?? AvailableLanguages);
        }

        /// <summary>
        /// Returns null only when the list is null or empty; otherwise falls back to the first
        /// language when the stored key has no match.
        /// </summary>
        public LocalizationLanguageState GetSelectedLanguage()
        {
            if (AvailableLanguages != null)
            {
                // Checking language with culture
                var language = AvailableLanguages.FirstOrDefault(f => f.Key.ToLower() == SelectedLanguage.ToLower());
                if (language != null)
                {
                    return language;
                }

                // Grabbing first available language when there is no matching culture
                if (AvailableLanguages.Any())
                {
                    return AvailableLanguages.First();
                }
            }

            return null;
        }
    }
}
