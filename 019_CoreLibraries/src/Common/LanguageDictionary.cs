/*
 * Holds a table of localized texts keyed by name and reloads it from JSON files whenever the
 * culture changes. Setting CurrentCulture or calling TryInitializeAsync starts TrySetCultureAsync.
 * That method cancels any earlier load, clears the table, finds files by IETF tag or two-letter
 * language name, and merges each file into the table. Only a load that was not superseded commits
 * the culture: it raises property-change notifications, sets the process and thread cultures, and
 * raises CultureChanged. The indexer reads through GetValue and writes through AddOrUpdate, both
 * on the same dictionary that loads lock on.
 */
using CoreLibraries.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLibraries.Common
{
    public class LanguageDictionary : INotifyPropertyChanged
    {
        /// <summary>
        /// Token source of the load in progress; each new load cancels and replaces it, so only the
        /// newest load commits.
        /// </summary>
        private CancellationTokenSource setCTS;

        /// <summary>
        /// True while a culture load that has not been superseded is running.
        /// </summary>
        private bool loadPending;

        private readonly Dictionary<string, string> data;

        /// <summary>
        /// Lazily created shared instance; the public constructor still allows separate
        /// dictionaries.
        /// </summary>
        private static readonly Lazy<LanguageDictionary> defaultInstance =
            new Lazy<LanguageDictionary>(() => new LanguageDictionary());

        public static LanguageDictionary Default => defaultInstance.Value;

        private string _LanguagesFolderPath = FileUtils.GetAbsolutePath("{AppFolder}/languages/");
        /// <summary>
        /// Composite format for the file search; {0} receives a culture name, so "de-DE" gives
        /// "de-DE*.json".
        /// </summary>
        private string _SearchPattern = "{0}*.json";
        /// <summary>
        /// Reported by the getter until a load commits; it starts at the installed UI culture.
        /// </summary>
        private CultureInfo _CurrentCulture = CultureInfo.InstalledUICulture;

        public LanguageDictionary()
        {
            data = new Dictionary<string, string>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event ParamEventHandler<Exception> Error;

        public event EventHandler CultureChanged;

        public CultureInfo CurrentCulture
        {
            get
            {
                return _CurrentCulture;
            }
            set
            {
                // A null culture falls back to the installed UI culture rather than clearing the
                // texts.
                if (value == null)
                    value = CultureInfo.InstalledUICulture;

                // Same IETF tag with no load pending means no reload, so setting the culture again
                // does not clear and refill the texts.
                if (!loadPending && _CurrentCulture?.IetfLanguageTag == value?.IetfLanguageTag)
                    return;

                // The load runs without being awaited, so the getter keeps returning the old
                // culture until the load commits in its finally block.
                TrySetCultureAsync(value).Forget();
            }
        }

        public string this[string key]
        {
            get
            {
                return GetValue(key);
            }
            set
            {
                AddOrUpdate(key, value);
            }
        }

        private async Task<bool> TrySetCultureAsync(CultureInfo newCulture)
        {
            // Cancelling first makes an older load stop at its next check and skip its commit, so
            // two cultures set in quick succession end with the second.
            setCTS?.TryCancel();

            setCTS?.Dispose();
            setCTS = new CancellationTokenSource();

            var cancel = setCTS.Token;
            var result = false;
            loadPending = true;

            try
            {
                // Texts are cleared at the start, so lookups return the fallback value while the
                // load runs.
                lock (data)
                {
                    data.Clear();
                }
                if (newCulture != null && !string.IsNullOrEmpty(_LanguagesFolderPath) && Directory.Exists(_LanguagesFolderPath))
                {
                    var cultureFiles = await Task.Run(() =>
                    {
                        cancel.ThrowIfCancellationRequested();

                        var searchPattern = string.Format(_SearchPattern, newCulture.IetfLanguageTag);
                        var files = Directory.GetFiles(_LanguagesFolderPath, searchPattern);
                        if (files.Length > 0)
                            return files;

                        // Falls back to the neutral language files, so "de-AT" with no
                        // "de-AT*.json" file loads "de*.json".
                        searchPattern = string.Format(_SearchPattern, newCulture.TwoLetterISOLanguageName);
                        files = Directory.GetFiles(_LanguagesFolderPath, searchPattern);

                        return files;
                    }).WithCancellation(cancel);

                    if (cultureFiles != null && cultureFiles.Length > 0)
                    {
                        try
                        {
                            // Files are merged one after another into the same table, in the order
                            // Directory.GetFiles returned them.
                            foreach (string cultureFile in cultureFiles)
                            {
                                var json = await Task.Run(() =>
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    return FileUtils.ReadAllText(cultureFile);
                                }).WithCancellation(cancel);

                                if (!string.IsNullOrWhiteSpace(json))
                                {
                                    lock (data)
                                    {
                                        // Checked inside the lock, so a superseded load cannot add
                                        // texts after the newer load has cleared the table.
                                        cancel.ThrowIfCancellationRequested();
                                        JsonConvert.PopulateObject(json, data);
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // A failing file stops the remaining files, but the error is only
                            // reported and the load still commits with result true.
                            Error?.Invoke(this, new ParamEventArgs<Exception>(ex));
                        }
                    }
                }

                // True even when no folder or no files exist; the culture still switches, with an
                // empty table.
                result = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new ParamEventArgs<Exception>(ex));
            }
            finally
            {
                // A cancelled load leaves loadPending set and commits nothing; the newer load that
                // cancelled it does the commit.
                if (!cancel.IsCancellationRequested)
                {
                    loadPending = false;
                    _CurrentCulture = newCulture;

                    OnPropertyChanged(nameof(CurrentCulture));
                    // "Item[]" tells bindings that every indexer value may have changed.
                    OnPropertyChanged("Item[]");

                    // Sets the culture for the current thread and for threads created later, so
                    // formatting follows the loaded language.
                    CultureInfo.CurrentCulture = newCulture;
                    CultureInfo.CurrentUICulture = newCulture;
                    CultureInfo.DefaultThreadCurrentCulture = newCulture;
                    CultureInfo.DefaultThreadCurrentUICulture = newCulture;

                    CultureChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            return result;
        }

        public string GetValue(string key, string nullValue = null)
        {
            // A null key throws from Dictionary; a stored null returns nullValue, and each § in a
            // text becomes a line break.
            if (data.TryGetValue(key, out string res))
                return res?.Replace("§", Environment.NewLine) ?? nullValue;

            return nullValue;
        }

        /// <summary>
        /// Writes go straight to the table and raise "Item[]" so bound texts refresh.
        /// </summary>
        private void AddOrUpdate(string key, string value)
        {
            data.AddOrUpdate(key, value);
            OnPropertyChanged("Item[]");
        }

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the folder and pattern, then loads directly, skipping the setter's same-tag check,
        /// so it always reloads.
        /// </summary>
        public Task<bool> TryInitializeAsync(CultureInfo defaultCulture, string languageFolderPath, string searchPattern)
        {
            _LanguagesFolderPath = languageFolderPath;
            _SearchPattern = searchPattern;
            return TrySetCultureAsync(defaultCulture);
        }

        /// <summary>
        /// Keeps the current folder, which defaults to the path built from
        /// "{AppFolder}/languages/".
        /// </summary>
        public Task<bool> TryInitializeAsync(CultureInfo defaultCulture, string searchPattern)
        {
            _SearchPattern = searchPattern;
            return TrySetCultureAsync(defaultCulture);
        }
    }
}
