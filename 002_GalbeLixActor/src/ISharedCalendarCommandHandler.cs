/*
 * Declares the commands of a shared-calendar handler: terminating a meeting, checking in with
 * explicit start and end dates, reading and replacing the meeting list, and CleanRMSState.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Galvitia.Core;
using Galvitia.Microsoft;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;

namespace GalbeLix.Actor
{
    public interface ISharedCalendarCommandHandler
    {
        void TerminateMeeting(MeetingState meeting);
        /// <summary>
        /// Unlike ICalendarCommandHandler.CheckIn, which takes only the meeting, this overload
        /// takes the start and end dates from the caller.
        /// </summary>
        void CheckIn(MeetingState meeting, DateTime startDate, DateTime endDate);
        IEnumerable<MeetingState> GetMeetings();
        void UpdateMeetingList(IEnumerable<MeetingState> source);
        void CleanRMSState();
    }
}
