using System;
using System.Collections.Generic;
using Galvitia.State;

namespace GalbeLix.Actor
{
    /// <summary>
    /// Joins the shared calendar actor to the actor context.
    /// </summary>
    public static class SharedCalendarCommandHandler
    {
        /// <summary>
        /// Meeting lists sent on the context's "MeetingList" event stream replace the shared calendar's list.
        /// </summary>
        public static void RegisterMeetingListAction()
        {
            var handler = MainActorContext.Instance.GetActor<ISharedCalendarCommandHandler>();
            MainActorContext.Instance.RegisterEventStream<IEnumerable<MeetingState>>("MeetingList")
                .Subscribe(handler.UpdateMeetingList);
        }
    }
}
