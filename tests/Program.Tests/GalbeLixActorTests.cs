using System;
using System.Reactive.Subjects;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using GalbeLix.Actor;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using Xunit;

namespace Program.Tests
{
    public class GalbeLixActorTests
    {
        /// <summary>
        /// Only name and email are set; the provider merges results from its sources by email, so
        /// the email is what matters for duplicates.
        /// </summary>
        private static SearchUserData User(string name, string email) => new SearchUserData { DisplayName = name, Email = email };

        [Fact]
        public void SearchSuggestionProvider_MergesByEmail_CalendarWins_SortedByName()
        {
            var provider = new SearchSuggestionProvider();
            provider.SetupCalendarSearch(s => new[] { User("Zoe Calendar", "zoe@example.com"), User("Adam", "adam@example.com") }, CalendarProviderType.Office365);
            provider.SetupThirdPartySearch(s => new[] { User("Zoe Conference", "zoe@example.com"), User("Bob", "bob@example.com") }, ConferenceSystemType.Zoom);

            // Neither search delegate looks at the term, so the result is the merge of both lists.
            var result = provider.GetSuggestions("a").ToList();

            // The order follows display name, not source or insertion order.
            Assert.Equal(new[] { "Adam", "Bob", "Zoe Calendar" }, result.Select(r => r.DisplayName));
            // A term of only whitespace gives null, not an empty sequence.
            Assert.Null(provider.GetSuggestions(" "));
        }

        [Fact]
        public void SearchSuggestionProvider_FallsBackToTypedEmail_OnlyWhenNothingFound()
        {
            var provider = new SearchSuggestionProvider();
            provider.SetupCalendarSearch(s => Enumerable.Empty<SearchUserData>(), CalendarProviderType.Google);

            // When nothing is found and the term reads as an email, the term itself comes back as
            // the one suggestion.
            Assert.Equal("guest@example.com", provider.GetSuggestions("guest@example.com").Single().Email);
            // A term that is not an email gives an empty result here, not null.
            Assert.Empty(provider.GetSuggestions("guest"));
        }

        [Fact]
        public void ToastActor_PushIgnoresKnownUid_PopRemovesExpiredToast()
        {
            var actor = new ToastActor();
            ToastState last = null;
            // StateStream pushes every new state, so last always holds the latest one.
            actor.StateStream.Subscribe(s => last = s);

            actor.Push(new ToastMessageState("t1", "Title", "Text", timeoutFromView: 0));
            // A second push with a uid already shown is ignored, so the first text stays.
            actor.Push(new ToastMessageState("t1", "Title", "Again", timeoutFromView: 0));
            Assert.Equal("Text", last.Messages.Values.Single().Text);

            // Pop by uid drops the toast from the state entirely.
            actor.Pop("t1");
            Assert.Empty(last.Messages);
        }

        [Fact]
        public void ToastActor_TogglePanel_HidesVisibleToasts_ThenShowsThem()
        {
            var actor = new ToastActor();
            actor.Push(new ToastMessageState("t1", "Title", "Text"));

            // A pushed toast starts visible; the first toggle hides it and the second shows it
            // again.
            actor.TogglePanel();
            Assert.False(actor.StateStream.Value.Messages.Values.Single().Visible);
            actor.TogglePanel();
            Assert.True(actor.StateStream.Value.Messages.Values.Single().Visible);
        }

        [Fact]
        public void PopupActor_OpenReplacesCurrent_CloseSetsNone()
        {
            var actor = new PopupActor();
            // Before any popup is opened the key is Undefined, which is distinct from the None set
            // by closing.
            Assert.Equal(PopupEnum.Undefined, actor.CurrentPopup().Key);

            actor.OpenPopup(PopupEnum.LeaveSession, "state");
            // LeaveSession is reported as LeaveMeeting, so the stored key is mapped, not the one
            // passed in.
            Assert.Equal(PopupEnum.LeaveMeeting, actor.CurrentPopup().Key);
            Assert.Equal("state", actor.CurrentPopup().Value);

            actor.ClosePopups();
            Assert.Equal(PopupEnum.None, actor.CurrentPopup().Key);
            // The parameter given is set, null included: a join step's "join" must not outlive it.
            Assert.Null(actor.CurrentPopup().Value);
            actor.OpenPopup(PopupEnum.OpenSearchParticipantsAndJoin, "join");
            // Opening without a parameter replaces the current popup and its parameter.
            actor.OpenPopup(PopupEnum.OpenSearchParticipantsSecondStep);
            Assert.Null(actor.CurrentPopup().Value);
        }

