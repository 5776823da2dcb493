/*
 * Keeps today's room meetings in one observable list and reconciles that list with whichever
 * calendar backend is configured: the Microsoft manager first, then the Google manager, then the
 * Exchange settings when account name, password and URL are all filled in. Commands such as
 * check-in, check-out, extend, terminate and instant creation rewrite one entry and publish a new
 * list at once, then write the change to the server and send statistics through the pipe worker on
 * background tasks. A fetch runs FindTodayRoomAppointment, InternalFindTodayRoomAppointment and
 * FilterMeetingsAndSendToStream, then MergeAppointments and CheckMeetingSkipped, before
 * UpdateMeetingList publishes the result. SetupCalendarManager has to run before the two managers
 * are used; until then only the Exchange settings are consulted. The RMS token and the default
 * conference system arrive through streams subscribed in the constructor.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Calendar.v3.Data;
using Optional;
using Galvitia.Core;
using Galvitia.Google;
using Galvitia.Microsoft;
using Galvitia.Service;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.Service.Interface;
using GalbeLix.State.SubState;
using ServiceException = Microsoft.Graph.ServiceException;

#endregion

namespace GalbeLix.Actor
{
    /// <summary>
    /// Local state wins over server data in several cases: checked-in, extended, deleted and
    /// freshly created instant meetings keep their local values across fetches, as worked out in
    /// MergeAppointments. Every write method picks its backend in the same order that
    /// HasOnlineCalendar tests.
    /// </summary>
    public class CalendarActor : ICalendarCommandHandler
    {
        /// <summary>
        /// Readers see None until the first publish; after that every value is Some, because
        /// UpdateMeetingList always wraps the list. Each access calls ToBehavior again on the same
        /// subject.
        /// </summary>
        public IBehavior<Option<IEnumerable<MeetingState>>> TodayRoomAppointmentStream => _todayRoomAppointmentStream.ToBehavior(DefaultTodayRoomAppointmentValue);

        /// <summary>
        /// Shared seed for the subject and the exposed behavior; None marks a list that has never
        /// been loaded, which differs from an empty Some list.
        /// </summary>
        public static Option<IEnumerable<MeetingState>> DefaultTodayRoomAppointmentValue = Option.None<IEnumerable<MeetingState>>();

        /// <summary>
        /// Holds the current list; every reader in this class uses Value.ValueOr with an empty
        /// sequence, so None is treated the same as an empty list when building updates.
        /// </summary>
        private readonly BehaviorSubject<Option<IEnumerable<MeetingState>>> _todayRoomAppointmentStream = new BehaviorSubject<Option<IEnumerable<MeetingState>>>(DefaultTodayRoomAppointmentValue);
        private readonly IMailService _mailService;
        private readonly IGalbeLixResourceService _resourceService;
        private readonly IToastCommandHandler _toastCommandHandler;
        /// <summary>
        /// Passed unchanged into every ExchangeServiceManager.Initialize call and into the
        /// RmsManagerService constructor.
        /// </summary>
        private readonly List<AvCustomPattern> _avCustomPatterns;

        /// <summary>
        /// Set by FindTodayRoomAppointment and cleared in its finally block; while it is true,
        /// further fetch requests are dropped rather than queued.
        /// </summary>
        private bool _findTodayAppointmentRunning;
        /// <summary>
        /// Latest token seen on the whiteboard pipe stream, handed to every appointment fetch;
        /// stays empty until that stream emits.
        /// </summary>
        private string _rmsToken = string.Empty;
        /// <summary>
        /// Used for new instant meetings and when converting fetched appointments; it changes only
        /// when exactly one allowed conference application is reported.
        /// </summary>
        private ConferenceSystemType _defaultConferenceSystemType = ConferenceSystemType.UNKNOWN;

        /// <summary>
        /// Null until SetupCalendarManager runs; when both managers are set, the Microsoft one is
        /// used for every write because it is tested first.
        /// </summary>
        private MicrosoftManager _officeCalendarManager;
        private GoogleManager _googleCalendarManager;

        /// <summary>
        /// Serializes the OnNext calls in UpdateMeetingList; the lists passed in are built from the
        /// subject's value before the lock is taken.
        /// </summary>
        private object _lockAppointmentsUpdate = new object();
        /// <summary>
        /// Counts failed fetches; it goes back to zero only when it reaches three, so the error
        /// toast appears on every third failure counted since the last toast. Successful fetches
        /// leave it unchanged.
        /// </summary>
        private int _calendarErrorTries;

        public CalendarActor(IObservable<WhiteboardPipeState> whiteboardPipeServerStream, List<AvCustomPattern> avCustomPatterns, IGalbeLixResourceService resourceService, IObservable<ConferenceSystemState> conferenceSystemStream, IMailService mailService, IToastCommandHandler toastCommandHandler)
        {
            _avCustomPatterns = avCustomPatterns;
            _resourceService = resourceService;
            _mailService = mailService;
            _toastCommandHandler = toastCommandHandler;

            // Keeps _rmsToken at the latest value carried by the pipe state.
            whiteboardPipeServerStream.Select(c => c.RmsToken).Subscribe(token => { _rmsToken = token; });

            // Example: with two allowed applications the count is 2, so the previous default
            // stays; with none it stays as well. Only a single allowed application replaces it.
            conferenceSystemStream.Subscribe(state =>
            {
                IEnumerable<ConferenceApplicationState> apps = state.Applications.Where(a => a.Allowed);
                if (apps.Count() == 1)
                {
                    _defaultConferenceSystemType = apps.First().Type;
                }
            });
        }

        /// <summary>
        /// Stores both managers; either may be null. The shared calendar provider receives the
        /// Google manager in every case, including null.
        /// </summary>
        public void SetupCalendarManager(MicrosoftManager officeCalendarManager, GoogleManager googleCalendarManager)
        {
            _officeCalendarManager = officeCalendarManager;
            _googleCalendarManager = googleCalendarManager;
            DataProvider.Shared.CalendarProvider.Manager = googleCalendarManager;
        }

        /// <summary>
        /// The flag stops a second fetch from starting while one is running. The flag is
        /// cleared after the fetch returns or throws.
        /// </summary>
        public void FindTodayRoomAppointment()
        {
            if (!_findTodayAppointmentRunning)
            {
                _findTodayAppointmentRunning = true;

                // Runs in the background and returns at once; the finally clears the guard even if
                // the fetch or its own error handling throws, so the next call can start a new
                // fetch.
                Task.Run(async () =>
                {
                    try
                    {
                        await InternalFindTodayRoomAppointment();
                    }
                    finally
                    {
                        _findTodayAppointmentRunning = false;
                    }
                });
            }
        }

        /// <summary> Update one meeting object, identify by Id specified, to have a check-in status. </summary>
        public void CheckIn(MeetingState meeting)
        {
            // The following meeting is not needed here. The override date records when check-in
            // happened; MergeAppointments keeps a checked-in local entry over the server copy. An
            // unknown id only logs a warning and publishes nothing.
            UpdateMeetingInMemory(meeting.Id, (current, next) =>
            {
                return current.With(hasCheckin: true, overrideDate: DateTime.Now);
            });
        }

        /// <summary> Update one meeting object, identify by Id specified, to have a not check-in status. </summary>
        public void CheckOut(MeetingState meeting)
        {
            UpdateMeetingInMemory(meeting.Id, (current, next) =>
            {
                // DateTime.MinValue acts as the no-override marker: MergeAppointments and
                // OverrideMeetingWithOverlap both test OverrideDate against it before treating the
                // entry as recently changed.
                return current.With(hasCheckin: false, overrideDate: DateTime.MinValue);
            });
        }

        /// <summary> Extend endtime for a meeting. </summary>
        public void ExtendMeeting(MeetingState meeting, int minutes)
        {
            UpdateMeetingInMemory(meeting.Id, (current, next) =>
            {
                // The helper gets the requested minutes, the current end and the start of the next
                // meeting, which is null when no later meeting is in the list; how it limits the
                // value lies outside this class.
                int extensionMinutes = MeetingHelper.GetMaximumExtendDelay(minutes, current?.TimeSlot.EndDate, next?.TimeSlot.StartDate);
                var extendedEndDate = current.TimeSlot.EndDate.AddMinutes(extensionMinutes);

                // When the helper returns 0 the end still moves by the configured extension time;
                // for example with 0 returned, an end of 10:00 and an extension time of 15, the
                // new end is 10:15.
                if (extensionMinutes == 0)
                {
                    extendedEndDate = extendedEndDate.AddMinutes(DataProvider.MeetingExtensionTime);
                }

                // Clearing MustCheckExtend and HasExtendChecked resets the state that
                // CheckCurrentMeetingIsExtendable and MergeAppointments set;
                // OverrideHasBeenExtended makes later merges keep this local end time over the
                // server end.
                current = current.WithFlag("MustCheckExtend", false).WithFlag("HasExtendChecked", false).With(timeSlot: current.TimeSlot.With(endDate: extendedEndDate), overrideHasBeenExtended: true, overrideDate: DateTime.Now);

                Logger.Debug($"ExtendMeeting - meeting '{meeting.Title}' with {minutes} minutes.");

                // The server write runs in the background while the new state is published, with
                // the same backend order as elsewhere; with no backend nothing is sent, and a
                // failure is only logged, so the longer in-memory end stays either way.
                Task.Run(async () =>
                {
                    try
                    {
                        if (_officeCalendarManager != null)
                        {
                            // The Microsoft call sends start, end and title; the Google call below
                            // changes only the end, and the Exchange path sends only the end as
                            // well.
                            await _officeCalendarManager.UpdateCalendarEvent(meeting.Id, current.TimeSlot.StartDate, extendedEndDate, meeting.Title);
                        }
                        else if (_googleCalendarManager != null)
                        {
                            await _googleCalendarManager.UpdateCalendarEvent(meeting.Id, DataProvider.GoogleCalendarId, end: extendedEndDate);
                        }
                        else if (!string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountName) && !string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountPassword) && !string.IsNullOrWhiteSpace(DataProvider.ExchangeUrl))
                        {
                            // A fresh Exchange manager is built, initialized and connected for
                            // this single change and disposed at the end of the using block.
                            using (var ews = new ExchangeServiceManager(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeUrl, DataProvider.ExchangeAccountRoomName, DataProvider.ExchangeAccountDomainName))
                            {
                                ews.Initialize(DataProvider.ExchangeVersion, TimeZoneInfo.Local, _avCustomPatterns);
                                ews.SetConnection(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeAccountDomainName, new Uri(DataProvider.ExchangeUrl));
                                ews.ModifyAppointment(meeting.Id, extendedEndDate);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "ExtendMeeting");
                    }
                });

                Task.Run(async () =>
                {
                    // The statistics message carries both the old and the new end; the new end
                    // gets the local UTC offset valid at that new time, so a change of offset
                    // between the two ends is reflected.
                    return await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsMeetingExtended", new
                    {
                        meeting.Id,
                        CreationDate = DateTimeOffset.Now,
                        StartDate = meeting.TimeSlot.StartDateOffset,
                        EndDateOld = meeting.TimeSlot.EndDateOffset,
                        EndDate = new DateTimeOffset(extendedEndDate, TimeZoneInfo.Local.GetUtcOffset(extendedEndDate)),
                        Title = meeting.Title,
                        ScheduleType = (int)meeting.ScheduleType,
                    }));
                });

                // The returned state replaces the old entry and the list is republished sorted by
                // start time.
                return current;
            });
        }

        /// <summary> Close one meeting corresponding to Id specified. </summary>
        public void TerminateMeeting(MeetingState meeting, bool sendStatistics, bool removeFromCalendar)
        {
            // One ending time, twenty seconds ahead, is used for the calendar end, the in-memory
            // end and the override date, so the three agree.
            var endingTime = DateTime.Now.AddSeconds(20);
            var deleted = false;

            meeting.Terminate();

            // Server work and statistics run in the background; the in-memory update below does
            // not wait for them, and deleted is assigned only inside this task.
            Task.Run(async () =>
            {
                if (removeFromCalendar)
                {
                    // Single meetings are deleted first and shortened only if deletion fails;
                    // recurring ones are shortened first and deleted only if that fails. Both
                    // helpers return false on any exception or when no backend is configured.
                    if (meeting.ScheduleType == AppointmentScheduleType.Once)
                    {
                        deleted = await DeleteAppointment(meeting.Id);

                        if (!deleted)
                        {
                            await ModifyAppointment(meeting.Id, meeting.Title, meeting.TimeSlot.StartDate, endingTime);
                        }
                    }
                    else
                    {
                        var modified = await ModifyAppointment(meeting.Id, meeting.Title, meeting.TimeSlot.StartDate, endingTime);

                        if (!modified)
                        {
                            await DeleteAppointment(meeting.Id);
                        }
                    }
                }

                if (sendStatistics)
                {
                    // People counts are sent as zero when people counting is disabled; the room
                    // capacity is sent in either case.
                    await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsMeetingEnded", new
                    {
                        meeting.Id,
                        CreationDate = DateTimeOffset.Now,
                        StartDate = meeting.TimeSlot.StartDateOffset,
                        EndDate = meeting.TimeSlot.EndDateOffset,
                        Title = meeting.Title,
                        ScheduleType = (int)meeting.ScheduleType,
                        CountMin = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MinimumCount : 0,
                        CountMax = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.MaximumCount : 0,
                        CountAvg = DataProvider.PeopleCountEnabled ? PeopleCountHelper.Instance.AverageCount : 0d,
                        RoomCap = DataProvider.PeopleCountRoomCapacity,
                    }));
                }
            });

            var updated = UpdateMeetingInMemory(meeting.Id, (current, next) =>
            {
                // Check-in is cleared in every case; only when removeFromCalendar is set are the
                // end moved to the ending time and the deleted override raised, which
                // MergeAppointments then carries onto the server copy.
                return current.With(hasCheckin: false, overrideHasBeenDeleted: removeFromCalendar, timeSlot: removeFromCalendar ? current.TimeSlot.With(endDate: endingTime) : null, overrideDate: endingTime);
            });

            // UpdateMeetingInMemory already published on success; this republishes the same list
            // so subscribers receive another notification.
            if (updated || deleted)
            {
                RefreshMeetingList();
            }
        }

        /// <summary> Create an appointment on local cache, also online. </summary>
        public void CreateMeeting(DateTime startDate, DateTime endDate)
        {
            // A placeholder with an empty id and the isFakeFromInstant flag is published at once,
            // so the room shows the meeting before the server answers.
            CreateMeetingOnLocal(startDate, endDate);

            Task.Run(async () =>
            {
                var timeslot = new TimeSlotState(startDate, endDate);

                // The callback swaps the placeholder's empty id for the server id when one comes
                // back. With no backend the id is empty and the placeholder stays; after the
                // retries in CreateMeetingOnServer run out the id is "ERR", which is not empty, so
                // the placeholder takes that id.
                await CreateMeetingOnServer(timeslot, async (string meetingId, CalendarProviderType calendarProviderType) =>
                {
                    if (!string.IsNullOrEmpty(meetingId))
                    {
                        CreateMeetingOnLocal(startDate, endDate, meetingId, calendarProviderType);
                    }

                    // With people counting on, the counter is tied to the new id, which may be
                    // empty or "ERR" as described above.
                    if (DataProvider.PeopleCountEnabled)
                    {
                        PeopleCountHelper.Instance.MeetingId = meetingId;
                    }

                    await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsMeetingStarted", new
                    {
                        Id = meetingId,
                        CreationDate = DateTimeOffset.Now,
                        StartDate = timeslot.StartDateOffset,
                        EndDate = timeslot.EndDateOffset,
                        Title = VersionPropertiesDefinition.Instance.ReservationInstantString,
                        ScheduleType = AppointmentScheduleType.Once,
                        CountMin = 1,
                        CountMax = 1,
                    }));
                });
            });
        }

        /// <summary> Refresh room appointments and fire an event. </summary>
        public void RefreshMeetingList()
        {
            // Republishes a copy of the current list; None becomes an empty Some list.
            var list = _todayRoomAppointmentStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).ToList();
            UpdateMeetingList(list);
        }

        public void UpdateMeetingList(IEnumerable<MeetingState> source)
        {
            lock (_lockAppointmentsUpdate)
            {
                // Every publish is wrapped in Some, so once this has run the stream never goes
                // back to None.
                _todayRoomAppointmentStream.OnNext(source.Some());
            }
        }

        /// <summary>
        /// Returns the new server list unchanged when there is no old list. Otherwise server
        /// entries are matched to local ones by Id; each matched local entry is removed from
        /// oldData, so after the loop oldData holds only meetings missing from the server, which
        /// the steps after the loop may still keep. The result is not sorted.
        /// </summary>
        public static IEnumerable<MeetingState> MergeAppointments(IEnumerable<MeetingState> oldSource, IEnumerable<MeetingState> newSource)
        {
            if (oldSource == null)
            {
                return newSource;
            }

            // Marks the checked-in meeting for the extend prompt when it is close to its end; see
            // CheckCurrentMeetingIsExtendable.
            if (DataProvider.AllowMeetingExtension)
            {
                oldSource = CheckCurrentMeetingIsExtendable(oldSource);
            }

            var oldData = oldSource.ToList();
            var data = new List<MeetingState>();

            foreach (var newMeeting in newSource)
            {
                MeetingState oldMeeting = oldData.FirstOrDefault(c => c.Id == newMeeting.Id);

                if (oldMeeting == null)
                {
                    // A meeting with no local copy is taken as the server sent it.
                    data.Add(newMeeting);
                }
                else
                {
                    oldData.Remove(oldMeeting);

                    // For entries flagged IgnoreExchange the local copy is kept instead of the
                    // server one, unless it was deleted locally, in which case neither copy is
                    // added here.
                    if (oldMeeting.ExtraBooleanFlags["IgnoreExchange"])
                    {
                        if (!oldMeeting.OverrideHasBeenDeleted)
                        {
                            // MustCheckExtend is raised when the extend check has not happened yet
                            // or when the meeting ended more than NotifyEndMeetingTimeout seconds
                            // ago; for example with a timeout of 60, an end of 10:00 and now at
                            // 10:02, the 120 seconds exceed 60 and the flag is raised.
                            if (!oldMeeting.ExtraBooleanFlags["HasExtendChecked"] || DateTime.Now.Subtract(oldMeeting.TimeSlot.EndDate).TotalSeconds > DataProvider.NotifyEndMeetingTimeout)
                            {
                                oldMeeting = oldMeeting.WithFlag("MustCheckExtend", true);
                            }
                            else
                            {
                                oldMeeting = oldMeeting.WithFlag("MustCheckExtend", false);
                            }

                            data.Add(oldMeeting);
                        }

                        if (oldMeeting.Id != newMeeting.Id)
                        {
                            data.Add(newMeeting);
                        }
                    }
                    else
                    {
                        MeetingState merged = null;
                        // A local delete wins: the server copy is used but stays marked deleted,
                        // so the meeting does not come back on this fetch.
                        if (oldMeeting.OverrideHasBeenDeleted)
                        {
                            merged = newMeeting.With(overrideHasBeenDeleted: true);
                        }
                        else if (oldMeeting.HasCheckin)
                        {
                            // For a checked-in meeting the local copy is kept with its local
                            // attendees; only the online meeting URL and type are taken from the
                            // server, and only when it supplies them.
                            merged = oldMeeting.With(attendees: oldMeeting.Attendees, onlineMeetingUrl: newMeeting.OnlineMeetingUrl ?? oldMeeting.OnlineMeetingUrl, onlineMeetingType: newMeeting.OnlineMeetingType != ConferenceSystemType.UNKNOWN ? newMeeting.OnlineMeetingType : oldMeeting.OnlineMeetingType);
                        }
                        else
                        {
                            // Otherwise the server copy is used with local check-in, flags and any
                            // local extension laid over it.
                            merged = OverrideMeetingWithOverlap(newMeeting, oldMeeting, newMeeting);
                        }

                        if (oldMeeting.Id != newMeeting.Id)
                        {
                            merged = oldMeeting;
                        }

                        data.Add(merged);
                    }
                }
            }

            // A local-only meeting that is in progress, is a placeholder from an instant creation
            // and was overridden within the last three minutes is kept, covering the time before
            // the server lists a newly created meeting; for example with an override date of 10:00
            // it is kept at 10:02 and not at 10:04.
            var onCurrentMeetingExtendedOffline = oldData.FirstOrDefault(c =>
            {
                if (c.TimeSlot.StartDate <= DateTime.Now && c.TimeSlot.EndDate >= DateTime.Now && c.OverrideDate != DateTime.MinValue)
                {
                    return c.OverrideDate.AddMinutes(3) >= DateTime.Now && c.ExtraBooleanFlags["isFakeFromInstant"];
                }

                return false;
            });

            if (onCurrentMeetingExtendedOffline != null)
            {
                data.Add(onCurrentMeetingExtendedOffline);
            }
            else
            {
                // Otherwise the latest-started single meeting that is local-only and not deleted
                // replaces an entry with the same Id in the result, if one exists; without such an
                // entry nothing changes.
                var instantMeetingsLocal = oldData.Where(c => c.TimeSlot.StartDate <= DateTime.Now && !c.OverrideHasBeenDeleted && c.ScheduleType == AppointmentScheduleType.Once).OrderByDescending(c => c.TimeSlot.StartDate);

                if (instantMeetingsLocal.Any())
                {
                    var instantMeetingLocal = instantMeetingsLocal.First();
                    var instantMeetingOnline = data.FirstOrDefault(m => m.Id == instantMeetingLocal.Id);

                    if (instantMeetingOnline != null)
                    {
                        data.Remove(instantMeetingOnline);
                        data.Add(instantMeetingLocal);
                    }
                }

                // An extended local-only meeting still in progress is added when present, after
                // removing any entry with its Id, so a local extension survives a fetch that no
                // longer lists the meeting.
                var extendedMeetingsLocal = oldData.Where(c => c.TimeSlot.StartDate <= DateTime.Now && c.TimeSlot.EndDate >= DateTime.Now && !c.OverrideHasBeenDeleted && c.OverrideHasBeenExtended).OrderByDescending(c => c.TimeSlot.StartDate);

                if (extendedMeetingsLocal.Any())
                {
                    var extendedMeetingLocal = extendedMeetingsLocal.First();
                    var previousMeetingOnline = data.FirstOrDefault(m => m.Id == extendedMeetingLocal.Id);

                    if (previousMeetingOnline != null)
                    {
                        data.Remove(previousMeetingOnline);
                    }

                    data.Add(extendedMeetingLocal);
                }
            }

            // A local-only meeting that ignores the server, is not deleted and was extended is
            // kept when its Id is not already in the result.
            var oldIgnoredLocally = oldData.FirstOrDefault(c => c.ExtraBooleanFlags["IgnoreExchange"] && !c.OverrideHasBeenDeleted && c.OverrideHasBeenExtended);

            if (oldIgnoredLocally != null && !data.Any(m => m.Id == oldIgnoredLocally.Id))
            {
                data.Add(oldIgnoredLocally);
            }

            // A checked-in local-only meeting that has not ended yet is kept and flagged
            // OnlineDeleted, so the meeting in progress stays visible after it disappears from the
            // server.
            var oldCurrentMeeting = oldData.FirstOrDefault(c => c.HasCheckin && c.TimeSlot.EndDate > DateTime.Now);

            if (oldCurrentMeeting != null && !data.Any(m => m.Id == oldCurrentMeeting.Id))
            {
                data.Add(oldCurrentMeeting.WithFlag("OnlineDeleted", true));
            }

            return data;
        }

        /// <summary>
        /// Same order the write methods use; the Exchange case needs account name, password and URL
        /// all non-blank.
        /// </summary>
        public bool HasOnlineCalendar()
        {
            if (_officeCalendarManager != null)
            {
                return true;
            }

            if (_googleCalendarManager != null)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountName) && !string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountPassword) && !string.IsNullOrWhiteSpace(DataProvider.ExchangeUrl))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the Microsoft and Google managers are used; with only Exchange settings the call
        /// does nothing. Errors are logged as warnings and not returned to the caller.
        /// </summary>
        public void UpdateBodyAppointment(string meetingId, string body)
        {
            Task.Run(async () =>
            {
                try
                {
                    if (_officeCalendarManager != null)
                    {
                        await _officeCalendarManager.UpdateCalendarEvent(meetingId, body: body);
                    }
                    else if (_googleCalendarManager != null)
                    {
                        await _googleCalendarManager.UpdateCalendarEvent(meetingId, DataProvider.GoogleCalendarId, body: body);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("UpdateBodyAppointment - Response: " + ex.Message);
                }
            });
        }

        public void SendVideoConferenceMail(string subject, string appoinmentId, string joinLink, ConferenceSystemType confSystem, List<string> emails, DateTimeOffset startTime, DateTimeOffset endTime, bool notifySender)
        {
            // By operator precedence this reads as (emails non-null and not empty) or
            // notifySender, so notifySender alone is enough to send.
            if (emails != null && emails.Any() || notifySender)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        string senderEmail = string.Empty;

                        // The sender is the signed-in account of the active manager, read by
                        // blocking on the task, or the Exchange account name when neither manager
                        // is set.
                        if (_officeCalendarManager != null)
                        {
                            senderEmail = _officeCalendarManager.GetSignedInAccount().Result.Item1;
                        }
                        else if (_googleCalendarManager != null)
                        {
                            senderEmail = _googleCalendarManager.GetSignedInAccount().Result.Email;
                        }
                        else
                        {
                            senderEmail = DataProvider.ExchangeAccountName;
                        }

                        // Template placeholders; start and end times are formatted with the
                        // culture of the current language.
                        var body = new Dictionary<string, string>
                        {
                            { "JOIN_URL", joinLink },
                            { "MEETING_NAME", subject },
                            { "MEETING_ID", appoinmentId },
                            { "ORGANIZER_EMAIL", senderEmail },
                            { "ROOM_NAME", DataProvider.RoomName },
                            { "START_TIME", startTime.ToString(CultureInfo.GetCultureInfo(LocalizationHelper.CurrentLanguage)) },
                            { "END_TIME", endTime.ToString(CultureInfo.GetCultureInfo(LocalizationHelper.CurrentLanguage)) },
                        };

                        // Works on a copy, so the caller's list is not changed when the sender is
                        // appended.
                        List<string> emailsToSend = emails?.ToList() ?? new List<string>();

                        if (notifySender && !string.IsNullOrEmpty(senderEmail))
                        {
                            emailsToSend.Add(senderEmail);
                        }

                        // The template name ends with the conference system enum name, giving one
                        // template per system.
                        await _mailService?.TrySendEmailTemplateAsync($"Pod.InstantMeeting.Invite.{confSystem}", body, senderEmail, emailsToSend);
                    }
                    catch (Exception ex)
                    {
                        // When the message mentions recipients, the address list is logged as
                        // well.
                        if (ex.Message.Contains("recipient"))
                        {
                            Logger.Warn("SendVideoConferenceMail - " + ex.Message + " - emails: " + string.Join(",", emails));
                        }
                        else
                        {
                            Logger.Warn("SendVideoConferenceMail - " + ex.Message);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Creates the instant meeting on the first configured backend and reports the id through
        /// the callback. With no backend the callback gets an empty id and Undefined at once,
        /// without retries.
        /// </summary>
        public async Task CreateMeetingOnServer(TimeSlotState timeslot, Action<string, CalendarProviderType> callback, int retries = 0)
        {
            try
            {
                if (_officeCalendarManager != null || _googleCalendarManager != null)
                {
                    string meetingId = string.Empty;

                    if (_officeCalendarManager != null)
                    {
                        // Blocks on the task result; a failure surfaces as an exception caught
                        // below.
                        meetingId = _officeCalendarManager.AddCalendarEvent(VersionPropertiesDefinition.Instance.ReservationInstantString, timeslot.StartDate, timeslot.EndDate, string.Empty, string.Empty, DataProvider.RoomName, DataProvider.RoomEmail).Result;
                        callback(meetingId, CalendarProviderType.MicrosoftOffice);
                        return;
                    }
                    else if (_googleCalendarManager != null)
                    {
                        meetingId = _googleCalendarManager.AddCalendarEvent(VersionPropertiesDefinition.Instance.ReservationInstantString, timeslot.StartDate, timeslot.EndDate, string.Empty, string.Empty, DataProvider.GoogleCalendarId, DataProvider.RoomName, DataProvider.RoomEmail).Result.Id;
                        callback(meetingId, CalendarProviderType.Google);
                        return;
                    }
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountName) || string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountPassword) || string.IsNullOrWhiteSpace(DataProvider.ExchangeUrl))
                    {
                        callback(string.Empty, CalendarProviderType.Undefined);
                        return;
                    }
                    else
                    {
                        using (var ews = new ExchangeServiceManager(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeUrl, DataProvider.ExchangeAccountRoomName, DataProvider.ExchangeAccountDomainName))
                        {
                            ews.Initialize(DataProvider.ExchangeVersion, TimeZoneInfo.Local, _avCustomPatterns);
                            ews.SetConnection(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeAccountDomainName, new Uri(DataProvider.ExchangeUrl));
                            // The room mailbox defaults to the account name when no room name is
                            // configured.
                            var roomemail = !string.IsNullOrEmpty(DataProvider.ExchangeAccountRoomName) ? DataProvider.ExchangeAccountRoomName : DataProvider.ExchangeAccountName;
                            var app = ews.CreateAppointment(timeslot.StartDate, timeslot.EndDate, roomemail, VersionPropertiesDefinition.Instance.ReservationInstantString);
                            callback(app.Id, CalendarProviderType.Exchange);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "CreateMeetingOnServer - Unable to create appointment");

                // Retries after 2, 4 and 6 seconds, for four attempts in all; after the fourth
                // failure retries becomes 4 and the callback receives "ERR" with Undefined. The
                // wait blocks the calling thread.
                if (++retries <= 3)
                {
                    Thread.Sleep(retries * 2000);
                    await CreateMeetingOnServer(timeslot, callback, retries);
                }
                else
                {
                    callback("ERR", CalendarProviderType.Undefined);
                }
            }
        }

        /// <summary>
        /// Builds the merged entry from the server meeting: check-in from the local copy,
        /// attendees, URL and conference type from the server with the local values as fallback,
        /// isFakeFromInstant cleared and both extend flags carried over from the local copy. The
        /// caller passes the server meeting as both first and third argument.
        /// </summary>
        private static MeetingState OverrideMeetingWithOverlap(MeetingState newMeeting, MeetingState overLapMeeting, MeetingState newMeetingOverriden)
        {
            newMeetingOverriden = newMeetingOverriden.With(hasCheckin: overLapMeeting.HasCheckin, attendees: newMeeting.Attendees ?? overLapMeeting.Attendees, onlineMeetingUrl: newMeeting.OnlineMeetingUrl ?? overLapMeeting.OnlineMeetingUrl, onlineMeetingType: newMeeting.OnlineMeetingType != ConferenceSystemType.UNKNOWN ? newMeeting.OnlineMeetingType : overLapMeeting.OnlineMeetingType, overrideHasBeenDeleted: null, overrideHasBeenExtended: null, overrideDate: null).WithFlag("isFakeFromInstant", false).WithFlag("MustCheckExtend", overLapMeeting.ExtraBooleanFlags["MustCheckExtend"]).WithFlag("HasExtendChecked", overLapMeeting.ExtraBooleanFlags["HasExtendChecked"]);

            // A local extension keeps the local end time on top of the server start, and the local
            // override date is copied.
            if (overLapMeeting.OverrideHasBeenExtended)
            {
                newMeetingOverriden = newMeetingOverriden.With(overrideHasBeenExtended: true, overrideDate: overLapMeeting.OverrideDate, timeSlot: newMeeting.TimeSlot.With(endDate: overLapMeeting.TimeSlot.EndDate), hasCheckin: null, attendees: null, overrideHasBeenDeleted: null, onlineMeetingUrl: null, onlineMeetingType: null);

                // When the extension is older than NotifyEndMeetingTimeout seconds,
                // HasExtendChecked is cleared so CheckCurrentMeetingIsExtendable may raise
                // MustCheckExtend again; a newer one suppresses it. For example with a timeout of
                // 60, an extension made 30 seconds ago clears MustCheckExtend and sets
                // HasExtendChecked.
                if (overLapMeeting.OverrideDate != DateTime.MinValue && DateTime.Now.Subtract(overLapMeeting.OverrideDate).TotalSeconds > DataProvider.NotifyEndMeetingTimeout)
                {
                    newMeetingOverriden = newMeetingOverriden.WithFlag("HasExtendChecked", false);
                }
                else
                {
                    newMeetingOverriden = newMeetingOverriden.WithFlag("MustCheckExtend", false).WithFlag("HasExtendChecked", true);
                }
            }

            return newMeetingOverriden;
        }

        /// <summary>
        /// Only the first checked-in, non-deleted meeting is examined, and an entry flagged
        /// IgnoreExchange is left alone.
        /// </summary>
        private static IEnumerable<MeetingState> CheckCurrentMeetingIsExtendable(IEnumerable<MeetingState> oldSource)
        {
            var currentMeeting = oldSource.Where(m => m.HasCheckin && !m.OverrideHasBeenDeleted).FirstOrDefault();

            if (currentMeeting != null)
            {
                if (!currentMeeting.ExtraBooleanFlags["IgnoreExchange"])
                {
                    // Drops the seconds from the end time, then compares against the timeout plus
                    // 20 seconds; for example with a timeout of 60 and an end of 10:00:45, the cut
                    // end is 10:00:00 and at 09:58:50 the remaining 70 seconds are within 80, so
                    // MustCheckExtend is raised unless HasExtendChecked is already set.
                    var endDateMinutes = currentMeeting.TimeSlot.EndDate.AddSeconds(-currentMeeting.TimeSlot.EndDate.Second);
                    var timeoutSeconds = DataProvider.NotifyEndMeetingTimeout + 20;

                    if (endDateMinutes.Subtract(DateTime.Now).TotalSeconds <= timeoutSeconds && !currentMeeting.ExtraBooleanFlags["HasExtendChecked"])
                    {
                        var list = oldSource.ToList();
                        // Returns a new list with the one entry replaced; in every other case the
                        // input is returned as it came.
                        list[list.IndexOf(currentMeeting)] = currentMeeting.WithFlag("MustCheckExtend", true);
                        return list.AsEnumerable();
                    }
                }
            }

            return oldSource;
        }

        /// <summary>
        /// Applies updater to the meeting with the given id and republishes; returns false and
        /// publishes nothing when no entry has that id.
        /// </summary>
        private bool UpdateMeetingInMemory(string id, Func<MeetingState, MeetingState, MeetingState> updater)
        {
            var source = _todayRoomAppointmentStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).ToList();
            var selectedMeeting = source.FirstOrDefault(m => m.Id == id);

            if (selectedMeeting == null)
            {
                Logger.Warn("CalendarActor.UpdateMeetingInMemory not found (" + id + ")");
                return false;
            }

            // The next meeting is the first later-starting one in list order, which is the
            // earliest only while the list is sorted by start.
            var nextMeeting = source.Where(m => m != selectedMeeting && m.TimeSlot.StartDate > selectedMeeting.TimeSlot.StartDate).FirstOrDefault();

            source.Remove(selectedMeeting);

            selectedMeeting = updater(selectedMeeting, nextMeeting);

            source.Add(selectedMeeting);
            // Republishing sorted by start keeps the list in time order for the next lookup.
            UpdateMeetingList(source.OrderBy(c => c.TimeSlot.StartDate).AsEnumerable());

            return true;
        }

        /// <summary>
        /// Fetches today's appointments, midnight to 23:59, from the configured backend and hands
        /// them to FilterMeetingsAndSendToStream. Exceptions from the fetch are handled in the
        /// catch block below.
        /// </summary>
        private async Task InternalFindTodayRoomAppointment(CancellationToken cancelToken = default)
        {
            try
            {
                IList<RoomAppointment> appointments;

                if (_officeCalendarManager != null || _googleCalendarManager != null)
                {
                    using (var serviceManager = new RmsManagerService(_avCustomPatterns, false))
                    {
                        var roomAppointments = new List<RoomAppointment>();
                        var accountEmail = string.Empty;
                        if (_officeCalendarManager != null)
                        {
                            appointments = await serviceManager.GetRoomAppointmentsAsync(_officeCalendarManager, DateTime.Now.Date, DateTime.Now.Date.AddHours(23).AddMinutes(59), _rmsToken, cancelToken);

                            roomAppointments = appointments.ToList();

                            accountEmail = (await _officeCalendarManager.GetSignedInAccount(cancelToken)).Item1;

                            // When the signed-in account differs from the stored username, the
                            // resource service is given the new one.
                            if (accountEmail != DataProvider.MicrosoftOfficeUsername)
                            {
                                _resourceService.ChangeRoomCalendarUsername(key: "MsGraphUsername", username: accountEmail);
                            }
                        }

                        if (_googleCalendarManager != null)
                        {
                            // Google events are converted into RoomAppointment objects by the RMS
                            // service for the same window.
                            var appointmentsGoogle = await _googleCalendarManager.GetEventsAsync(DateTime.Now.Date, DateTime.Now.Date.AddHours(23).AddMinutes(59), DataProvider.GoogleCalendarId, cancelToken);
                            roomAppointments = serviceManager.ParseGoogleAppointmentsAsync(DataProvider.RoomName, DataProvider.RoomEmail, DateTime.Now.Date, DateTime.Now.Date.AddHours(23).AddMinutes(59), appointmentsGoogle, _rmsToken).ToList();

                            accountEmail = (await _googleCalendarManager.GetSignedInAccount(cancelToken)).Email;

                            if (accountEmail != DataProvider.GoogleCalendarUsername)
                            {
                                _resourceService.ChangeRoomCalendarUsername(key: nameof(DataProvider.GoogleCalendarUsername), username: accountEmail);
                            }
                        }

                        // The provider type follows the same order: Microsoft, then Google, else
                        // Undefined.
                        FilterMeetingsAndSendToStream(roomAppointments, accountEmail, _officeCalendarManager != null ? CalendarProviderType.MicrosoftOffice : _googleCalendarManager != null ? CalendarProviderType.Google : CalendarProviderType.Undefined, _defaultConferenceSystemType);
                    }
                }
                else if (string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountName) || string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountPassword) || string.IsNullOrWhiteSpace(DataProvider.ExchangeUrl))
                {
                    // Without any backend an empty list still goes through the filter, so
                    // local-only meetings are kept by the merge and any calendar toast is removed.
                    FilterMeetingsAndSendToStream(new List<RoomAppointment>(), string.Empty, CalendarProviderType.Undefined, _defaultConferenceSystemType);
                }
                else
                {
                    using (var ews = new ExchangeServiceManager(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeUrl, DataProvider.ExchangeAccountRoomName, DataProvider.ExchangeAccountDomainName))
                    {
                        ews.Initialize(DataProvider.ExchangeVersion, TimeZoneInfo.Local, _avCustomPatterns);
                        ews.SetConnection(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeAccountDomainName, new Uri(DataProvider.ExchangeUrl));
                        
                        // The room mailbox falls back to the account name when no room name is
                        // set.
                        var roomemail = !string.IsNullOrEmpty(DataProvider.ExchangeAccountRoomName) ? DataProvider.ExchangeAccountRoomName : DataProvider.ExchangeAccountName;
                        appointments = ews.GetRoomAppointments(roomemail, DateTime.Now.Date, DateTime.Now.Date.AddHours(23).AddMinutes(59), null, _rmsToken);

                        FilterMeetingsAndSendToStream(appointments, DataProvider.ExchangeAccountName, CalendarProviderType.Exchange, _defaultConferenceSystemType);
                    }
                }
            }
            catch (Exception ex)
            {
                var error = string.Empty;

                // Every failure, whatever its kind, counts toward the toast threshold below.
                _calendarErrorTries++;

                if (_officeCalendarManager != null || _googleCalendarManager != null)
                {
                    if (ex is GoogleApiException gae)
                    {
                        // Authorization errors, and 400 errors whose text mentions an API key,
                        // trigger a new Google sign-in; afterwards the stored username is updated
                        // if the account changed.
                        if (gae.Error.Code == 401 || gae.Error.Code == 403 || (gae.Error.Code == 400 && gae.ToString().ToLower().Contains("api key")))
                        {
                            await _googleCalendarManager.AuthorizeGoogleUser(false, 120, cancelToken);

                            var accountEmail = (await _googleCalendarManager.GetSignedInAccount(cancelToken)).Email;

                            if (_googleCalendarManager != null && accountEmail != DataProvider.GoogleCalendarUsername)
                            {
                                _resourceService.ChangeRoomCalendarUsername(key: nameof(DataProvider.GoogleCalendarUsername), username: accountEmail);
                            }
                        }

                        // The first detailed error message is preferred over the general one;
                        // either becomes the toast text.
                        if (gae.Error?.Errors?.Count > 0)
                        {
                            error = gae.Error.Errors.First().Message;
                            Logger.Warn("Room calendar (Google): " + gae.Error.Errors.First().Message);
                        }
                        else
                        {
                            error = gae.Error.Message;
                            Logger.Warn("Room calendar (Google): " + gae.Error.Message);
                        }
                    }

                    if (ex is ServiceException mse)
                    {
                        // On 401 or 403 the signed-in Microsoft account is read again and the
                        // stored username updated if it changed.
                        if (mse.StatusCode == HttpStatusCode.Unauthorized || mse.StatusCode == HttpStatusCode.Forbidden)
                        {
                            var accountEmail = (await _officeCalendarManager.GetSignedInAccount(cancelToken)).Item1;

                            if (_officeCalendarManager != null && accountEmail != DataProvider.MicrosoftOfficeUsername)
                            {
                                _resourceService.ChangeRoomCalendarUsername(key: "MsGraphUsername", username: accountEmail);
                            }
                        }

                        error = mse.Error.Message;
                        Logger.Warn("Room calendar (Office 365): " + mse.Error.Message);
                    }
                }

                // On the third counted failure the counter restarts and a toast is pushed.
                if (_calendarErrorTries >= 3)
                {
                    _calendarErrorTries = 0;

                    // A DNS resolution failure, on the exception itself or its inner exception,
                    // supplies the toast text in place of any earlier message.
                    if (ex is WebException web1 && web1.Status == WebExceptionStatus.NameResolutionFailure || ex.InnerException != null && ex.InnerException is WebException web2 && web2.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        var web = ex as WebException ?? ex.InnerException as WebException;

                        error = web.Message;
                        Logger.Warn("Room calendar: " + web.Message);
                    }
                    else
                    {
                        Logger.Warn("Room calendar maximum tries reached: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                    }

                    // Falls back to the inner exception's message, or the exception's own, when no
                    // specific text was found.
                    if (string.IsNullOrWhiteSpace(error))
                    {
                        error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    }

                    // The toast is keyed by the class name so FilterMeetingsAndSendToStream can
                    // pop it after the next fetch that succeeds.
                    _toastCommandHandler.Push(new ToastMessageState(nameof(CalendarActor), "Calendar", error, forceView: true, timeoutFromView: 10.0, isError: true));
                }
            }
        }

        /// <summary>
        /// Appointments that have already ended are dropped, duplicates by Id keep the first entry,
        /// and the rest is ordered by start then subject before conversion. The merged list then
        /// goes through the no-show check and is published, and any calendar error toast is
        /// removed.
        /// </summary>
        private void FilterMeetingsAndSendToStream(IList<RoomAppointment> meetings, string calendarEmailAccount, CalendarProviderType calendarProviderType, ConferenceSystemType conferenceSystemType)
        {
            var onlineMeetingsSource = MeetingHelper.Convert(meetings.Where(room => room.End >= DateTime.Now).GroupBy(f => f.Id).Select(g => g.First()).OrderBy(c => c.Start).ThenBy(c => c.Subject).ToList(), AppointmentType.Public, DataProvider.CanJoinDelay, calendarEmailAccount, calendarProviderType, conferenceSystemType, DataProvider.FreeRoomDelay);

            var localSource = _todayRoomAppointmentStream.Value.ValueOr(Enumerable.Empty<MeetingState>()).ToList();

            var mergedMeetings = MergeAppointments(localSource, onlineMeetingsSource);

            mergedMeetings = CheckMeetingSkipped(localSource, mergedMeetings.ToList());

            UpdateMeetingList(mergedMeetings);

            _toastCommandHandler.Pop(nameof(CalendarActor));
        }

        /// <summary>
        /// Compares the previous local list with the merged one. The first local meeting that is
        /// missing from the merged list and was never checked in is reported as a no-show; since it
        /// is not in the published list, the next fetch no longer sees it.
        /// </summary>
        private IEnumerable<MeetingState> CheckMeetingSkipped(IEnumerable<MeetingState> meetingsFromState, IList<MeetingState> meetingsFromOnline)
        {
            var onCurrentMeetingSkipped = meetingsFromState.Where(ms => !meetingsFromOnline.Any(mo => mo.Id == ms.Id)).Where(m => !m.HasCheckin).FirstOrDefault();

            if (onCurrentMeetingSkipped != null)
            {
                NotifyMeetingSkipped(onCurrentMeetingSkipped);
            }

            // With RoomAutoFreedTime above zero, unattended meetings that started at least that
            // many minutes ago are marked deleted and ended now; for example with 10 minutes, a
            // meeting starting at 09:00 is freed at a fetch at 09:12. The passed list is changed
            // in place and returned.
            if (DataProvider.RoomAutoFreedTime > 0)
            {
                foreach (var expired in meetingsFromState.Where(m => !m.OverrideHasBeenDeleted && !m.HasCheckin && (DateTime.Now - m.TimeSlot.StartDate).TotalMinutes >= DataProvider.RoomAutoFreedTime).ToList())
                {
                    var expiredOnline = meetingsFromOnline.FirstOrDefault(m => m.Id == expired.Id);

                    if (expiredOnline != null)
                    {
                        Logger.Debug("CheckMeetingSkipped - remove expired meeting \"" + expiredOnline.Title + "\" start time " + expiredOnline.TimeSlot.StartDate.ToString("HH:mm:ss"));

                        meetingsFromOnline.Remove(expiredOnline);
                        meetingsFromOnline.Add(expiredOnline.With(overrideHasBeenDeleted: true, overrideDate: DateTime.Now, timeSlot: expiredOnline.TimeSlot.With(endDate: DateTime.Now)));
                    }
                }
            }

            return meetingsFromOnline;
        }

        /// <summary>
        /// Mail goes out only when no-show mail is enabled; the statistics message is sent in every
        /// case.
        /// </summary>
        private void NotifyMeetingSkipped(MeetingState meeting)
        {
            Task.Run(async () =>
            {
                if (DataProvider.SendMailNoShowMeetings)
                {
                    try
                    {
                        var senderEmail = string.Empty;

                        if (_officeCalendarManager != null)
                        {
                            senderEmail = _officeCalendarManager.GetSignedInAccount().Result.Item1;
                        }
                        else if (_googleCalendarManager != null)
                        {
                            senderEmail = _googleCalendarManager.GetSignedInAccount().Result.Email;
                        }
                        else
                        {
                            senderEmail = DataProvider.ExchangeAccountName;
                        }

                        // The meeting host receives the notice, falling back to the signed-in
                        // sender, and the sender is added as a second recipient when known, so the
                        // same address can appear twice.
                        var meetingSenderEmail = !string.IsNullOrWhiteSpace(meeting.Host?.Email) ? meeting.Host.Email : senderEmail;

                        var body = new Dictionary<string, string>
                        {
                            { "MEETING_ID", meeting.Id },
                            { "MEETING_NAME", meeting.Title },
                            { "ORGANIZER_EMAIL", meetingSenderEmail },
                            { "ROOM_NAME", DataProvider.RoomName },
                            { "START_TIME", meeting.TimeSlot.StartDateOffset.ToString() },
                            { "END_TIME", meeting.TimeSlot.EndDateOffset.ToString() },
                        };

                        var emails = new List<string>
                        {
                            meetingSenderEmail
                        };

                        if (!string.IsNullOrEmpty(senderEmail))
                        {
                            emails.Add(senderEmail);
                        }

                        await _mailService?.TrySendEmailTemplateAsync("Pod.ScheduledMeeting.NoShow", body, senderEmail, emails);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("NotifyMeetingSkipped - " + ex.Message);
                    }
                }

                await PipeWorkerService.Default.TrySendAsync(new PipeKeyMessage("StatsMeetingSkipped", new
                {
                    meeting.Id,
                    CreationDate = DateTimeOffset.Now,
                    StartDate = meeting.TimeSlot.StartDateOffset,
                    EndDateOld = meeting.TimeSlot.EndDateOffset,
                    Title = meeting.Title,
                    ScheduleType = (int)meeting.ScheduleType,
                }));
            });
        }

        /// <summary>
        /// With an empty id a placeholder is created and published; with an id, the first
        /// placeholder is given that id and provider. Returns null when an id is given but no
        /// placeholder is found.
        /// </summary>
        private MeetingState CreateMeetingOnLocal(DateTime startDate, DateTime endDate, string id = "", CalendarProviderType calendarProviderType = CalendarProviderType.Undefined)
        {
            if (string.IsNullOrEmpty(id))
            {
                // The isFakeFromInstant flag is computed from the empty id and is therefore true
                // here; the id branch below searches for it.
                var localMeeting = new MeetingState(id, VersionPropertiesDefinition.Instance.ReservationInstantString, DataProvider.RoomName, new TimeSlotState(startDate, endDate), new AttendeeState("", DataProvider.RoomName, DataProvider.RoomEmail), Enumerable.Empty<AttendeeState>(), false, DataProvider.CanJoinDelay, false, false, DateTime.Now, string.Empty, _defaultConferenceSystemType, null, false, new ImmutableDictionary<string, bool>().Set("isFakeFromInstant", string.IsNullOrWhiteSpace(id)), new ImmutableDictionary<string, string>(), string.Empty, string.Empty, string.Empty, string.Empty, false, AppointmentType.Public, false, AppointmentScope.Default, calendarProviderType, AppointmentScheduleType.Once, VersionPropertiesDefinition.Instance.ReservationInstantString, VersionPropertiesDefinition.Instance.InstantMeetingString, DataProvider.FreeRoomDelay, string.Empty, null);

                TimeSpan diff = startDate - DateTime.Now;

                // A start within three minutes of now, before or after, counts as starting now and
                // the placeholder is checked in; for example start 10:01 and now 10:00 gives a
                // difference of one minute.
                if (Math.Abs(diff.TotalMinutes) < 3)
                {
                    localMeeting = localMeeting.With(hasCheckin: true);
                }

                var currentMeetings = _todayRoomAppointmentStream.Value;
                var meetings = currentMeetings.ValueOr(Enumerable.Empty<MeetingState>()).Append(localMeeting).OrderBy(c => c.TimeSlot.StartDate).AsEnumerable();
                UpdateMeetingList(meetings);

                return localMeeting;
            }
            else
            {
                var currentMeetings = _todayRoomAppointmentStream.Value;
                var meetings = currentMeetings.ValueOr(Enumerable.Empty<MeetingState>()).ToList();

                // The flag key is checked before indexing, so entries without it are skipped.
                var instantMeeting = meetings.FirstOrDefault(m => m.ExtraBooleanFlags.ContainsKey("isFakeFromInstant") && m.ExtraBooleanFlags["isFakeFromInstant"]);

                if (instantMeeting != null)
                {
                    meetings.Remove(instantMeeting);

                    // The flag becomes false for any non-blank id, including "ERR", so the entry
                    // is not picked up again by this search. The list is republished without
                    // sorting.
                    var localMeeting = instantMeeting.With(meetingId: id, calendarProviderType: calendarProviderType).WithFlag("isFakeFromInstant", string.IsNullOrWhiteSpace(id));
                    UpdateMeetingList(meetings.Append(localMeeting));

                    if (string.IsNullOrEmpty(instantMeeting.Id))
                    {
                        // The id is also set on the old placeholder object itself, for any code
                        // still holding that instance.
                        instantMeeting.SetId(id);
                    }

                    return localMeeting;
                }
            }

            return null;
        }

        /// <summary> Delete an specified meeting. </summary>
        private async Task<bool> DeleteAppointment(string meetingId)
        {
            // Returns true when the backend call completes without an exception, false when no
            // backend is configured or the call throws; the exception is logged.
            try
            {
                if (_officeCalendarManager != null)
                {
                    await _officeCalendarManager.RemoveCalendarEvent(meetingId);
                }
                else if (_googleCalendarManager != null)
                {
                    await _googleCalendarManager.RemoveCalendarEvent(meetingId, DataProvider.GoogleCalendarId);
                }
                else if (string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountName) || string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountPassword) || string.IsNullOrWhiteSpace(DataProvider.ExchangeUrl))
                {
                    return false;
                }
                else
                {
                    using (var ews = new ExchangeServiceManager(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeUrl, DataProvider.ExchangeAccountRoomName, DataProvider.ExchangeAccountDomainName))
                    {
                        ews.Initialize(DataProvider.ExchangeVersion, TimeZoneInfo.Local, _avCustomPatterns);
                        ews.SetConnection(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeAccountDomainName, new Uri(DataProvider.ExchangeUrl));
                        ews.DeleteAppointment(meetingId);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "EndMeeting - Failed to delete " + meetingId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The Microsoft call updates start, end and title; the Google and Exchange calls change
        /// only the end. The result follows the same rule as DeleteAppointment.
        /// </summary>
        private async Task<bool> ModifyAppointment(string meetingId, string title, DateTime startDate, DateTime endDate)
        {
            try
            {
                if (_officeCalendarManager != null)
                {
                    await _officeCalendarManager.UpdateCalendarEvent(meetingId, startDate, endDate, title);
                }
                else if (_googleCalendarManager != null)
                {
                    await _googleCalendarManager.UpdateCalendarEvent(meetingId, DataProvider.GoogleCalendarId, end: endDate);
                }
                else if (string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountName) || string.IsNullOrWhiteSpace(DataProvider.ExchangeAccountPassword) || string.IsNullOrWhiteSpace(DataProvider.ExchangeUrl))
                {
                    return false;
                }
                else
                {
                    using (var ews = new ExchangeServiceManager(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeUrl, DataProvider.ExchangeAccountRoomName, DataProvider.ExchangeAccountDomainName))
                    {
                        ews.Initialize(DataProvider.ExchangeVersion, TimeZoneInfo.Local, _avCustomPatterns);
                        ews.SetConnection(DataProvider.ExchangeAccountName, DataProvider.ExchangeAccountPassword, DataProvider.ExchangeAccountDomainName, new Uri(DataProvider.ExchangeUrl));
                        ews.ModifyAppointment(meetingId, endDate);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "EndMeeting - Failed to modify " + meetingId + " to " + endDate.ToString());
                return false;
            }

            return true;
        }
    }
}
