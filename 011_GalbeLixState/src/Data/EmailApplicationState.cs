using System;
using System.Collections.Generic;
using GalbeLix.State.SubState;

namespace GalbeLix.State.Data
{
    /// <summary>
    /// A hidden application entry that carries the e-mail recipients of one language; it is never launched.
    /// </summary>
    public class EmailApplicationState : ApplicationState
    {
        public EmailApplicationState() : base(Guid.NewGuid(), 0, null, null, null, null)
        {
        }

        public new string Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        public bool IsApp { get; set; }

        public bool IsTrain { get; set; }

        public bool IsCmd { get; set; }

        public bool IsBrowser { get; set; }

        public List<int> MonitorNumbers { get; set; }

        public bool IsCollaborationApp { get; set; }

        public bool IsPreMeetingApp { get; set; }

        public string LaunchArgs { get; set; }

        public AppLauncherModeEnum LauncherMode { get; set; }

        public bool ShowInLauncherApps { get; set; }

        public bool Visible { get; set; }

        public byte[] Image { get; set; }

        public string PackageFamily { get; set; }

        public string TileId { get; set; }

        public int ZOrder { get; set; }

        public List<EmailUserState> Emails { get; set; }
    }
}