        [Fact]
        public void ConferenceManagerActor_SelectsOneType_UnselectAllGivesNone()
        {
            // The index becomes each system's order, so Teams is 0 and Zoom is 1.
            var apps = new[] { ConferenceSystemType.Teams, ConferenceSystemType.Zoom }
                .Select((t, i) => new ConferenceApplicationState(t, i, t.ToString(), null, true, false));
            var config = new MainState(null, null, null, null, null, null, null, new ApplicationManagerState(null), new ConferenceSystemState(apps),
                false, false, false, false, false, false);
            // A configuration without conference systems before it changes nothing.
            var configs = new BehaviorSubject<MainState>(new MainState(null, null, null, null, null, null, null, new ApplicationManagerState(null), null,
                false, false, false, false, false, false));
            var actor = new ConferenceManagerActor(configs.ToBehavior(null));
            // This configuration is pushed after construction, so the actor must follow later
            // values and not only the first one.
            configs.OnNext(config);

            actor.SetSelected(ConferenceSystemType.Zoom);
            Assert.Equal(ConferenceSystemType.Zoom, actor.GetSelected());
            // Passing a type returns that type even while Zoom is selected.
            Assert.Equal(ConferenceSystemType.Teams, actor.GetSelected(ConferenceSystemType.Teams));

            actor.UnselectAll();
            // This is the parameterless GetSelected of the command handler interface; after
            // UnselectAll it gives None.
            Assert.Equal(ConferenceSystemType.None, ((GalbeLix.Actor.Interface.IConferenceManagerCommandHandler)actor).GetSelected());
        }

        [Fact]
        public void ApplicationManagerActor_MoveUpAndRemove_RenumberTheList_UnknownIdChangesNothing()
        {
            // OrderInList starts as 0, 1, 2 for A, B, C.
            var apps = new[] { "A", "B", "C" }.Select((n, i) => new ApplicationState(Guid.NewGuid(), i, n, n + ".exe", "", "")).ToList();
            var config = new MainState(null, null, null, null, null, null, null, new ApplicationManagerState(apps), new ConferenceSystemState(null),
                false, false, false, false, false, false);
            var actor = new ApplicationManagerActor(new BehaviorSubject<MainState>(config).ToBehavior(null), null, new GalbeLixResourceService());
            ApplicationManagerState last = null;
            actor.ApplicationManagerStream.Subscribe(s => last = s);

            // Moving C up once gives A, C, B.
            actor.MoveApplicationUp(apps[2].Id);
            // An id that is not in the list changes nothing.
            actor.MoveApplicationUp(Guid.NewGuid());
            // Removing A leaves C, B, and the positions are renumbered from 0 with no gap.
            actor.RemoveApplication(apps[0].Id);
            // A new application is appended with an empty name.
            actor.AddApplication();

            Assert.Equal(new[] { "C", "B", "" }, last.Applications.Select(a => a.Name));
            Assert.Equal(new[] { 0, 1, 2 }, last.Applications.Select(a => a.OrderInList));
        }

