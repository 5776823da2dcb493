using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galvitia.Service;
using Galvitia.State;
using Galvitia.State.Enum;
using Xunit;

namespace Program.Tests
{
    public class LicenseServiceTests : IDisposable
    {
        /// <summary>
        /// LicenseService reads the program's version from the entry assembly, which the test host lacks: run an empty
        /// program once so that this domain has one (Mono keeps the first assembly executed as the entry).
        /// </summary>
        static LicenseServiceTests()
        {
            // A host that already has an entry assembly needs nothing, and the empty program must
            // run only once per domain.
            if (Assembly.GetEntryAssembly() != null) return;
            // The version set here is what LicenseService reads.
            var name = new AssemblyName("EntryHost") { Version = new Version(1, 0, 0, 0) };
            var dir = Path.Combine(Path.GetTempPath(), "gs3-entry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Save writes the assembly to disk so it can be executed by path.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
            var type = builder.DefineDynamicModule("EntryHost.exe", "EntryHost.exe").DefineType("EntryHost.Program", TypeAttributes.Public);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            main.GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            // Without an entry point the saved file cannot be run as a program.
            builder.SetEntryPoint(main);
            builder.Save("EntryHost.exe");
            // Running it inside this domain is what gives the domain its entry assembly.
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(dir, "EntryHost.exe"));
        }

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gs3-license-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The server URL is read from this file beside the service assembly; Dispose deletes it so
        /// no other test inherits a URL.
        /// </summary>
        private readonly string _urlFile = Path.Combine(Path.GetDirectoryName(typeof(LicenseService).Assembly.Location), "licenseserver.url");

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so tests that never wrote it
            // are covered.
            File.Delete(_urlFile);
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void LicenseFile_NoneOrEmptyKeyIsNotFound_PastExpiryIsExpired()
        {
            var service = new LicenseService(_folder);
            // An empty or missing folder reads as no licence at all.
            Assert.Null(service.ReadLicenseFile());
            Assert.Equal(LicenseStatus.NotFound, service.ValidateLicense(LicenseTermsState.GenerateEmptyLicense()).Status);

            // The file is written encrypted with this machine's id and read back through the same checks.
            service.WriteLicenseFile(LicenseTermsState.GenerateEmptyLicense().With(serial: "S", key: "K", status: LicenseStatus.Active, expirationDateTime: DateTime.Today.AddDays(-1)));
            // The key must not appear in plain JSON form in the file.
            Assert.DoesNotContain("\"K\"", File.ReadAllText(Path.Combine(_folder, "License.lic")));
            // A licence written as Active but dated yesterday reads back as Expired.
            Assert.Equal(LicenseStatus.Expired, service.ReadLicenseFile().Status);
        }

        private (LicenseTermsState, Exception) Check(string serverUrl)
        {
            // The URL is written before the service is created and called, so each check goes to
            // the given server.
            File.WriteAllText(_urlFile, serverUrl);
            var service = new LicenseService(_folder);
            var done = new TaskCompletionSource<(LicenseTermsState, Exception)>();
            // TrySetResult means a second callback cannot throw after the first has settled the
            // task.
            service.OnlineCheckLicenseIntegrity("SERIAL-1", "", l => done.TrySetResult((l, null)), e => done.TrySetResult((null, e)));
            // The bound makes a hung check fail the test instead of blocking it.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
            return done.Task.Result;
        }

        [Fact]
        public void OnlineCheck_SeatThenCheck_GivesTermsWithSerial()
        {
            var paths = "";
            var answer = "{\"ID\":7,\"License_ID\":3,\"Active\":true,\"Installed_product\":\"enterprise\",\"License_Key\":{\"ID\":3,\"UUID\":\"SERIAL-1\",\"Trial\":true,"
                + "\"Expiration_Date\":\"" + DateTime.Today.AddDays(30).ToString("s") + "\",\"Vendor_Name\":\"velvevo\"}}";
            using (var server = new LoopbackServer((request, body) =>
            {
                // Records every path in order and marks the requests whose body carries the
                // serial.
                paths += request.Url.AbsolutePath + (body.Contains("\"license_uuid\":\"SERIAL-1\"") ? "+serial " : " ");
                return (200, answer);
            }))
            {
                var (license, error) = Check(server.Url);
                Assert.Null(error);
                // A seat request with the serial in its path comes first, then a check with the
                // serial in its body.
                Assert.Equal("/license/SERIAL-1/seat /license/check+serial ", paths);
                Assert.Equal(LicenseStatus.Premium, license.Status);
                Assert.Equal("SERIAL-1", license.Serial);
                Assert.True(license.IsTrial);
                // The expiry comes from Expiration_Date in the answer.
                Assert.Equal(DateTime.Today.AddDays(30), license.ExpirationDateTime);
            }
        }

