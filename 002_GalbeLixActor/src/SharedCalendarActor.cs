/*
 * Keeps one shared calendar state (connection details, personal meetings and connected cloud
 * storages) in a behavior subject and publishes a new copy of it on each change. Each field of the
 * whiteboard pipe stream gets its own distinct-until-changed subscription. That subscription
 * passes tokens to the calendar sharing service, adds or removes a storage entry, refetches
 * meetings, and posts connect or disconnect work to the synchronization context captured at
 * construction. Meetings are refetched on token and Exchange changes and on a 20-second timer,
 * while check-in and termination edit the published list directly. Meeting list writes share one
 * lock, so a background merge and a user edit do not interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.State.Enum;
using Galvitia.Service.Interface;
using GalbeLix.State;
using Galvitia.Service.Helper;
using Galvitia.State.Data;
using Galvitia.Service.Data;
using Galvitia.State;
using System.Reactive.Linq;
using Galvitia.Service;
using GalbeLix.State.Enum;
using Galvitia.Service.Cloud;
using GalbeLix.State.SubState;
using GalbeLix.Service;
using GoogleDriveService = WhiteboardBase.GoogleDriveService;

namespace GalbeLix.Actor
{
    public class SharedCalendarActor : ISharedCalendarCommandHandler
    {
        /// <summary>
        /// Starts from DefaultSharedStateValue, which is declared at the end of the class; as a
        /// static field it is initialized before any instance exists.
        /// </summary>
        private readonly BehaviorSubject<SharedCalendarState> _sharedStateStream = new BehaviorSubject<SharedCalendarState>(DefaultSharedStateValue);

        private readonly ICalendarSharingService _calendarSharingService;
        private readonly IRMSService _rmsService;
        private readonly IWhiteboardInteractionService _whiteboardInteractionService;

        /// <summary>
        /// While true, further RefreshCalendars calls return at once; it is set before the
        /// background fetch starts and cleared in that fetch's finally block.
        /// </summary>
        private bool _findTodayAppointmentRunning;
        /// <summary>
        /// Used when converting fetched meetings; it stays Local until the conference stream
        /// reports exactly one allowed application.
        /// </summary>
        private ConferenceSystemType _defaultConferenceSystemType = ConferenceSystemType.Local;

        private readonly SynchronizationContext _context;
        /// <summary>
        /// Shared by UpdateMeetingList and the merge in RefreshCalendars; the merge re-enters it
        /// through UpdateMeetingList on the same thread, which Monitor locks allow.
        /// </summary>
        private object _lockAppointmentsUpdate = new object();
        public SharedCalendarActor(IObservable<WhiteboardPipeState> whiteboardPipeServerStream,
                                   ICalendarSharingService calendarSharingService,
                                   IRMSService rmsService,
                                   IWhiteboardInteractionService whiteboardInteractionService,
                                   IObservable<ConferenceSystemState> conferenceSystemStream)
        {
            // The constructor must run on a thread that has a synchronization context, because
            // every connect and disconnect call is posted to this value without a null check.
            _context = SynchronizationContext.Current;
            _rmsService = rmsService;
            _whiteboardInteractionService = whiteboardInteractionService;
            _calendarSharingService = calendarSharingService;

            // Because of DistinctUntilChanged, a pipe state that repeats the same Office token
            // does nothing; a change to blank clears Office state, and any other value refreshes
            // it.
            whiteboardPipeServerStream.Select(c => c.O365Token).DistinctUntilChanged().Subscribe(token => {
                if (string.IsNullOrWhiteSpace(token))
                {
                    CleanO365State();
                }
                else
                {
                    UpdateO365State(token);
                }
            });

            whiteboardPipeServerStream.Select(c => c.GoogleDriveToken).DistinctUntilChanged().Subscribe(token => {
                if (string.IsNullOrWhiteSpace(token))
                {
                    CleanGoogleState();
                }
                else
                {
                    UpdateGoogleState(token);
                }
            });

            whiteboardPipeServerStream.Select(c => c.GoogleCalendarId).DistinctUntilChanged().Subscribe(token => {
                // An empty calendar id clears only the id; the Google Drive token and storage stay.
                UpdateGoogleCalendarId(token);
            });

            whiteboardPipeServerStream.Select(c => c.DropboxToken).DistinctUntilChanged().Subscribe(token => {
                if (string.IsNullOrWhiteSpace(token))
                {
                    CleanDropboxState();
                }
                else
                {
                    UpdateDropboxState(token);
                }
            });

            // A blank RMS token is ignored here, so the connected user is only cleared through
            // CleanRMSState.
            whiteboardPipeServerStream.Select(c => c.RmsToken).DistinctUntilChanged().Subscribe(token => {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    UpdateRMSState(token);
                }
            });

            // A blank user name leaves the previously published display name in place.
            whiteboardPipeServerStream.Select(c => c.VelvevoUserName).DistinctUntilChanged().Subscribe(userName => {
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    _sharedStateStream.OnNext(_sharedStateStream.Value.With(connectedDisplayName: userName));
                }
            });

            // Null Exchange data clears it and anything else replaces it; either way meetings are
            // refetched so the list reflects the new source.
            whiteboardPipeServerStream.Select(c => c.ExchangeData).DistinctUntilChanged().Subscribe(data => {
                if (data == null)
                {
                    _calendarSharingService.CleanExchangeData();
                    RefreshCalendars();
                }
                else
                {
                    _calendarSharingService.RefreshExchangeData(data);
                    RefreshCalendars();
                }
            });

            conferenceSystemStream.Subscribe(state => {
                // If the count of allowed applications is not exactly one, the earlier default
                // stays; for example, two allowed apps leave it at Local or at whatever an earlier
                // single-app update set.
                var allowedApps = state.Applications.Where(a => a.Allowed).ToList();
                if (allowedApps.Count == 1)
                {
                    _defaultConferenceSystemType = allowedApps.First().Type;
                }
            });

            // If a fetch is still running when the timer fires, RefreshCalendars skips that tick.
            Observable.Interval(TimeSpan.FromSeconds(20)).Subscribe(_ => {
                RefreshCalendars();
            });
        }

        public IBehavior<SharedCalendarState> SharedStateStream
        {
            get
            {
                return _sharedStateStream.ToBehavior(DefaultSharedStateValue);
            }
        }

        public void TerminateMeeting(MeetingState meeting)
        {
            meeting.Terminate();
            // Fake meetings are left out of the rebuilt list, so terminating any meeting also
            // removes every fake meeting from the published state.
            var meetings = _sharedStateStream.Value.PersonalMeetings.Where(i => !i.IsFakeMeeting).ToList();
            for (int i = 0; i < meetings.Count; i++)
            {
                var meetingState = meetings[i];
                if (meetingState.Id == meeting.Id)
                {
                    // The matched meeting loses its check-in, its override date and both instant
                    // flags, so it shows as a plain scheduled meeting again.
                    meetings[i] = meetingState.With(hasCheckin: false, overrideDate: DateTime.MinValue).WithFlag("isFakeFromInstant", false).WithFlag("isFakeFromInstantPersonal", false);
                    break;
                }
            }
            UpdateMeetingList(meetings);

            // The stats message goes out on a task that is not awaited; the list update above has
            // already been published by then. The people counts are sent as zero when people
            // counting is disabled.
            _ = Task.Run(async () => {
                await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsMeetingEnded", new 
                { 
                    meeting.Id,
                    DateTimeOffset.Now, 
                    meeting.TimeSlot.StartDateOffset,
                    meeting.TimeSlot.EndDateOffset,
                    meeting.Title,
                    ScheduleType = (int)meeting.ScheduleType,
                    MinPeople = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MinimumCount : 0,
                    MaxPeople = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MaximumCount : 0,
                    AvgPeople = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.AverageCount : 0,
                    RoomCapacity = DataProvider.PeopleCountRoomCapacity
                }));
            });
        }

        public void CheckIn(MeetingState meeting, DateTime startDate, DateTime endDate)
        {
            // Matching uses the title and the original start date rather than the Id, and only the
            // first match is changed. For example, a "Review" meeting at 10:00 checked in with
            // 9:55 to 11:00 takes that slot, and a later meeting with the same title and start
            // stays as it was.
            var meetings = _sharedStateStream.Value.PersonalMeetings.ToList();
            for (int i = 0; i < meetings.Count; i++)
            {
                var meetingState = meetings[i];
                if (meetingState.Title == meeting.Title && meetingState.TimeSlot.StartDate == meeting.TimeSlot.StartDate)
                {
                    meetings[i] = meetingState.With(timeSlot: meetingState.TimeSlot.With(startDate, endDate), hasCheckin: true, overrideDate: DateTime.Now);
                    break;
                }
            }
            // If nothing matched, the unchanged list is still republished.
            UpdateMeetingList(meetings);
        }

        public IEnumerable<MeetingState> GetMeetings()
        {
            return _sharedStateStream.Value.PersonalMeetings;
        }

        public void UpdateMeetingList(IEnumerable<MeetingState> source)
        {
            // Reading the current value and publishing happen under the lock, so this write cannot
            // interleave with the merge in RefreshCalendars.
            lock (_lockAppointmentsUpdate)
            {
                _sharedStateStream.OnNext(_sharedStateStream.Value.With(personalMeetings: source));
            }
        }

        public void CleanRMSState()
        {
            _rmsService.Clean();
            // Connection fields are reset and the meeting list is emptied, but connected storages
            // are kept. The avatar becomes an empty array here, while the default state uses null.
            _sharedStateStream.OnNext(_sharedStateStream.Value.With(connected: false, connectedDisplayName: string.Empty, connectedEmail: string.Empty, connectedUserId: string.Empty, connectedAvatar: new byte[] { }, personalMeetings: Enumerable.Empty<MeetingState>()));
        }

        private void UpdateO365State(string token)
        {
            // The token reaches the sharing service before RefreshCalendars, so the fetch that
            // follows already uses it.
            _calendarSharingService.RefreshOfficeToken(token);

            AddStorageToStream(StorageEnum.OneDrive);

            RefreshCalendars();
            // The posted delegate is async, so the connect continues on the context after the
            // first await, and errors from it do not reach this method.
            _context.Post(async (d) => {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    await O365Service.Default.TryConnectWithTokenAsync(token);
                }
            }, null);
        }

        private void CleanO365State()
        {
            _calendarSharingService.CleanOfficeToken();
            RemoveStorageFromStream(StorageEnum.OneDrive);
            RefreshCalendars();

            _context.Post(d => {
                O365Service.Default.Disconnect();
            }, null);
        }

        /// <summary>
        /// The Google calendar id is left in place here; only its own stream clears it.
        /// </summary>
        public void CleanGoogleState()
        {
            _calendarSharingService.CleanGoogleToken();
            RemoveStorageFromStream(StorageEnum.GoogleDrive);
            RefreshCalendars();

            _context.Post(d => {
                GoogleDriveService.Default.Disconnect();
            }, null);
        }

        private void UpdateGoogleState(string token)
        {
            _calendarSharingService.RefreshGoogleToken(token);

            AddStorageToStream(StorageEnum.GoogleDrive);

            RefreshCalendars();
            _context.Post(async (d) => {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    await GoogleDriveService.Default.TryConnectWithTokenAsync(token);
                }
            }, null);
        }

        private void UpdateGoogleCalendarId(string id)
        {
            _calendarSharingService.RefreshGoogleCalendarId(id);
        }

        /// <summary>
        /// Dropbox only changes the storage list and its service connection; the calendar sharing
        /// service and meetings are not touched.
        /// </summary>
        private void UpdateDropboxState(string token)
        {
            AddStorageToStream(StorageEnum.DropBox);
            _context.Post(async (d) => {
                if (!string.IsNullOrWhiteSpace(token))
                {
                    await DropBoxService.Default.TryConnectWithTokenAsync(token);
                }
            }, null);
        }

        private void CleanDropboxState()
        {
            RemoveStorageFromStream(StorageEnum.DropBox);
            _context.Post(d => {
                DropBoxService.Default.Disconnect();
            }, null);
        }

        private void UpdateRMSState(string token)
        {
            // The same token as the current access token does nothing, so a repeated token never
            // refetches the profile or avatar.
            if (_rmsService.GetCurrentAccessToken() != token)
            {
                _calendarSharingService.RefreshRmsToken(token);
                _rmsService.RefreshAccessToken(token);

                Task.Run(() =>
                {
                    RMSUserState userState = null;
                    // A token equal to "<empty>", compared case-insensitively, skips the profile
                    // call, so the user id and email are published as null.
                    if (!string.IsNullOrWhiteSpace(token) && !string.Equals(token, "<empty>", StringComparison.OrdinalIgnoreCase))
                    {
                        userState = _rmsService.GetCurrentUserProfile();
                    }

                    // The state is marked connected with an empty avatar first; the real avatar
                    // follows at the end of this task.
                    _sharedStateStream.OnNext(_sharedStateStream.Value.With(connected: true, connectedUserId: userState?.UserId, connectedEmail: userState?.Email, connectedAvatar: new byte[] { }));

                    // The callback replaces the whole storage list with the reported flags. For
                    // example, OneDrive and Google Drive true give [OneDrive, GoogleDrive], which
                    // drops any storage the token streams added.
                    _whiteboardInteractionService.GetCloudConnections((oneDrive, dropBox, gDrive) => {
                        var result = new List<StorageEnum>();
                        if (oneDrive)
                        {
                            result.Add(StorageEnum.OneDrive);
                        }
                        if (dropBox)
                        {
                            result.Add(StorageEnum.DropBox);
                        }
                        if (gDrive)
                        {
                            result.Add(StorageEnum.GoogleDrive);
                        }
                        UpdateStorageToStream(result);
                    });

                    byte[] avatarBinary = null;
                    if (!string.IsNullOrWhiteSpace(token) && !string.Equals(token, "<empty>", StringComparison.OrdinalIgnoreCase))
                    {
                        avatarBinary = _rmsService.ExtractAvatar();
                    }

                    // The avatar is only published if the state is still connected, so a
                    // CleanRMSState that runs during extraction is not undone.
                    if (_sharedStateStream.Value.Connected)
                    {
                        _sharedStateStream.OnNext(_sharedStateStream.Value.With(connectedAvatar: avatarBinary));
                    }
                });
            }
        }

        private void RefreshCalendars()
        {
            if (!_findTodayAppointmentRunning)
            {
                _findTodayAppointmentRunning = true;

                Task.Run(async () =>
                {
                    try
                    {
                    // Each fetched item becomes a personal appointment that uses the current
                    // conference default and the delays from DataProvider.
                    var result = (await _calendarSharingService.ExtractMeetings(DataProvider.RoomName, DataProvider.RoomEmail))
                                               .Select(i => MeetingHelper.Convert(i, AppointmentType.Personal, DataProvider.CanJoinDelay, "", i.CalendarProvider, _defaultConferenceSystemType, DataProvider.FreeRoomDelay)).ToList();

                    if (result != null)
                    {
                        lock (_lockAppointmentsUpdate)
                        {
                        // The list is read after the fetch so the merge compares the fetched
                        // meetings with the current state.
                        var currentMeetings = _sharedStateStream.Value.PersonalMeetings;
                        IEnumerable<MeetingState> merged = result;
                        if (currentMeetings.Any())
                        {
                            // Only current meetings whose isFakeFromInstantPersonal flag exists
                            // and is true are carried over. Union drops duplicates by MeetingState
                            // equality, and the result is sorted by start date; when the current
                            // list is empty, the fetched order is kept.
                            merged = result.Union(currentMeetings.Where(c => c.ExtraBooleanFlags.ContainsKey("isFakeFromInstantPersonal") && c.ExtraBooleanFlags["isFakeFromInstantPersonal"])).OrderBy(c => c.TimeSlot.StartDate).ToList();
                        }

                        // CalendarActor.MergeAppointments receives both the previous list and the
                        // combined one, and its output becomes the published meeting list.
                        var meetings = CalendarActor.MergeAppointments(currentMeetings, merged);
                        UpdateMeetingList(meetings);
                        }
                    }
                    }
                    finally
                    {
                        // The flag is cleared even if the fetch throws, so later refreshes still run.
                        _findTodayAppointmentRunning = false;
                    }
                });
            }
        }

        private void RemoveStorageFromStream(StorageEnum storage)
        {
            // Removing a storage that is not present publishes an equal list.
            var result = _sharedStateStream.Value.ConnectedStorages.Where(c => c != storage);
            UpdateStorageToStream(result);
        }

        private void AddStorageToStream(StorageEnum storage)
        {
            // The presence check keeps each storage in the list at most once when the same token
            // arrives again.
            if (!_sharedStateStream.Value.ConnectedStorages.Any(c => c == storage))
            {
                var result = _sharedStateStream.Value.ConnectedStorages.Append(storage);
                UpdateStorageToStream(result);
            }
        }

        private void UpdateStorageToStream(IEnumerable<StorageEnum> storages)
        {
            _sharedStateStream.OnNext(_sharedStateStream.Value.With(connectedStorages: storages));
        }

        /// <summary>
        /// The initial state is disconnected, with empty name, email and user id, a null avatar,
        /// and no meetings or storages.
        /// </summary>
        public static SharedCalendarState DefaultSharedStateValue = new SharedCalendarState(
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            null,
            Enumerable.Empty<MeetingState>(),
            Enumerable.Empty<StorageEnum>());
    }
}