        [Fact]
        public void ResourceService_CopyScripts_NewScriptBesideAKeptOneGetsTheNextFreeName()
        {
            // A unique root per run keeps parallel or repeated runs apart; it is deleted in
            // finally.
            var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var folder = System.IO.Path.Combine(root, "Scripts");
            System.IO.Directory.CreateDirectory(folder);
            try
            {
                // This script already sits in Scripts under index 0 and must keep its name.
                var kept = System.IO.Path.Combine(folder, "OnEndSession_0.ps1");
                var added = System.IO.Path.Combine(root, "cleanup.ps1");
                System.IO.File.WriteAllText(kept, "kept");
                System.IO.File.WriteAllText(added, "added");

                // Both paths are passed; the kept one stays and the new one takes the next free
                // index, 1.
                new GalbeLixResourceService().CopyScriptsTo(new System.Collections.Generic.List<string> { kept, added }, root);

                Assert.Equal(new[] { "kept", "added" }, new[] { "OnEndSession_0.ps1", "OnEndSession_1.ps1" }.Select(n => System.IO.File.ReadAllText(System.IO.Path.Combine(folder, n))));
            }
            finally
            {
                System.IO.Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Times are minutes relative to now, so a negative start means the meeting is already
        /// running; the id is also used as the title.
        /// </summary>
        private static MeetingState RoomMeeting(string id, double startInMinutes, double endInMinutes, bool hasCheckin)
        {
            var now = DateTime.Now;
            return new MeetingState(id, id, "Room 1", new TimeSlotState(now.AddMinutes(startInMinutes), now.AddMinutes(endInMinutes)),
                null, null, hasCheckin, 10, false, false, DateTime.MinValue, null, ConferenceSystemType.Other, null, false,
                new ImmutableDictionary<string, bool>(), new ImmutableDictionary<string, string>(), null, null, null, null, false,
                AppointmentType.Room, false, AppointmentScope.Internal, CalendarProviderType.Google, AppointmentScheduleType.Booked,
                "Instant reservation", "Meet now", 10, null, null);
        }

        [Fact]
        public void SharedCalendarActor_CheckInMatchesTitleAndStart_TerminateDropsInstantMeetings()
        {
            var actor = new SharedCalendarActor(new Subject<WhiteboardPipeState>(), null, null, null, new Subject<ConferenceSystemState>());
            ISharedCalendarCommandHandler handler = actor;
            var weekly = RoomMeeting("weekly", -10, 20, false);
            // Only this meeting is marked fake, and terminating must drop it.
            var instant = RoomMeeting("instant", -5, 10, false).With(isFakeMeeting: true);
            // "other" has the same times as "weekly" but a different title, so check-in has to
            // tell them apart by title and start.
            handler.UpdateMeetingList(new[] { RoomMeeting("other", -10, 20, false), weekly, instant });

            var end = DateTime.Now.AddMinutes(40);
            // Checking in with the meeting's own start and a new end stores that end on the
            // matched meeting.
            handler.CheckIn(weekly, weekly.TimeSlot.StartDate, end);
            var checkedIn = handler.GetMeetings().Single(m => m.HasCheckin);
            Assert.Equal("weekly", checkedIn.Id);
            Assert.Equal(end, checkedIn.TimeSlot.EndDate);

            // Terminating removes the fake meeting and clears the check-in, but the real meetings
            // stay listed.
            handler.TerminateMeeting(checkedIn);
            Assert.Equal(new[] { "other", "weekly" }, handler.GetMeetings().Select(m => m.Id));
            Assert.DoesNotContain(handler.GetMeetings(), m => m.HasCheckin);
        }

        /// <summary>
        /// A calendar-sharing service that does nothing: every call returns null.
        /// </summary>
        private class IdleSharingService : RealProxy
        {
            public IdleSharingService() : base(typeof(ICalendarSharingService)) { }

            public ICalendarSharingService Service => (ICalendarSharingService)GetTransparentProxy();

            /// <summary>
            /// Every call gets a null return and no out arguments, whatever method was called.
            /// </summary>
            public override IMessage Invoke(IMessage msg) => new ReturnMessage(null, null, 0, null, (IMethodCallMessage)msg);
        }

        /// <summary>
        /// Drops the cloud sign-in and sign-out calls the actor posts to its context.
        /// </summary>
        private class NoPostContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public void SharedCalendarActor_DriveTokenWithoutCalendarId_KeepsTheDriveConnected()
        {
            var pipe = new Subject<WhiteboardPipeState>();
            var context = SynchronizationContext.Current;
            // The actor picks up this context only while it is being built; the original is put
            // back right after, so later tests run on their own context.
            SynchronizationContext.SetSynchronizationContext(new NoPostContext());
            var actor = new SharedCalendarActor(pipe, new IdleSharingService().Service, null, null, new Subject<ConferenceSystemState>());
            SynchronizationContext.SetSynchronizationContext(context);

            // The pipe state carries a drive token but no calendar id.
            pipe.OnNext(new WhiteboardPipeState(null, null, "drive-token", null, null, true, "en-US", false, false, null, null, null, false, null));

            // The drive must stay listed as connected even without a calendar id.
            Assert.Contains(StorageEnum.GoogleDrive, actor.SharedStateStream.Value.ConnectedStorages);
        }
    }
}
