/*
 * Holds the shared app list as one lazily created instance whose Apps collection raises a change
 * notification only when a different collection is assigned. TryLoadAppsAsync copies the given
 * list into a new collection, uses an empty one for null input or a failed copy, and always
 * returns an already completed true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using WhiteboardBase;

namespace GarlaNix
{
    public class AppsService : ObservableObject
    {
        /// <summary>
        /// Lazy's default mode creates the single instance thread-safely on the first read of
        /// Default.
        /// </summary>
        static readonly Lazy<AppsService> defaultInstance = new Lazy<AppsService>(() => new AppsService());
        public static AppsService Default => defaultInstance.Value;

        CancellationTokenSource loadCTS;
        ObservableCollection<AppItem> _Apps;
        public ObservableCollection<AppItem> Apps {
            get => _Apps;
            set {
                if (_Apps == value)
                    return;
                _Apps = value;
                OnPropertyChanged(nameof(Apps));
            }
        }

        public Task<bool> TryLoadAppsAsync(List<AppItem> appsList)
        {
            try
            {
                if (appsList != null)
                {
                    Apps = new ObservableCollection<AppItem>(appsList);
                }
                else
                {
                    Apps = new ObservableCollection<AppItem>();
                }
            }
            catch (Exception)
            {
                Apps = new ObservableCollection<AppItem>();
            }

            return Task.FromResult(true);
        }
    }
}
