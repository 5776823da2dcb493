using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using GalbeLix.State;
using GalbeLix.ViewModel;
using Xunit;

namespace Program.Tests
{
    public class GalbeLixViewModelTests
    {
        private static MainState State(string roomTitle) =>
            new MainState(roomTitle, null, null, null, null, null, null, null, null, false, false, false, false, false, false);

        [Fact]
        public void MainStateStream_PartReplaysOnSubscribe_AndFollowsOnlyItsChanges()
        {
            var source = new BehaviorSubject<MainState>(State("Room A"));
            var titles = new List<string>();

            new MainStateStream(source).Create(c => c.RoomTitle).Subscribe(titles.Add);
            // MainScreenVM's constructor blocks on the first value, so it must come during Subscribe.
            Assert.Equal(new[] { "Room A" }, titles);

            source.OnNext(State("Room A"));
            source.OnNext(State("Room B"));
            Assert.Equal(new[] { "Room A", "Room B" }, titles);
        }
    }
}
