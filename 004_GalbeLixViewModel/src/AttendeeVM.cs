/*
 * Wraps an attendee's name and email in bindable reactive properties seeded once from the given
 * state; a null state leaves both values null, and later state changes aren't followed.
 */
using ReactiveObject = ReactiveUI.ReactiveObject;
using GalbeLix.State;
using Reactive.Bindings;
using Galvitia.State;

namespace GalbeLix.ViewModel
{
    public class AttendeeVM : ReactiveObject
    {
        public ReactiveProperty<string> Name { get; }
        public ReactiveProperty<string> Email { get; }
        public AttendeeVM(AttendeeState attendeeState)
        {
            Name = new ReactiveProperty<string>(attendeeState?.Name, ReactivePropertyMode.Default);
            Email = new ReactiveProperty<string>(attendeeState?.Email, ReactivePropertyMode.Default);
        }
    }
}
