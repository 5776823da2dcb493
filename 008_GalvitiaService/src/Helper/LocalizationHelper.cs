/*
 * Loads translation sets from JSON files in the Localization folder beside the assembly and looks
 * up text by token for the current language. Initialize must run before Localizations is first
 * read, because the file prefix selects which files load and the product titles are substituted
 * into values while each file is parsed. The list is built once on first access and kept in a
 * static field. GetLocalizationState and GetLocalization both match CurrentLanguage ignoring case,
 * but they fall back differently.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galvitia.Core;
using Galvitia.State;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Helper class for handling language localizations
    /// </summary>
    public class LocalizationHelper
    {
        /// <summary>
        /// Set only by Initialize; a null prefix interpolates as empty, so the pattern becomes
        /// *.json and every JSON file in the folder is read.
        /// </summary>
        private static string _filePrefix;
        private static string _productTitle;
        private static string _mobileProductTitle;
        /// <summary>
        /// Null until the first read of Localizations; once assigned it is never rebuilt, so
        /// calling Initialize after loading has no effect on it.
        /// </summary>
        private static IList<LocalizationLanguageState> _localizations;

        /// <summary>
        /// Gets the available localizations
        /// </summary>
        public static IList<LocalizationLanguageState> Localizations
        {
            get
            {
                if (_localizations == null)
                {
                    try
                    {
                        // Assigned before any file is read, so if enumeration throws, the partly
                        // filled list stays cached and loading is not retried.
                        _localizations = new List<LocalizationLanguageState>();

                        var localizationPath = Path.Combine(SystemResourceService.GetAssemblyDirectory(), "Localization");
                        foreach (var eachFile in Directory.EnumerateFiles(localizationPath, $"{_filePrefix}*.json"))
                        {
                            // A file that fails to parse, or that has no Translations, comes back
                            // as null and is skipped with a warning.
                            var localization = ReadLocalization(eachFile);
                            if (localization != null)
                                _localizations.Add(localization);
                            else
                                Logger.Warn($"Error while reading localization: { eachFile }");
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception, "Error while reading Localization");
                    }
                }

                return _localizations;
            }
        }

        /// <summary>
        /// Gets the current language setting
        /// </summary>
        public static string CurrentLanguage { get; set; } = @"en-US";

        /// <summary>
        /// Gets the state of the current localization
        /// </summary>
        /// <returns></returns>
        public static LocalizationLanguageState GetLocalizationState()
        {
            if (Localizations != null)
            {
                // The exact match is tried first, ignoring case: CurrentLanguage "EN-us" finds the
                // key "en-US".
                var localization = Localizations.FirstOrDefault(f => f.Key.ToLower() == CurrentLanguage.ToLower());
                if (localization != null)
                    return localization;

                // When the current language has no file, en-US is used; null results only if no
                // en-US file loaded either.
                localization = Localizations.FirstOrDefault(f => f.Key.ToLower() == @"en-us");
                if (localization != null)
                    return localization;
            }
            return null;
        }

        /// <summary>
        /// Initializes the specified file prefix.
        /// </summary>
        /// <param name="filePrefix">The file prefix.</param>
        /// <param name="productTitle">The product title.</param>
        /// <param name="mobileProductTitle">The mobile product title.</param>
        public static void Initialize(string filePrefix, string productTitle, string mobileProductTitle)
        {
            _filePrefix = filePrefix;
            _productTitle = productTitle;
            _mobileProductTitle = mobileProductTitle;
        }

        /// <summary>
        /// Gets the localization of the specified token and current language.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="argument">The argument.</param>
        /// <returns></returns>
        public static string GetLocalization(string token, string argument = null)
        {
            try
            {
                var localization = Localizations.FirstOrDefault(lc => lc.Key.ToLower() == CurrentLanguage.ToLower());
                // The second try compares only the part of each key before the first hyphen with
                // the whole CurrentLanguage, so "de" finds "de-DE". There is no en-US fallback
                // here.
                if (localization == null)
                    localization = Localizations.FirstOrDefault(lc => lc.Key.Split(new char[] { '-' })[0].ToLower() == CurrentLanguage.ToLower());

                if (localization != null)
                {
                    // An unknown token finds no entry, so reading Value and calling Replace on it
                    // throws; the catch logs this and the method returns the placeholder text.
                    var text = localization.Translations.FirstOrDefault(c => c.Key == token).Value.Replace("{ProductTitle}", _productTitle).Replace("{MobileProductTitle}", _mobileProductTitle);

                    if (!string.IsNullOrWhiteSpace(argument))
                        text = string.Format(text, argument);

                    return text;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, $"Error while translating {token} at index {CurrentLanguage}");
            }

            return @"**Not translated**";
        }

        private static LocalizationLanguageState ReadLocalization(string fileName)
        {
            try
            {
                // Content that is not an object, a missing Language, Name or Flag, or a
                // translation that is not a plain string value makes a step throw, and the catch
                // returns null.
                JObject content = JsonConvert.DeserializeObject(File.ReadAllText(fileName, Encoding.UTF8)) as JObject;
                if (content.ContainsKey(@"Translations"))
                {
                    var translations = new Dictionary<string, string>();
                    foreach (var eachTranslation in (IEnumerable<JToken>)content[@"Translations"])
                    {
                        JProperty translation = (JProperty)eachTranslation;
                        var value = ((string)((JValue)translation.Value).Value).Replace("{ProductTitle}", _productTitle).Replace("{MobileProductTitle}", _mobileProductTitle);
                        translations.Add(translation.Name, value);
                    }

                    return new LocalizationLanguageState(((JValue)content[@"Language"]).Value as string, ((JValue)content[@"Name"]).Value as string, ((JValue)content[@"Flag"]).Value as string, translations);
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        private static void CheckLocalization(IEnumerable<LocalizationLanguageState> localizations)
        {
            // This is a deferred query, so each Count and ElementAt below re-runs it. Each entry
            // pairs the Flag, used as a label, with that localization's keys.
            var list1 = localizations.Select(c => (c.Flag, c.Translations.Select(d => d.Key).ToList()));

            var first = list1.FirstOrDefault();
            // Empty input makes FirstOrDefault return the default tuple, whose key list is null,
            // so nothing is compared.
            if (first.Item2 != null)
            {
                for (int i = 1; i < list1.Count(); i++)
                {
                    // Keys are compared in both directions against the first localization: with
                    // first {A,B} and another {B,C}, A is reported missing in the other and C
                    // missing in the first.
                    var missingKeys = first.Item2.Except(list1.ElementAt(i).Item2).ToList();
                    var missingKeys2 = list1.ElementAt(i).Item2.Except(first.Item2).ToList();
                    if (missingKeys.Count() != 0)
                        Console.WriteLine($"Error on localization, keys are missing in {list1.ElementAt(i).Item1}:{string.Join(@",", missingKeys)}");
                    if (missingKeys2.Count() != 0)
                        Console.WriteLine($"Error on localization, keys are missing {first.Item1}:{string.Join(@",", missingKeys2)}");
                }
            }
        }
    }
}
