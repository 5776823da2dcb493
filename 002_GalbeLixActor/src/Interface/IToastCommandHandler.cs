/*
 * Declares the toast contract that ToastActor implements: an observable toast state, pushing
 * messages, popping by state or uid, removing dismissed messages, updating one by uid through a
 * function, and toggling the panel.
 */
using GalbeLix.State.SubState;
using System;
using Galvitia.Service.Interface;

namespace GalbeLix.Actor.Interface
{
    public interface IToastCommandHandler
    {
        IBehavior<ToastState> StateStream { get; }

        void Push(ToastMessageState state);
        void Pop(ToastMessageState state);
        void Pop(string uid);
        void PopDismissed();


        void Update(string uid, Func<ToastMessageState,ToastMessageState> updater);
        void TogglePanel();
    }
}