        [Fact]
        public void OnlineCheck_RefusalCarriesServerMessage_UnreachableServerIsWebException()
        {
            using (var server = new LoopbackServer((request, body) => (403, "{\"Code\":\"E42\",\"Message\":\"No seat left\"}")))
            {
                var (license, error) = Check(server.Url);
                Assert.Null(license);
                // On a refusal the server's Message becomes the exception message, with no inner
                // exception.
                Assert.Equal("No seat left", error.Message);
                Assert.Null(error.InnerException);
            }

            // LicenseActor keeps the cached licence only for a transport error two levels down (a WebException on
            // .NET Framework, a SocketException under Mono).
            var (_, networkError) = Check($"http://127.0.0.1:{LoopbackServer.FreePort()}/");
            // Nothing listens on a free port, so the request fails at transport level.
            Assert.IsType<System.Net.Http.HttpRequestException>(networkError.InnerException);
            Assert.NotNull(networkError.InnerException.InnerException);
        }
    }
}

namespace Program.Tests
{
    public class PeopleCountHelperTests
    {
        [Fact]
        public void CameraToolOutput_AlviTecLinesBecomeCounts_OtherLinesAreSkipped()
        {
            // A stand-in for the camera tool beside the assembly, printing what AlviTec prints (018 Program.cs).
            var dir = Path.GetDirectoryName(typeof(Galvitia.Service.Helper.PeopleCountHelper).Assembly.Location);
            // The file name is the tool name passed to LaunchAndMonitor plus ".exe".
            var tool = Path.Combine(dir, "gs3-people-count.exe");
            File.WriteAllText(tool, "#!/bin/sh\necho 'People count version: 2'\necho 'People count: 3, is streaming: True'\necho 'Error: device lost'\n"
                + "echo 'People count: 5, is streaming: False'\necho 'People count: x, is streaming: True'\necho 'People count: 1, is streaming: True'\n");
            // The script runs only once it is executable, so chmod must finish before launch.
            System.Diagnostics.Process.Start("chmod", $"+x \"{tool}\"").WaitForExit();
            try
            {
                var counts = new System.Collections.Generic.List<int>();
                var helper = new Galvitia.Service.Helper.PeopleCountHelper();
                helper.Start(counts.Add);
                // LaunchAndMonitor is private and reached by reflection; the assertions read
                // counts right after it, so it returns once the tool's output has been handled.
                typeof(Galvitia.Service.Helper.PeopleCountHelper).GetMethod("LaunchAndMonitor", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(helper, new object[] { "gs3-people-count", "" });

                // The version line, the error line and the line without a number are skipped; a
                // count with streaming False still counts.
                Assert.Equal(new[] { 3, 5, 1 }, counts);
                Assert.Equal(1, helper.MinimumCount);
                Assert.Equal(5, helper.MaximumCount);
                // The average is (3 + 5 + 1) / 3 = 3.0.
                Assert.Equal(3.0, helper.AverageCount);

                // A new meeting id resets the statistics, so the maximum goes back to 0.
                helper.MeetingId = "next";
                Assert.Equal(0, helper.MaximumCount);
            }
            finally
            {
                File.Delete(tool);
            }
        }
    }
}

namespace Program.Tests
{
    using System.Collections.Generic;
    using Galvitia.State.Data;
    using Newtonsoft.Json;

    public class RmsManagerServiceTests
    {
        [Fact]
        public void GoogleEvents_RedirectLinksUnwrapped_JoinTypeFound_OutsideTheDayDropped()
        {
            var day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Local);
            // Each timestamp carries the local offset, so hour 9 falls at 09:00 local on that day.
            string At(int hour) => new DateTimeOffset(day.AddHours(hour)).ToString("yyyy-MM-ddTHH:mm:sszzz");
            var json = "{\"items\":["
                + "{\"id\":\"a\",\"summary\":\"Zoom call\",\"start\":{\"dateTime\":\"" + At(9) + "\"},\"end\":{\"dateTime\":\"" + At(10) + "\"},"
                + "\"organizer\":{\"email\":\"room@example.org\"},\"attendees\":[{\"email\":\"x@example.org\",\"displayName\":\"X\"}],"
                + "\"description\":\"Join: <a href=\\\"https://www.google.com/url?q=https%3A%2F%2Fus02web.zoom.us%2Fj%2F8812%3Fpwd%3Dk&sa=D\\\">link</a>\"},"
                + "{\"id\":\"b\",\"summary\":\"Meet\",\"start\":{\"dateTime\":\"" + At(11) + "\"},\"end\":{\"dateTime\":\"" + At(12) + "\"},"
                + "\"organizer\":{\"email\":\"y@example.org\",\"displayName\":\"Y\"},\"hangoutLink\":\"https://meet.google.com/abc-defg-hij\"},"
                + "{\"id\":\"c\",\"summary\":\"Tomorrow\",\"start\":{\"dateTime\":\"" + At(33) + "\"},\"end\":{\"dateTime\":\"" + At(34) + "\"},"
                + "\"organizer\":{\"email\":\"y@example.org\"}}]}";
            var events = JsonConvert.DeserializeObject<Google.Apis.Calendar.v3.Data.Events>(json);

