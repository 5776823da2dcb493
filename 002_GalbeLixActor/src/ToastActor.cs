/*
 * Keeps toast messages in a dictionary inside one ToastState, keyed by an increasing integer.
 * Every method changes that dictionary in place and then re-emits the same ToastState instance
 * through OnNext. Push adds a message unless its Uid is already present. Pop removes a message at
 * once if its Delay has passed, or otherwise schedules a Windows Forms timer to remove it later.
 * PopDismissed clears dismissed messages, Update replaces one message, and TogglePanel shows or
 * hides all undismissed messages together. Push and Pop serialize on _lockList.
 */
using GalbeLix.Actor.Interface;
using GalbeLix.State.SubState;
using Galvitia.Service.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Windows;
using Galvitia.Service;
using Galvitia.Service.Helper;
using IO = System.IO;
using System.Windows.Forms;
using GalbeLix.State.Enum;

namespace GalbeLix.Actor
{
    public class ToastActor : IToastCommandHandler
    {
        /// <summary>
        /// This is the dictionary key source. It is incremented before use, so the first key is 1,
        /// and it is never decremented, so keys are not reused.
        /// </summary>
        private int _stateCount = 0;

        private BehaviorSubject<ToastState> _stateStream { get; } = new BehaviorSubject<ToastState>(DefaultStateValue);

        public IBehavior<ToastState> StateStream { get { return Behavior.ToBehavior(_stateStream, DefaultStateValue); } }

        public static ToastState DefaultStateValue = new ToastState(true);
        
        private Object _lockList = new Object();

        public void Push(ToastMessageState state)
        {
            lock (_lockList)
            {
                // A message whose Uid is already present is ignored, and no notification is sent.
                if (_stateStream.Value.Messages.Any(s => s.Value.Uid == state.Uid) == false)
                {
                    // _stateCount += 1 evaluates to the incremented value, so the counter and the
                    // new key stay equal.
                    _stateStream.Value.Messages.Add(_stateCount += 1, state);
                    // Subscribers receive the same mutated ToastState object, not a new one.
                    _stateStream.OnNext(_stateStream.Value);
                }
            }
        }

        public void Pop(ToastMessageState state)
        {
            Pop(state.Uid);
        }

        public void Pop(string uid)
        {
            lock (_lockList)
            {
                bool changed = false;

                // ToList copies the matches so entries can be removed from the dictionary during
                // the loop.
                foreach (var item in _stateStream.Value.Messages.Where(s => s.Value.Uid == uid).ToList())
                {
                    // Age is compared with Delay in seconds. A message created 7 s ago with Delay
                    // 5 is removed at once.
                    if (DateTime.Now.Subtract(item.Value.Created).TotalSeconds > item.Value.Delay)
                    {
                        _stateStream.Value.Messages.Remove(item.Key);
                        changed = true;
                    }
                    else
                    { 
                        // Example: a message created 2 s ago with Delay 5 gives (5 - 2) * 1000 =
                        // 3000 ms. The cast to int truncates fractions. A Windows Forms timer
                        // raises Tick through the message loop of the thread that created it.
                        var timer = new System.Windows.Forms.Timer() { Interval = (int)Math.Abs((item.Value.Delay - DateTime.Now.Subtract(item.Value.Created).TotalSeconds) * 1000) };
                        timer.Tick += ((object s, EventArgs e) =>
                        {
                            timer.Stop();
                            timer.Dispose();

                            // The entry may already be gone by the time the timer fires, for
                            // example through PopDismissed, so the removal is checked first.
                            if (_stateStream.Value.Messages.ContainsKey(item.Key))
                            {
                                _stateStream.Value.Messages.Remove(item.Key);
                                _stateStream.OnNext(_stateStream.Value);
                            }
                        });
                        timer.Start();
                    };
                };

                // Immediate removals are batched into a single notification after the loop.
                if (changed)
                {
                    _stateStream.OnNext(_stateStream.Value);
                };
            }
        }

        public void PopDismissed()
        {
            bool changed = false;

            // Dismissed messages are removed at once, whatever their Delay.
            foreach (var item in _stateStream.Value.Messages.Where(s => s.Value.Dismissed).ToList())
            {
                _stateStream.Value.Messages.Remove(item.Key);
                changed = true;
            };

            if (changed)
            {
                _stateStream.OnNext(_stateStream.Value);
            };
        }

        public void Update(string uid, Func<ToastMessageState,ToastMessageState> updater)
        {
            // When no message has this uid, nothing changes and nothing is emitted. Otherwise only
            // the first match is replaced, under its existing key.
            if (_stateStream.Value.Messages.Any(s => s.Value.Uid == uid))
            {
                var pair = _stateStream.Value.Messages.First(s => s.Value.Uid == uid);
                _stateStream.Value.Messages[pair.Key] = updater.Invoke(pair.Value);

                _stateStream.OnNext(_stateStream.Value);
            };
        }

        public void TogglePanel()
        {
            var undismissed = _stateStream.Value.Messages.Where(v => !v.Value.Dismissed).ToList();
            // All returns true for an empty list. The panel opens when every undismissed message
            // is hidden, and closes if any is visible.
            var panelOpened = undismissed.All(v => !v.Value.Visible);

            _stateStream.Value.IsPanelOpen = panelOpened;

            foreach (var item in undismissed)
            {
                // Each undismissed message is set to the new panel state. Example: two hidden
                // messages become visible, while one visible and one hidden both become hidden.
                _stateStream.Value.Messages[item.Key] = _stateStream.Value.Messages[item.Key].With(visible: panelOpened);
            }

            _stateStream.OnNext(_stateStream.Value);
        }

    }
}
