// Stand-in for the whiteboard host SDK: the branding and accounts the plug-ins write at Initialize.
using System.Drawing;
using System.Windows.Media;

namespace WhiteboardBase
{
    public class OwnerCustomizations
    {
        public string AppName { get; set; }

        public string DisplayAppName { get; set; }

        public string LauncherAppName { get; set; }

        public bool IsRoom { get; set; }

        public string RmsServerUrl { get; set; }

        public string WebAppServerUrl { get; set; }

        public string WebPdfServerUrl { get; set; }

        public string WebSite { get; set; }

        public string Copyright { get; set; }

        public string RegNameKey { get; set; }

        public bool ShowSettings { get; set; } = true;

        public bool ShowNotifyIcon { get; set; } = true;

        public bool ShowSplash { get; set; } = true;

        public bool ShowWhiteboardExitButton { get; set; } = true;

        public bool CanChangePCDescription { get; set; } = true;

        public bool ShowMagicTools { get; set; } = true;

        public ClientType ClientType { get; set; }

        public NotificationServiceModel NotificationService { get; set; } = new NotificationServiceModel();

        public CloudAccount DropBoxAccount { get; set; } = new CloudAccount();

        public CloudAccount GoogleAccount { get; set; } = new CloudAccount();

        public CloudAccount O365Account { get; set; } = new CloudAccount();

        public CloudAccount AppleAccount { get; set; } = new CloudAccount();

        public ProximityServerConfiguration ProximityServerConfiguration { get; set; } = new ProximityServerConfiguration();

        public ImageSource Logo { get; set; }

        public Icon Icon { get; set; }
    }
}
