using System;
using System.Linq;
using GalbeLix.State;
using GalbeLix.State.SubState;
using Galvitia.State;
using Galvitia.State.Enum;
using Optional;
using Xunit;

namespace Program.Tests
{
    public class GalbeLixStateTests
    {
        private static MeetingState Meeting(string id) => new MeetingState(id, "Instant reservation", "Meet now", 5);

        [Fact]
        public void ScreenState_With_NullKeeps_OptionNoneClears()
        {
            var state = new ScreenState(Option.Some(Meeting("room")), Option.Some(Meeting("next")), Option.None<MeetingState>(),
                false, false, false, DateTime.MinValue, null, ConferenceSystemType.Other, false, false);

            // A With argument left null keeps the current value.
            var kept = state.With(firstLoadHasFinished: true);
            // An explicit Option.None clears the value instead of keeping it.
            var cleared = state.With(currentRoomMeeting: Option.None<MeetingState>());

            Assert.True(kept.FirstLoadHasFinished);
            Assert.Equal("room", kept.GetCurrentMeeting().Id);
            // The third option is None, so ExtractMeetings lists only the two present meetings.
            Assert.Equal(new[] { "room", "next" }, kept.ExtractMeetings().Select(m => m.Id));
            // When the current meeting is None, GetCurrentMeeting gives null rather than throwing.
            Assert.Null(cleared.GetCurrentMeeting());
            Assert.Equal("next", cleared.NextRoomMeeting.Match(m => m.Id, () => null));
        }

        [Fact]
        public void HealthCheckState_FailureSummary_FlagsValuesDifferingFromTheirAssertion()
        {
            var healthy = new HealthCheckState(false, false, false, false, true, true, true);
            var muted = new HealthCheckState(false, false, true, false, false, true, true);

            Assert.False(healthy.HasFailure());
            Assert.True(muted.HasFailure());
            // The muted state differs from the healthy one only in the third and fifth values, and
            // exactly those two report an error.
            Assert.Equal(new[] { "MicrophoneMute", "HasCamera" },
                muted.GetFailureSummary().Where(a => a.HasError).Select(a => a.PropertyName));
        }
    }
}
