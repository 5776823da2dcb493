// Stand-in for the whiteboard host SDK: the host's settings and current meeting.
using System;
using System.Drawing;
using CoreLibraries.MVVM;

namespace WhiteboardBase
{
    public class ApplicationManager : ObservableObject
    {
        private static readonly Lazy<ApplicationManager> defaultInstance = new Lazy<ApplicationManager>(() => new ApplicationManager());
        private Meeting currentMeeting = new Meeting();
        private Rectangle screenBounds;

        public static ApplicationManager Default => defaultInstance.Value;

        public event EventHandler CurrentMeetingChanged;

        public Meeting CurrentMeeting
        {
            get => currentMeeting;
            set
            {
                currentMeeting = value;
                OnPropertyChanged(nameof(CurrentMeeting));
                CurrentMeetingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public PlannedMeeting CurrentShareMeeting { get; set; }

        public bool SetWhiteboardInBottom { get; set; }

        public bool ShowTaskSwitcher { get; set; }

        public bool ShowSkypeButton { get; set; }

        public bool CreateNewMeetingOnLine { get; set; }

        public bool ShowExportRmgButton { get; set; }

        public bool ShowImportRmgButton { get; set; }

        public bool ShowRecapButton { get; set; }

        public bool ShowScreencastButton { get; set; }

        public bool EnableGuestAccess { get; set; }

        public bool ShowMedicalTool { get; set; }

        public bool ShowIWBImport { get; set; }

        public string RmsServerUrl { get; set; }

        public string RmsUserName { get; set; }

        public string RmsUserPassword { get; set; }

        public bool UsePodExternalServer { get; set; }

        public bool BleProximityEnabled { get; set; }

        public int UniquePassCodeLength { get; set; } = 8;

        public bool HasFixedScreenBounds { get; set; }

        public Rectangle ScreenBounds
        {
            get => screenBounds;
            set => SetProperty(ref screenBounds, value);
        }
    }
}
