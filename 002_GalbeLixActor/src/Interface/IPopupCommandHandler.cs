/*
 * Declares the popup contract that PopupActor implements: an observable popup state, opening a
 * popup with an optional parameter and countdown, closing popups, and reading the current popup.
 */
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using System.Collections.Generic;
using Galvitia.Service.Interface;

namespace GalbeLix.Actor.Interface
{
    public interface IPopupCommandHandler
    {
        IBehavior<PopupState> StateStream { get; }

        void OpenPopup(PopupEnum state, object stateParam = null, int timerCountdown = 0);
        void ClosePopups();

        KeyValuePair<PopupEnum, object> CurrentPopup();
    }
}
