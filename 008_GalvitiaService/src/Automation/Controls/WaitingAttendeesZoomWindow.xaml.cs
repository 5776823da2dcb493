/*
 * Lists waiting attendees by name and offers to admit them or close, raising OnConfirm or
 * OnCancel. The window itself does not close on a click; closing is left to ForceClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Galvitia.Service.Helper;

namespace Galvitia.Service.Automation.Controls
{
    public partial class WaitingAttendeesZoomWindow : CenteredWindowBase
    {
        public event EventHandler OnConfirm;
        public event EventHandler OnCancel;

        public WaitingAttendeesZoomWindow(IntPtr monitorHandle) : base(monitorHandle)
        {
            this.InitializeComponent();
        }

        public void SetUsers(List<ZoomMeetingUser> users)
        {
            // Names are joined with a comma and a space, so users named A and B become "A, B".
            this.AttendeeText.Text = String.Join(", ", users.Select(u => u.Name).ToArray());
            this.TitleText.Text = LocalizationHelper.GetLocalization("WaitingAttendeesTitle");
            // Picks the plural caption only for more than one user: two users give
            // WaitingAttendeesAdmitAll, while one user or an empty list gives
            // WaitingAttendeesAdmit.
            this.ConfirmText.Text = LocalizationHelper.GetLocalization(users.Count > 1 ? "WaitingAttendeesAdmitAll" : "WaitingAttendeesAdmit");
            this.CancelText.Text = LocalizationHelper.GetLocalization("WaitingAttendeesClose");
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            this.OnConfirm?.Invoke(this, EventArgs.Empty);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.OnCancel?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Plain data holder; SetUsers reads only Name.
    /// </summary>
    public class ZoomMeetingUser
    {
        public string UserId { get; set; }
        public string Name { get; set; }
    }
}