            using (var rms = new RmsManagerService(null, false))
            {
                // The window runs from midnight to one second before the next midnight; event c,
                // at hour 33, lies outside it.
                var appointments = rms.ParseGoogleAppointmentsAsync("Room 1", "room@example.org", day, day.AddDays(1).AddSeconds(-1), events);

                Assert.Equal(new[] { "a", "b" }, appointments.Select(a => a.Id));
                var zoom = appointments[0];
                Assert.Null(zoom.Error);
                // The redirect wrapper is removed and its q parameter is URL-decoded.
                Assert.Equal("https://us02web.zoom.us/j/8812?pwd=k", zoom.JoinOnlineMeetingUrl);
                Assert.Equal(ConferenceSystemType.Zoom, zoom.JoinOnlineType);
                // When the organizer's email is the room's, the room name is shown as the
                // organizer.
                Assert.Equal("Room 1", zoom.Organizer.FullName);
                Assert.Equal(day.AddHours(9), zoom.Start);
                Assert.Equal(CalendarProviderType.Google, zoom.CalendarProvider);
                // A hangoutLink alone is enough to mark a Google Meet online meeting.
                Assert.Equal(ConferenceSystemType.GoogleMeet, appointments[1].JoinOnlineType);
                Assert.True(appointments[1].IsOnlineMeeting);
            }
        }

        [Fact]
        public void GoogleEvents_AllDayEventHasOnlyDates_KeptAsAllDay()
        {
            var day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Local);
            var json = "{\"items\":[{\"id\":\"d\",\"summary\":\"Offsite\",\"start\":{\"date\":\"2026-03-02\"},\"end\":{\"date\":\"2026-03-03\"},"
                + "\"organizer\":{\"email\":\"y@example.org\"}}]}";
            var events = JsonConvert.DeserializeObject<Google.Apis.Calendar.v3.Data.Events>(json);

            using (var rms = new RmsManagerService(null, false))
            {
                var allDay = rms.ParseGoogleAppointmentsAsync("Room 1", "room@example.org", day, day.AddDays(1).AddSeconds(-1), events).Single();

                Assert.Null(allDay.Error);
                // Date-only bounds become local midnights, with the end on the following day.
                Assert.Equal(new[] { day, day.AddDays(1) }, new[] { allDay.Start, allDay.End });
                Assert.True(allDay.IsAllDayEvent);
            }
        }

        [Fact]
        public void MeetingHelper_AppointmentsBecomeMeetings_ScopeByDomain_RoomDefaultWithoutLink()
        {
            var found = new RoomAppointment { Id = "z", Subject = "Zoom call", Location = "room@example.org", JoinOnlineMeetingUrl = "https://zoom.us/j/1\"",
                JoinOnlineType = ConferenceSystemType.Zoom, Organizer = new MeetingRequestPerson { FullName = "Room 1", Email = "room@example.org" } };
            var plain = new RoomAppointment { Id = "p", Subject = "Review", Location = "Hall",
                Participants = new List<MeetingRequestParticipant> { new MeetingRequestParticipant { FullName = "X", Email = "x@partner.example" } } };

            var meetings = Galvitia.Service.Helper.MeetingHelper.Convert(new[] { found, plain }, AppointmentType.Room, 5, "desk@example.org",
                CalendarProviderType.Google, ConferenceSystemType.Teams, 10).ToList();

            // The trailing quote on the stored link is stripped.
            Assert.Equal("https://zoom.us/j/1", meetings[0].OnlineMeetingUrl);
            Assert.Equal(ConferenceSystemType.Zoom, meetings[0].OnlineMeetingType);
            Assert.Equal(AppointmentScope.Internal, meetings[0].AppointmentScope);
            // A location that is the organizer's email is shown as the organizer's name.
            Assert.Equal("Room 1", meetings[0].Location);
            // No join link found (Other): the room's default system; the first participant's domain decides the scope.
            Assert.Equal(ConferenceSystemType.Teams, meetings[1].OnlineMeetingType);
            Assert.Equal(AppointmentScope.External, meetings[1].AppointmentScope);
            Assert.Equal(AppointmentScheduleType.Booked, meetings[1].ScheduleType);
        }

