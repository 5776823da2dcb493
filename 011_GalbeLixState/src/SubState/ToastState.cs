/*
 * Describes toast messages and the panel that lists them. ToastMessageState is an immutable
 * message whose With keeps Uid, IsError and the creation time; ToastState is mutable, with a
 * settable IsPanelOpen and a Messages dictionary edited in place.
 */
using System;
using System.Collections.Generic;

namespace GalbeLix.State.SubState
{
    public class ToastMessageState
    {
        public DateTime Created { get; protected set; }

        public string Uid { get; protected set; }

        public string Title { get; }

        public string Text { get; }

        public bool CanRemove { get; }

        public double Delay { get; }

        public bool Visible { get; }

        public bool CanDismiss { get; }

        public bool Dismissed { get; }

        public bool IsError { get; }

        /// <summary>
        /// Delay defaults to 10.0; by default a toast is visible and removable but not dismissible.
        /// forceView sets Visible and timeoutFromView the Delay.
        /// </summary>
        public ToastMessageState(string uid, string title, string text, bool canRemove=true, double timeoutFromView=10.0,  bool forceView=true, bool canDismiss=false, bool dismissed=false, bool isError=false)
        {
            // Stamped with the local time at construction; With overwrites this so a copy keeps
            // the original time.
            this.Created = DateTime.Now;

            this.Uid = uid;
            this.Title = title;
            this.Text = text;
            this.CanRemove = canRemove;
            this.Delay = timeoutFromView;
            this.Visible = forceView;

            this.CanDismiss = canDismiss;
            this.Dismissed = dismissed;
            this.IsError = isError;
        }

        /// <summary>
        /// delay maps to timeoutFromView and visible to forceView; Uid and IsError cannot be
        /// changed here, and null keeps each other value, e.g. With(dismissed: true) returns the
        /// same toast marked dismissed.
        /// </summary>
        public ToastMessageState With(string title = null, string text = null, bool? canRemove = null, double? delay = null, bool? visible = null, bool? canDismiss = null, bool? dismissed = null)
        {
            return new ToastMessageState(
                uid: this.Uid,
                title: title ?? Title,
                text: text ?? Text,
                canRemove: canRemove ?? CanRemove,
                timeoutFromView: delay ?? Delay,
                forceView: visible ?? Visible,
                canDismiss: canDismiss ?? CanDismiss,
                dismissed: dismissed ?? Dismissed,
                isError: IsError
            )
            { Created = Created };
        }
    }

    public class ToastState
    {
        public bool IsPanelOpen { get; set; }

        /// <summary>
        /// Starts empty for each instance, keyed by int; only the reference is fixed, so entries
        /// are added and removed in place.
        /// </summary>
        public Dictionary<int,ToastMessageState> Messages { get; } = new Dictionary<int, ToastMessageState>();

        public ToastState(bool isPanelOpen)
        {
            IsPanelOpen = isPanelOpen;
        }
    }
}
