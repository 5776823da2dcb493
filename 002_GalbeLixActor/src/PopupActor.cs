/*
 * Holds the current popup as a BehaviorSubject of PopupState and optionally closes it after a
 * countdown. OpenPopup emits the new state and, when timerCountdown is positive, replaces any
 * running one-second timer. timer_Tick decrements the shared counter and calls ClosePopups when it
 * reaches zero. ClosePopups emits None, and CurrentPopup reads the latest value.
 */
using GalbeLix.Actor.Interface;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Galvitia.Service.Interface;
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Timers;
using Galvitia.Service.Helper;


namespace GalbeLix.Actor
{
    public class PopupActor : IPopupCommandHandler
    {

        /// <summary>
        /// The subject is seeded with the Undefined default, so CurrentPopup works before any popup
        /// has been opened.
        /// </summary>
        private BehaviorSubject<PopupState> _stateStream { get; } = new BehaviorSubject<PopupState>(DefaultStateValue);

        /// <summary>
        /// Behavior.ToBehavior is called on each access of this property.
        /// </summary>
        public IBehavior<PopupState> StateStream { get { return Behavior.ToBehavior(_stateStream, DefaultStateValue); } }

        public static PopupState DefaultStateValue = new PopupState(PopupEnum.Undefined, null);

        public void OpenPopup(PopupEnum state, object stateParam = null, int timerCountdown = 0)
        {
            _stateStream.OnNext(new PopupState(state, stateParam));

            // Any existing timer is stopped and disposed so only one countdown runs, and counter
            // restarts from the new value.
            if (timerCountdown > 0)
            {
                counter = timerCountdown;
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                }
                timer = new System.Timers.Timer();
                // The timer ticks every 1000 ms, so timerCountdown counts seconds. For example, 3
                // closes the popup on the third tick.
                timer.Interval = 1000;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Tick);
                timer.Start();
            }
        }
        private System.Timers.Timer timer;
        private int counter;
        private void timer_Tick(object sender, EventArgs e)
        {
            // Elapsed runs on thread-pool threads, so the decrement is atomic. Ticks seen after
            // zero also satisfy <= 0.
            if (System.Threading.Interlocked.Decrement(ref counter) <= 0)
            {
                // The timer that raised the event is the one stopped, taken from sender rather
                // than from the field.
                var elapsedTimer = (System.Timers.Timer)sender;
                elapsedTimer.Stop();
                elapsedTimer.Dispose();
                ClosePopups();
            }
        }

        public void ClosePopups()
        {
            // Closing sets None rather than Undefined, which is the initial value, and drops the parameter.
            _stateStream.OnNext(new PopupState(PopupEnum.None, null));
        }

        public KeyValuePair<PopupEnum, object> CurrentPopup()
        {
            return new KeyValuePair<PopupEnum, object>(_stateStream.Value.StateValue, _stateStream.Value.StateParam);
        }

    }
}
