using System.Collections.Generic;
using System.Reactive.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using GalbeLix.ViewModel.SubViewModel;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Enum;
using Xunit;

namespace Program.Tests
{
    public class GalbeLixViewModelTests
    {
        /// <summary>Records the calls made on the main command handler; SetupVideoConferenceSearchParticipants answers canSearch.</summary>
        private class MainCommandRecorder : RealProxy
        {
            public readonly List<string> Calls = new List<string>();
            private readonly bool _canSearch;

            public MainCommandRecorder(bool canSearch) : base(typeof(IMainCommandHandler)) { _canSearch = canSearch; }

            public IMainCommandHandler Handler => (IMainCommandHandler)GetTransparentProxy();

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // A null argument joins as an empty string, which gives calls like
                // "StartJoinVideoMeeting(Zoom,)".
                Calls.Add(call.MethodName + "(" + string.Join(",", call.InArgs) + ")");
                // Only this method returns a value; null serves every other method, which returns
                // nothing.
                object result = call.MethodName == nameof(IMainCommandHandler.SetupVideoConferenceSearchParticipants) ? (object)_canSearch : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Case 1 can search and is allowed: the second step opens. Case 2 is not allowed: the join
        /// step is chosen. Case 3 cannot search: joining starts at once with a null second
        /// argument.
        /// </summary>
        [Theory]
        [InlineData(true, true, "OpenVideoConferenceSecondStep()")]
        [InlineData(true, false, "VideoConferencesSecondStepChosen(join)")]
        [InlineData(false, true, "StartJoinVideoMeeting(Zoom,)")]
        public void ConferenceSystemVM_SetSelected_OpensTheStepTheSystemAllows(bool canSearch, bool allowed, string expected)
        {
            var recorder = new MainCommandRecorder(canSearch);
            var system = new ConferenceApplicationState(ConferenceSystemType.Zoom, 2, "Zoom", "zoom.exe", allowed, false);
            var vm = new ConferenceSystemVM(Observable.Return(system), recorder.Handler);

            vm.SetSelected.Execute(ConferenceSystemType.Zoom);

            // The enum prints under whichever of its aliases ToString picks.
            var zoom = ConferenceSystemType.Zoom.ToString();
            // The setup call always comes first; only the second call depends on the case.
            Assert.Equal(new[] { $"SetupVideoConferenceSearchParticipants({zoom})", expected.Replace("Zoom", zoom) }, recorder.Calls);
        }
    }
}
