/*
 * Shows a prompt whose title and button captions the caller sets through SetText, and reports
 * which button was pressed via OnConfirm or OnCancel.
 */
using System;
using System.Windows;

namespace Galvitia.Service.Automation.Controls
{
    public partial class RecConfirmationZoomWindow : CenteredWindowBase
    {
        public event EventHandler OnConfirm;
        public event EventHandler OnCancel;

        public RecConfirmationZoomWindow(IntPtr monitorHandle) : base(monitorHandle)
        {
            this.InitializeComponent();
        }

        public void SetText(string title, string confirm, string cancel)
        {
            this.TitleText.Text = title;
            this.ConfirmText.Text = confirm;
            this.CancelText.Text = cancel;
        }

        /// <summary>
        /// A click only raises the event; the window stays open because the base class cancels
        /// closing until ForceClose is called.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            this.OnConfirm?.Invoke(this, EventArgs.Empty);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.OnCancel?.Invoke(this, EventArgs.Empty);
        }
    }
}
