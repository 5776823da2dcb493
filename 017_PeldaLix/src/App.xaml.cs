/*
 * Reads up to five positional command-line arguments into static properties before base startup
 * runs, then points StartupUri at the camera window. Arguments fill the properties in order, and
 * any that are missing leave their defaults.
 */
using System;
using System.Windows;

namespace PeldaLix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// This is the first argument. Convert.ToBoolean accepts only "true" or "false" in any
        /// letter case and throws on any other text.
        /// </summary>
        public static bool HdmiMonitorEnabled { get; private set; } = false;
        public static string HdmiVideoDeviceName { get; private set; } = null;
        public static string HdmiAudioDeviceName { get; private set; } = null;
        public static bool ShowOnLoad { get; private set; } = false;
        public static bool InFullscreen { get; private set; } = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Each check looks only at the argument count. For example, three arguments set the
            // first three properties and leave ShowOnLoad and InFullscreen false.
            if (e.Args.Length >= 1)
                HdmiMonitorEnabled = Convert.ToBoolean(e.Args[0]);

            if (e.Args.Length >= 2)
                HdmiVideoDeviceName = e.Args[1];

            if (e.Args.Length >= 3)
                HdmiAudioDeviceName = e.Args[2];

            if (e.Args.Length >= 4)
                ShowOnLoad = Convert.ToBoolean(e.Args[3]);

            if (e.Args.Length >= 5)
                InFullscreen = Convert.ToBoolean(e.Args[4]);

            base.OnStartup(e);
            // The window is loaded from this URI after OnStartup returns, so the static settings
            // above are already filled when it is created.
            this.StartupUri = new Uri("CameraWindow.xaml", UriKind.Relative);
        }
    }
}
