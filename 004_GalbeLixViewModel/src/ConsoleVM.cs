/*
 * Builds the list of monitors offered for screen sharing on a main screen view model. The
 * constructor subscribes to the popup state, and when it reports Proxy or SelectScreen an external
 * helper captures every monitor as JSON that maps a monitor index to a base64 image. The images
 * are decoded into image sources and turned into one ConsoleSharingVM per monitor, and all of them
 * share the main screen's toggle-share command. The result replaces VideoConferenceSharingScreens;
 * if capture or decoding fails, the error is logged and the previous list stays.
 */
namespace GalbeLix.ViewModel
{
    using Newtonsoft.Json;

    using Reactive.Bindings;

    using Galvitia.Core;
    using Galvitia.Core.Helpers;
    using Galvitia.Service.Helper;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Windows.Media;

    using GalbeLix.State;
    using GalbeLix.State.Enum;


    /// <summary>
    /// Rebuilds the monitor picker each time the popup state switches to Proxy or to the screen choice of a share.
    /// </summary>
    public class ConsoleVM : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public ConsoleVM(MainScreenVM content)
        {
            // Only the switch into Proxy or SelectScreen triggers a refresh; other popup states leave
            // the last list in place.
            content.PopupState.Select(p => p.StateValue == PopupEnum.Proxy || p.StateValue == PopupEnum.SelectScreen).Subscribe(screenShare =>
            {
                if (screenShare)
                {
                    SetScreenShareOptions();
                }
            });

            MainScreenContent = content;
        }
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public MainScreenVM MainScreenContent { get; private set; }

        private void SetScreenShareOptions()
        {
            var monitorsScreenshots = GetMonitorsScreenshots();
            // A null result means capture or decoding failed and was already logged, so the
            // existing list is left untouched.
            if (monitorsScreenshots != null)
            {
                MainScreenContent.VideoConferenceSharingScreens.Value = (from monitor in monitorsScreenshots
                                                                         select new ConsoleSharingVM
                                                                         {
                                                                             // Every entry points at the same toggle command
                                                                             // instance, so only the int argument passed when it
                                                                             // executes can tell the monitors apart.
                                                                             Index = monitor.Key,
                                                                             Screenshot = monitor.Value,
                                                                             ShareScreen = MainScreenContent.VideoConferenceToggleShare
                                                                         }).ToList();
                Logger.Debug($"GetMonitorsScreenshots: {string.Join(", ", monitorsScreenshots.Select(kv => kv.Key))}");
            }
        }

        private Dictionary<int, ImageSource> GetMonitorsScreenshots()
        {
            try
            {
                var monitorsScreenshotsJson = ScreenHelper.TakeMonitorsScreenshotsAsBase64External();

                // Example: JSON {"0":"<base64>","1":"<base64>"} becomes a dictionary with keys 0
                // and 1, each value decoded from base64 to bytes and then to an image. Invalid
                // JSON, a null result or a bad base64 value throws here, and the whole map is
                // dropped.
                return JsonConvert.DeserializeObject<Dictionary<int, string>>(monitorsScreenshotsJson).ToDictionary(
                    x => x.Key,
                    x => ImageHelper.ByteArrayToImageSource(Convert.FromBase64String(x.Value), true)
                );
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetMonitorsScreenshots");
            }

            return null;
        }
    }
}
