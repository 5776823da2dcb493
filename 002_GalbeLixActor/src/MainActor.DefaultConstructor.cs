/*
 * Builds a MainActor. It creates the main state stream seeded with DefaultStateValue, publishes it
 * read-only on the shared MainActorContext singleton, and then resolves the system-resource,
 * popup, toast, calendar, shared-calendar and localization actors from that context. Next it
 * subscribes handlers to the context's event streams, some chosen by payload type alone and others
 * by a string key, so that changes such as the connected user, application lists, language or
 * meeting status flow into this actor. Finally it wires the extend-countdown timer and the idle
 * timer and starts the calendar timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Timers;
using Optional;
using Optional.Unsafe;
using Galvitia.Core;
using Galvitia.Core.Helpers;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;
using Timer = System.Timers.Timer;

namespace GalbeLix.Actor
{
    public partial class MainActor : IMainCommandHandler
    {

        private enum HdmiMode
        {
            Default, Barco
        }

        public MainActor()
        {
            // The subject must exist before the next lines publish it. Seeding it means Value is
            // readable before any update arrives.
            _stateStream = new BehaviorSubject<MainState>(DefaultStateValue);

            _actorContext = MainActorContext.Instance;
            // AsObservable hides the subject, so other actors can observe the main state but
            // cannot push values into it.
            _actorContext.ActorMainStateReference = _stateStream.AsObservable();

            _systemResourceCommandHandler = _actorContext.GetActor<ISystemResourceCommandHandler>();
            // This stream is selected by payload type only, with no string key.
            var eventEmitter = _actorContext.RegisterEventStream<IEnumerable<StorageEnum>>();
            eventEmitter.Subscribe(ConnectedStorageListChanged);

            _popupCommandHandler = _actorContext.GetActor<IPopupCommandHandler>();
            _toastCommandHandler = _actorContext.GetActor<IToastCommandHandler>();
            _roomCalendarCommandHandler = _actorContext.GetActor<ICalendarCommandHandler>();
            _sharedCalendarCommandHandler = _actorContext.GetActor<ISharedCalendarCommandHandler>();
            _localizationCommandHandler = _actorContext.GetActor<ILocalizationCommandHandler>();

            #region Connected User
            // Each connected-user field arrives on its own keyed stream and goes to its own
            // handler.
            _actorContext.RegisterEventStream<string>("ConnectedUserId")
                         .Subscribe(UserIdChanged);

            _actorContext.RegisterEventStream<string>("ConnectedUserName")
                         .Subscribe(OverridenUserNameChanged);

            _actorContext.RegisterEventStream<string>("ConnectedUserEmail")
                         .Subscribe(EmailChanged);

            _actorContext.RegisterEventStream<byte[]>("ConnectedUserAvatar")
                         .Subscribe(UserAvatarChanged);

            _actorContext.RegisterEventStream<bool>("IsUserConnected")
                         .Subscribe(SharedCalendarUserConnectionState);
            #endregion
            _actorContext.RegisterEventStream<ApplicationManagerState>()
                         .Subscribe(AppsListingChanged);

            _actorContext.RegisterEventStream<ConferenceSystemState>()
                         .Subscribe(AppsAllowingChanged);

            _actorContext.RegisterEventStream<IEnumerable<LocalizationLanguageState>>()
                         .Subscribe(localization =>
                         {
                             // The new MainState is built through With, replacing only
                             // LocalizationState with a copy whose second argument is the received
                             // language list.
                             _stateStream.OnNext(_stateStream.Value.With(localizationState: _stateStream.Value.LocalizationState.With(null, localization)));
                         });


            _actorContext.RegisterEventStream<MainState>()
                         .Subscribe(StateValueNexted);

            _actorContext.RegisterEventStream<bool>("CanStartInstantMeeting")
                         .Subscribe(v =>
                         {
                             // The flag is stored first, and then
                             // SendCanStartInstantMeetingToMobileApps is called on every received
                             // value.
                             _canStartInstantMeeting = v;

                             SendCanStartInstantMeetingToMobileApps();
                         });

            _actorContext.RegisterEventStream<string>("CurrentLanguage")
                         .Subscribe(CurrentLanguageChanged);

            _actorContext.RegisterEventStream<bool>("WhiteboardAppWebsocketStatus")
                         .Subscribe(WhiteboardAppWebsocketStatusChanged);

            _actorContext.RegisterEventStream<string>("TerminateAllMeetings")
                         .Subscribe(TerminateAllMeetings);


            // Unlike the other streams, this one is registered through
            // RegisterEventStreamObservable.
            _actorContext.RegisterEventStreamObservable<WhiteboardEventState>("WhiteboardServiceMessageReceived")
                         .Subscribe(WhiteboardServiceMessageReceived);


            _actorContext.RegisterEventStream<bool>("IsInMeeting")
                         .Subscribe(IsInMeetingChanged);

            // Only the Elapsed handler is attached here; this constructor neither sets this
            // timer's interval nor starts it.
            _timerExtendCountdown.Elapsed += NotifyAnotherMeetingExtension;

            _timerUserIdle = new Timer();
            // System.Timers.Timer.Interval is in milliseconds, so ScreensaverTime is read as
            // milliseconds.
            _timerUserIdle.Interval = DataProvider.ScreensaverTime;
            // With AutoReset false, the timer fires once per Start instead of repeating. It is not
            // started here.
            _timerUserIdle.AutoReset = false;
            _timerUserIdle.Elapsed += UserIdleTimeout;

            StartCalendarTimers();

            // This is a static call on the SharedCalendarCommandHandler class, made after all
            // subscriptions are in place.
            SharedCalendarCommandHandler.RegisterMeetingListAction();
        }

    }
}