        [Fact]
        public void MeetingHelper_NoOrganizerAndFirstParticipantWithoutEmail_ConvertsWithoutScope()
        {
            var booking = new RoomAppointment { Id = "n", Subject = "Walk-in", Location = "Hall",
                Participants = new List<MeetingRequestParticipant> { new MeetingRequestParticipant { FullName = "Guest" } } };

            var meeting = Galvitia.Service.Helper.MeetingHelper.Convert(new[] { booking }, AppointmentType.Room, 5, "desk@example.org",
                CalendarProviderType.Exchange, ConferenceSystemType.Teams, 10).Single();

            Assert.Equal("n", meeting.Id);
            // With no organizer and a participant without email, conversion still succeeds and the
            // scope is None.
            Assert.Equal(AppointmentScope.None, meeting.AppointmentScope);
        }

        [Fact]
        public void JoinLink_TableBeatsCustomPatterns_ImagesSkipped_WebexPasswordRead()
        {
            // This custom pattern matches the Location, and it names its type by display name.
            var patterns = new List<AvCustomPattern> { new AvCustomPattern { Type = "Microsoft Teams", Mode = "endswith", Value = "/room/42" } };
            using (var rms = new RmsManagerService(patterns, false))
            {
                var webex = new RoomAppointment
                {
                    BodyText = "Logo https://cdn.webex.com/logo.png\r\nJoin https://acme.webex.com/acme/j.php?MTID=m1\r\n\r\nMeeting number: 2740\r\nMeeting password: Xy12\r\n",
                    Location = "https://meet.example.org/room/42"
                };
                // The png link is skipped and the provider link in the body wins over the custom
                // pattern on Location; the password comes from the "Meeting password:" line.
                rms.FillAppointementJoinUrl(webex);
                Assert.Equal("https://acme.webex.com/acme/j.php?MTID=m1", webex.JoinOnlineMeetingUrl);
                Assert.Equal(ConferenceSystemType.CiscoWebEx, webex.JoinOnlineType);
                Assert.Equal("Xy12", webex.JoinPassword);

                // A link no provider knows is taken by the custom pattern, its type looked up by the display name.
                var custom = new RoomAppointment { BodyText = "", Location = "Room / https://meet.example.org/room/42" };
                rms.FillAppointementJoinUrl(custom);
                Assert.Equal("https://meet.example.org/room/42", custom.JoinOnlineMeetingUrl);
                Assert.Equal(ConferenceSystemType.Teams, custom.JoinOnlineType);
                Assert.Null(custom.JoinPassword);

                var none = new RoomAppointment { BodyText = "See https://example.org/agenda" };
                rms.FillAppointementJoinUrl(none);
                // With no known link and no pattern match, the URL stays null and the type is
                // Other.
                Assert.Null(none.JoinOnlineMeetingUrl);
                Assert.Equal(ConferenceSystemType.Other, none.JoinOnlineType);
            }
        }
    }
}

namespace Program.Tests
{
    using System.Collections.Generic;

