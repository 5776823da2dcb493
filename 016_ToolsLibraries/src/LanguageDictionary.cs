using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.ComponentModel;
using Newtonsoft.Json;

namespace ToolsLibraries
{
    /// <summary>
    /// LanguageDictionary is a class that stores and manages the language files.
    /// Call TryInitializeAsync() to load the last detected system language from file.
    /// Use CurrentCulture to get the current language or change the language using CurrentCulture.
    /// Use Indexer getter to get the value of a specific key e.g language["Hola"].
    /// </summary>
    public class LanguageDictionary : INotifyPropertyChanged
    {
        private string _LanguagesFolderPath = FileUtils.GetAbsolutePath("{AppFolder}/Localization/");
        /// <summary>
        /// {0} is replaced by the culture tag. For a process "Launcher" and culture "de-DE" this
        /// gives "Launcher_de-DE.json".
        /// </summary>
        private string _SearchPattern = Process.GetCurrentProcess().ProcessName + "_{0}.json";
        private CultureInfo _CurrentCulture = CultureInfo.InstalledUICulture;

        private CancellationTokenSource setCTS = null;
        private bool loadPending;
        private readonly Dictionary<string, string> data;

        #region 

        private static readonly Lazy<LanguageDictionary> defaultInstance = new Lazy<LanguageDictionary>(() => new LanguageDictionary());

        /// <summary>
        /// 获取默认实例
        /// </summary>
        public static LanguageDictionary Default => defaultInstance.Value;

        #endregion

        #region Events

        /// <summary>
        /// Occurs when [property changed].
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs when [error].
        /// </summary>
        public event EventHandler<Exception> Error;

        /// <summary>
        /// Occurs when [culture changed].
        /// </summary>
        public event EventHandler CultureChanged;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LanguageDictionary"/> class.
        /// </summary>
        public LanguageDictionary()
        {
            data = new Dictionary<string, string>();
        }

