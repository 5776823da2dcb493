/*
 * Brands the app by filling the shared AppBase.Current.OwnerCustomizations object with names,
 * service endpoints, account keys, a logo, a tray icon and a theme dictionary. All of it happens
 * in one Initialize call, which needs AppBase.Current and the WPF Application to exist already. It
 * reads IsRoom partway through, so that flag must be set before Initialize runs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using WhiteboardBase;

namespace TeamWorksCustomization
{
    public class TeamWorksCustomization : IPlugin
    {
        public int Order => 2;

        public void Initialize()
        {
            AppBase.Current.OwnerCustomizations.DisplayAppName = "TeamWorks";
            AppBase.Current.OwnerCustomizations.RegNameKey = "SMART Technologies";
            // The end year comes from the local clock when Initialize runs, so the range follows
            // the current year without edits.
            AppBase.Current.OwnerCustomizations.Copyright = "© Copyright 2016 - " + DateTime.Now.Year + " Northwind Labs Inc";

            AppBase.Current.OwnerCustomizations.RmsServerUrl = "https://rms.teamworks.example/webportal";

            AppBase.Current.OwnerCustomizations.ProximityServerConfiguration = new ProximityServerConfiguration
            {
                ServerUrl = "https://proximity.teamworks.example/",
                Secret = "<PROXIMITY_SERVER_SECRET>"
            };

            AppBase.Current.OwnerCustomizations.WebSite = "https://home.teamworks.example";
            AppBase.Current.OwnerCustomizations.WebAppServerUrl = "https://app.teamworks.example";
            // IsRoom chooses between two sets of names for these three values, and the non-room
            // case gets a null launcher name; the display name set at the top of this method is
            // replaced here.
            AppBase.Current.OwnerCustomizations.AppName = AppBase.Current.OwnerCustomizations.IsRoom ? "Whiteboard" : "SMARTTeamWorksApp";
            AppBase.Current.OwnerCustomizations.LauncherAppName = AppBase.Current.OwnerCustomizations.IsRoom ? "SMARTTeamWorks" : null;
            AppBase.Current.OwnerCustomizations.DisplayAppName = AppBase.Current.OwnerCustomizations.IsRoom ? "Northwind TeamWorks" : "Northwind TeamWorks App";
            AppBase.Current.OwnerCustomizations.ClientType = ClientType.Desktop;
            AppBase.Current.OwnerCustomizations.NotificationService.ClientId = "<NOTIFICATION_SERVICE_CLIENT_ID>";
            AppBase.Current.OwnerCustomizations.NotificationService.ClientSecret = "<NOTIFICATION_SERVICE_CLIENT_SECRET>";
            AppBase.Current.OwnerCustomizations.DropBoxAccount.Key = "<DROPBOX_APP_KEY>";
            AppBase.Current.OwnerCustomizations.GoogleAccount.Key = "<GOOGLE_CLIENT_ID>";
            AppBase.Current.OwnerCustomizations.GoogleAccount.Secret = "<GOOGLE_CLIENT_SECRET>";
            AppBase.Current.OwnerCustomizations.O365Account.Key = "<O365_CLIENT_ID>";
            AppBase.Current.OwnerCustomizations.AppleAccount.Key = "<APPLE_SERVICE_ID>";
            const string LogoUri = "pack://application:,,,/TeamWorksCustomization;component/Images/smart.png";
            BitmapImage logo = new BitmapImage();
            // BeginInit and EndInit bracket the UriSource assignment, so the image loads from that
            // source before it is frozen and stored.
            logo.BeginInit();
            logo.UriSource = new Uri(LogoUri);
            logo.EndInit();
            logo.TryFreeze();
            AppBase.Current.OwnerCustomizations.Logo = logo;

            const string IconUri = "pack://application:,,,/TeamWorksCustomization;component/Images/smart_tray.ico";
            Icon icon = null;
            // The Icon is built inside the using block because the resource stream is disposed
            // when the block ends.
            using (Stream s = Application.GetResourceStream(new Uri(IconUri)).Stream)
            {
                icon = new Icon(s);
            }

            AppBase.Current.OwnerCustomizations.Icon = icon;
            // Later merged dictionaries take precedence for the same key, so these theme resources
            // override matching keys in dictionaries merged before this call.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
                { Source = new Uri("/TeamWorksCustomization;component/Themes/Customizations.xaml", UriKind.Relative) });
        }
    }
}