    public class RMSServiceTests
    {
        [Fact]
        public async Task Mail_ServiceTokenThenRenderAndSend_RefusedTokenIsFalse()
        {
            var seen = new List<string>();
            var refuseToken = false;
            using (var server = new LoopbackServer((request, body) =>
            {
                var path = request.Url.AbsolutePath;
                seen.Add(path + " " + request.Headers["Authorization"]);
                if (path == "/portal/token")
                {
                    // Only a password grant gets a token; a refusal answers with
                    // error_description.
                    return refuseToken ? (400, "{\"error\":\"invalid_grant\",\"error_description\":\"bad password\"}")
                        : (200, body.Contains("grant_type=password") ? "{\"access_token\":\"T1\"}" : "{}");
                }
                // Render answers only when the template name and the arguments arrive as key/val
                // pairs.
                if (path == "/portal/api/EmailService/Render" && body.Contains("\"template\":\"Invite\"") && body.Contains("{\"key\":\"room\",\"val\":\"R1\"}"))
                {
                    return (200, "{\"Subject\":\"Join R1\",\"Body\":\"<p>R1</p>\"}");
                }
                if (path == "/portal/api/Service/GetCurrentUserProfile")
                {
                    return (200, "{\"FirstName\":\"Ann\",\"Email\":\"ann@example.org\"}");
                }
                // Send fails with 500 unless the recipient list is exactly the given address.
                return (path == "/portal/api/EmailService/Send" && body.Contains("\"to\":[\"a@example.org\"]") ? 200 : 500, "{}");
            }))
            {
                var rms = new RMSService(server.Url + "portal/");
                var args = new Dictionary<string, string> { ["room"] = "R1" };

                var template = await rms.GetMailTemplateAsync("Invite", args, "room@example.org");
                Assert.Equal("Join R1", template.Subject);
                Assert.True(await ((Galvitia.Service.Interface.IMailService)rms).TrySendEmailTemplateAsync("Invite", args, "room@example.org", new[] { "a@example.org" }));
                // Each service call fetches a fresh token first; no token is reused between calls.
                Assert.Equal(new[] { "/portal/token ", "/portal/api/EmailService/Render Bearer T1", "/portal/token ", "/portal/api/EmailService/Send Bearer T1" }, seen);

                refuseToken = true;
                // A refused token makes the send return false instead of throwing.
                Assert.False(await rms.TrySendEmailTemplateAsync("Invite", args, "room@example.org", new[] { "a@example.org" }));
                var error = await Assert.ThrowsAsync<Exception>(() => rms.GetMailTemplateAsync("Invite", args, "room@example.org"));
                // The exception message is the server's error_description.
                Assert.Equal("bad password", error.Message);

                // The user's own token (from the portal sign-in) is sent for the profile.
                rms.RefreshAccessToken("U9");
                seen.Clear();
                Assert.Equal("Ann", rms.GetCurrentUserProfile().FirstName);
                // The user's token is used as it is, with no token request before the profile
                // call.
                Assert.Equal(new[] { "/portal/api/Service/GetCurrentUserProfile Bearer U9" }, seen);
            }
        }
    }
}

namespace Program.Tests
{
    using Galvitia.Service.Helper;

    public class LocalizationHelperTests
    {
        [Fact]
        public void LanguageFiles_BesideTheAssembly_TranslateWithTitlesAndArgument_FallBackToEnglish()
        {
            var folder = Path.Combine(SystemResourceService.GetAssemblyDirectory(), "Localization");
            Directory.CreateDirectory(folder);
            var files = new[] { Path.Combine(folder, "gs3test-en.json"), Path.Combine(folder, "gs3test-de.json"), Path.Combine(folder, "gs3test-bad.json") };
            File.WriteAllText(files[0], "{\"Language\":\"en-US\",\"Name\":\"English\",\"Flag\":\"us\",\"Translations\":{\"Welcome\":\"Welcome to {ProductTitle}, {0}\"}}");
            File.WriteAllText(files[1], "{\"Language\":\"de-DE\",\"Name\":\"Deutsch\",\"Flag\":\"de\",\"Translations\":{\"Welcome\":\"Willkommen bei {ProductTitle}, {0}\"}}");
            File.WriteAllText(files[2], "{\"Language\":\"xx\",\"Translations\":{}}");
            // The private static cache is cleared so that Initialize reloads from disk; finally
            // clears it again for later tests.
            var cache = typeof(LocalizationHelper).GetField("_localizations", BindingFlags.NonPublic | BindingFlags.Static);
            var language = LocalizationHelper.CurrentLanguage;
            try
            {
                cache.SetValue(null, null);
                // The prefix selects only these test files, and "Galvitia" replaces
                // {ProductTitle}.
                LocalizationHelper.Initialize("gs3test-", "Galvitia", "Galvitia Mobile");

                // The file with no name, flag or translations is left out of the list.
                Assert.Equal(new[] { "de-DE", "en-US" }, LocalizationHelper.Localizations.Select(l => l.Key).OrderBy(k => k));
                // "de" matches "de-DE" by its language part.
                LocalizationHelper.CurrentLanguage = "de";
                Assert.Equal("Willkommen bei Galvitia, Ann", LocalizationHelper.GetLocalization("Welcome", "Ann"));
                // A missing key returns this marker text, not the key.
                Assert.Equal("**Not translated**", LocalizationHelper.GetLocalization("Missing"));
                LocalizationHelper.CurrentLanguage = "fr-FR";
                // A language with no file falls back to en-US.
                Assert.Equal("en-US", LocalizationHelper.GetLocalizationState().Key);
            }
            finally
            {
                LocalizationHelper.CurrentLanguage = language;
                cache.SetValue(null, null);
                foreach (var file in files) File.Delete(file);
            }
        }
    }
}