        /// <summary>
        /// 语言
        /// </summary>
        public CultureInfo CurrentCulture
        {
            get => _CurrentCulture;

            set
            {
                if (value == null)
                    value = CultureInfo.InstalledUICulture;

                // Setting the same tag again is ignored unless a load is pending. The load is
                // fire-and-forget, so errors reach callers only through the Error event.
                if (!this.loadPending && this._CurrentCulture?.IetfLanguageTag == value?.IetfLanguageTag)
                    return;

                this.TrySetCultureAsync(value);
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="System.String"/> with the specified key.
        /// </summary>
        /// <value>
        /// Example: string translatedValue=value["Hello"]
        /// </value>
        /// <param name="key">Value for the key</param>
        /// <returns></returns>
        public string this[string key]
        {
            get => this.GetValue(key, null);
            set => this.AddOrUpdate(key, value);
        }

        /// <summary>
        /// Tries to set Culture and check if exist {ProcessName}_{Culture}.json file to load specified Languages.
        /// </summary>
        /// <param name="newCulture">New Culture.</param>
        /// <returns> True/False if cannot load the Culture correctly返回值是是否成功。</returns>
        private async Task<bool> TrySetCultureAsync(CultureInfo newCulture)
        {
            // Cancels any load still running. Only the newest request may apply its culture in the
            // finally block.
            this.setCTS?.Cancel();
            this.setCTS?.Dispose();
            this.setCTS = new CancellationTokenSource();
            var cancel = setCTS.Token;

            var result = false;
            this.loadPending = true;
            try
            {
                // The old strings are cleared before the new ones load. Lookups in between return
                // the fallback value.
                lock (this.data)
                {
                    this.data.Clear();
                }

                if (newCulture != null && !string.IsNullOrEmpty(_LanguagesFolderPath) &&
                    Directory.Exists(_LanguagesFolderPath))
                {
                    var files = await Task.Run(() =>
                    {
                        cancel.ThrowIfCancellationRequested();
                        var searchPattern = string.Format(_SearchPattern, newCulture.IetfLanguageTag);
                        var f = Directory.GetFiles(_LanguagesFolderPath,
                            searchPattern);
                        // Falls back from the full tag to the two-letter language. For example
                        // "fr-CA" finds no file and then tries "fr".
                        if (f.Length == 0)
                        {
                            searchPattern = string.Format(_SearchPattern, newCulture.TwoLetterISOLanguageName);
                            f = Directory.GetFiles(_LanguagesFolderPath,
                                searchPattern);
                        }
                        return f;
                    });

                    if (files != null && files.Length > 0)
                    {
                        try
                        {
                            foreach (var cultureFile in files)
                            {
                                var json = await Task.Run(() =>
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    return FileUtils.ReadAllText(cultureFile);
                                });

                                if (!string.IsNullOrWhiteSpace(json))
                                {
                                    // Each matching file is merged into the same dictionary, so
                                    // later files override earlier keys.
                                    lock (this.data)
                                    {
                                        cancel.ThrowIfCancellationRequested();
                                        JsonConvert.PopulateObject(json, this.data);
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException) // Expected 忽略掉。
                        {
                        }
                        catch (Exception ex)
                        {
                            Error?.Invoke(this, ex);
                        }
                    }
                }

                // Si el archivo no existe aplica no traduce, deja inglés por defecto.
                result = true;
            }
            catch (OperationCanceledException) // Expected 忽略掉。
            {
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, ex);
            }
            finally
            {
                // This also runs after failures. Unless the load was cancelled, the culture is
                // switched and the process-wide default cultures are set, even when the return
                // value is false.
                if (cancel.IsCancellationRequested == false)
                {
                    this.loadPending = false;
                    this._CurrentCulture = newCulture;

                    this.OnPropertyChanged("CurrentCulture");
                    // "Item[]" tells bindings that use the indexer to re-read every key.
                    this.OnPropertyChanged("Item[]");

                    CultureInfo.CurrentCulture = newCulture;
                    CultureInfo.CurrentUICulture = newCulture;
                    CultureInfo.DefaultThreadCurrentCulture = newCulture;
                    CultureInfo.DefaultThreadCurrentUICulture = newCulture;

                    CultureChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the value of the key of the current culture dictionary.
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="nullValue">无数据时返回的值</param>
        /// <returns>String with the value of the key in current culture language, else return null if doesn't exist.</returns>
        public string GetValue(string key, string nullValue = null)
        {
            if (data.TryGetValue(key, out var value))
                return value?.Replace("§", Environment.NewLine) ?? nullValue;
            return nullValue;
        }

        /// <summary>
        /// Adds or Update the Key and Value in CurrentCulture collection.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        private void AddOrUpdate(string key, string value)
        {
            this.data.Remove(key);
            this.data.Add(key, value);
            this.OnPropertyChanged("Item[]");
        }

        /// <summary>
        /// 属性更改
        /// </summary>
        /// <param name="propertyName">属性名</param>
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Try to Initialize if can found the correct language file.
        /// </summary>
        /// <param name="defaultCulture">
        /// Can set a Culture to run if no can found the correct.
        /// Example: new CultureInfo("en-US")
        /// </param>
        /// <param name="languageFolderPath">LanguageFilesFullPath.</param>
        /// <param name="searchPattern">LanguageFile SearchPattern.</param>
        /// <returns>True if can read the correct 如果可以读取正确的话返回True</returns>
        public Task<bool> TryInitializeAsync(CultureInfo defaultCulture, string languageFolderPath, string searchPattern)
        {
            // The new folder and pattern persist for all later culture changes on this instance.
            _LanguagesFolderPath = languageFolderPath;
            _SearchPattern = searchPattern;
            return this.TrySetCultureAsync(defaultCulture);
        }

        /// <summary>
        /// Try to Initialize if can found the correct language file.
        /// </summary>
        /// <param name="defaultCulture">
        /// Can set a Culture to run if no can found the correct.
        /// Example: new CultureInfo("en-US")
        /// </param>
        /// <param name="searchPattern">LanguageFile SearchPattern.</param>
        /// <returns>True if can read the correct 如果可以读取正确的话返回True</returns>
        public Task<bool> TryInitializeAsync(CultureInfo defaultCulture, string searchPattern)
        {
            _SearchPattern = searchPattern;
            return this.TrySetCultureAsync(defaultCulture);
        }

        /// <summary>
        /// Try to Initialize if can found the correct language file.
        /// </summary>
        /// <param name="defaultCulture">
        /// Can set a Culture to run if no can found the correct.
        /// Example: new CultureInfo("en-US")
        /// </param>
        /// <returns>True if can read the correct 如果可以读取正确的话返回True</returns>
        public Task<bool> TryInitializeAsync(CultureInfo defaultCulture)
        {
            return this.TrySetCultureAsync(defaultCulture);
        }
    }
}
