/*
 * Holds bindable state for a task switcher window: the applications and items to show, the grid's
 * row and column counts, a close command and an instant-meeting flag that starts true. No logic is
 * attached here; the other properties start empty or zero, and this class adds no subscriber to
 * the close command.
 */
using Galvitia.Service;
using Galvitia.Service.Data;
using Reactive.Bindings;

using System.Collections.Generic;

using GalbeLix.State;
using GalbeLix.ViewModel.SubViewModel;
using Galvitia.Core;

namespace GalbeLix.ViewModel
{
    public class TaskSwitcherVM
    {
        public ReactiveProperty<IEnumerable<ApplicationVM>> Applications { get; } = new ReactiveProperty<IEnumerable<ApplicationVM>>();
        public ReactiveProperty<IEnumerable<TaskSwitcherItemData>> Items { get; } = new ReactiveProperty<IEnumerable<TaskSwitcherItemData>>();
        public ReactiveProperty<int> Rows { get; } = new ReactiveProperty<int>();
        public ReactiveProperty<int> Columns { get; } = new ReactiveProperty<int>();
        public ReactiveCommand CloseWindow { get; } = new ReactiveCommand();

        public ReactiveProperty<bool> CanStartInstantMeeting { get; } = new ReactiveProperty<bool>(true);
    }
}
