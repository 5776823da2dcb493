/*
 * Exercises CoreLibraries helpers through small private types declared inside the class: dependent
 * property notification, group-scoped shared properties, the whiteboard messenger, relay commands,
 * point rotation, file helpers, the language dictionary and the service locator. Each test builds
 * its own objects. The Default messenger, the working folder, temp folders and the process
 * cultures outlive a test, so the tests that touch them undo their changes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CoreLibraries.Common;
using CoreLibraries.Extensions;
using CoreLibraries.MVVM;
using Xunit;

namespace Program.Tests
{
    public class CoreLibrariesTests
    {
        /// <summary>
        /// Greeting depends on First and GreetingLength on Greeting, so one change to First has to
        /// travel a two-step DependsOnProperty chain.
        /// </summary>
        private class Person : ObservableObject
        {
            private string first;

            public string First { get => first; set => SetProperty(ref first, value); }

            [DependsOnProperty(nameof(First))]
            public string Greeting => "Hello " + First;

            [DependsOnProperty(nameof(Greeting))]
            public int GreetingLength => Greeting.Length;
        }

        /// <summary>
        /// First is set twice to the same value, yet the expected list holds a single First,
        /// Greeting, GreetingLength run: the repeated set must raise nothing, and dependents must
        /// follow their source in chain order.
        /// </summary>
        [Fact]
        public void DependsOnProperty_RaisesDependentsInChain()
        {
            var person = new Person();
            var raised = new List<string>();
            person.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            person.First = "Ann";
            person.First = "Ann";

            Assert.Equal(new[] { "First", "Greeting", "GreetingLength" }, raised);
        }

        /// <summary>
        /// IGroupId scopes SharedProperty values, so RoomSubject should travel only between Rooms
        /// with the same GroupId.
        /// </summary>
        private class Room : ObservableObject, IGroupId
        {
            private Guid groupId;
            private string roomSubject;

            public Guid GroupId { get => groupId; set => SetProperty(ref groupId, value); }

            [SharedProperty]
            public string RoomSubject { get => roomSubject; set => SetProperty(ref roomSubject, value); }
        }

        /// <summary>
        /// Declares no GroupId and marks RoomSubject as Write only; the test uses it to check that
        /// a same-named property is not filled from another object's change.
        /// </summary>
        private class RoomDisplay : ObservableObject
        {
            [SharedProperty(Mode = SharedMode.Write)]
            public string RoomSubject { get; set; }

            [SharedProperty(Mode = SharedMode.Read)]
            public string RoomTitle { get; set; }
        }

        /// <summary>
        /// first and second share a group and other does not. After first's RoomSubject is set,
        /// second must hold it, while other and the write-only display must stay null.
        /// </summary>
        [Fact]
        public void SharedProperty_SyncsThroughMessenger_OnlyWithinTheGroup()
        {
            var group = Guid.NewGuid();
            var first = new Room { GroupId = group };
            var second = new Room { GroupId = group };
            var other = new Room { GroupId = Guid.NewGuid() };
            var writeOnly = new RoomDisplay();

            first.RoomSubject = "Budget";

            Assert.Equal("Budget", second.RoomSubject);
            Assert.Null(other.RoomSubject);
            Assert.Null(writeOnly.RoomSubject);
        }

        [Fact]
        public void Messenger_CallsACallbackThatReturnsAValue()
        {
            var owner = new object();
            string received = null;
            // The callback is a Func returning bool, so the test shows that Notify also reaches
            // delegates with a return value. The key is used only here, so no other registration
            // receives the value.
            WhiteboardBase.Messenger.Default.RegisterAction(owner, "CoreLibrariesTests.ValueCallback", (Func<string, bool>)(value => { received = value; return true; }));
            try
            {
                WhiteboardBase.Messenger.Default.Notify("CoreLibrariesTests.ValueCallback", "Budget");
                Assert.Equal("Budget", received);
            }
            finally
            {
                // Unregistering by owner in finally keeps the Default messenger from holding this
                // closure for later tests, even when the assertion fails.
                WhiteboardBase.Messenger.Default.UnregisterAction(owner);
            }
        }

        /// <summary>
        /// Counts RaiseCanExecuteChanged calls, so the test can see how often the view model
        /// requeried it.
        /// </summary>
        private class RaiseCounter : ICanExecuteCommand
        {
            public int Raised { get; private set; }

            public void RaiseCanExecuteChanged() => Raised++;
        }

        private class Editor : ViewModelBase
        {
            private string text;

            public Editor()
            {
                // The predicate reads Text, so Save can run only once Text is neither null nor
                // empty.
                Save = new RelayCommand(_ => { }, _ => !string.IsNullOrEmpty(Text));
            }

            public string Text { get => text; set => SetProperty(ref text, value); }

            public RelayCommand Save { get; }

            /// <summary>
            /// Marked to be requeried when Text changes. The counter records each requery.
            /// </summary>
            [CanExecuteDependsOnProperty(nameof(Text))]
            public RaiseCounter SaveState { get; } = new RaiseCounter();
        }

        /// <summary>
        /// Before Text is set the predicate gives false. After one change to "draft" it gives true,
        /// and the counter shows exactly one requery.
        /// </summary>
        [Fact]
        public void RelayCommand_CanExecuteFollowsPredicate_AndIsRequeriedWhenDependedPropertyChanges()
        {
            var editor = new Editor();

            Assert.False(editor.Save.CanExecute(null));
            editor.Text = "draft";

            Assert.True(editor.Save.CanExecute(null));
            Assert.Equal(1, editor.SaveState.Raised);
        }

        [Fact]
        public void RotatePoint_KeepsFractionalCoordinates()
        {
            // A zero angle around the origin must leave the point unchanged. Comparing 1.4 and 2.6
            // to nine decimals catches any rounding of the coordinates to whole numbers.
            var rotated = new Point(1.4, 2.6).RotatePoint(new Point(0, 0), 0);

            Assert.Equal(1.4, rotated.X, 9);
            Assert.Equal(2.6, rotated.Y, 9);
        }

        [Fact]
        public void FileUtils_WritesABareFileName_AndLeavesAFolderCopiedOntoItselfAlone()
        {
            // Random names keep this test's file and folder apart from other runs and leftovers.
            var name = "CoreLibrariesTests." + Guid.NewGuid().ToString("N") + ".txt";
            var folder = Path.Combine(Path.GetTempPath(), "CoreLibrariesTests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");
            try
            {
                // A name without a folder is written to the working folder.
                FileUtils.WriteAllText(name, "text");
                Assert.Equal("text", File.ReadAllText(name));

                // Copying a folder onto itself is expected to report false and leave notes.txt
                // holding "kept".
                Assert.False(FileUtils.TryCopy(folder, folder));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "notes.txt")));
            }
            finally
            {
                // name is relative, so it is deleted from the working folder, where it was
                // written.
                File.Delete(name);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>A culture whose language file search waits until the test lets it go on.</summary>
        private class HeldCulture : CultureInfo
        {
            public HeldCulture(string name) : base(name) { }

            public ManualResetEventSlim Released { get; } = new ManualResetEventSlim();

            public override string TwoLetterISOLanguageName
            {
                // Blocks any thread that reads the two-letter name until Released is set. This
                // stops the en-US load partway through its file search.
                get { Released.Wait(); return base.TwoLetterISOLanguageName; }
            }
        }

        [Fact]
        public async Task LanguageDictionary_SwitchedBackBeforeTheOtherLoadEnds_KeepsTheCultureAskedForLast()
        {
            // An empty folder: each load searches it for the full tag, then for the two-letter name.
            var folder = Path.Combine(Path.GetTempPath(), "CoreLibrariesTests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var american = new HeldCulture("en-US");
            // The dictionary sets the process cultures: later tests get them back.
            var cultures = new[] { CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture };
            try
            {
                var texts = new LanguageDictionary();
                // The folder holds no language file, yet initialization is still expected to
                // succeed.
                Assert.True(await texts.TryInitializeAsync(new CultureInfo("en-GB"), folder, "{0}.json"));
                var changed = new TaskCompletionSource<bool>();
                texts.CultureChanged += (s, e) => changed.TrySetResult(true);

                // The held en-US load starts and stops in its search. The switch back to en-GB
                // comes before that load is released, so the dictionary must end on en-GB, the
                // culture asked for last, even though the en-US load finishes afterward.
                texts.CurrentCulture = american;
                texts.CurrentCulture = new CultureInfo("en-GB");
                american.Released.Set();

                // Waits up to 5 s for a CultureChanged event. The extra 300 ms lets the released
                // en-US load finish, so a late overwrite would show in the next assertion.
                Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(TimeSpan.FromSeconds(5))));
                await Task.Delay(300);
                Assert.Equal("en-GB", texts.CurrentCulture.Name);
            }
            finally
            {
                // Setting it again in finally releases a blocked load thread if an assertion
                // failed before the first Set.
                american.Released.Set();
                CultureInfo.CurrentCulture = cultures[0];
                CultureInfo.CurrentUICulture = cultures[1];
                CultureInfo.DefaultThreadCurrentCulture = cultures[2];
                CultureInfo.DefaultThreadCurrentUICulture = cultures[3];
                Directory.Delete(folder, true);
            }
        }

        private interface IClock { }

        /// <summary>
        /// The parameterless constructor serves type registration. The string constructor receives
        /// the arguments of a keyed registration.
        /// </summary>
        private class Clock : IClock { public Clock() { } public Clock(string zone) { Zone = zone; } public string Zone { get; } }

        [Fact]
        public void ServiceLocator_ResolvesTypesAnewAndInstancesAsRegistered_ByTypeOrKey()
        {
            var locator = new ServiceLocator();
            locator.Register<IClock>(typeof(Clock));
            // A type registration must produce a new Clock on each Resolve.
            Assert.NotSame(locator.Resolve<IClock>(), locator.Resolve<IClock>());

            var shared = new Clock();
            // With overwrite false, the instance does not replace the existing type registration,
            // so Resolve still gives fresh Clocks rather than shared.
            locator.Register<IClock>(shared, overwrite: false);
            Assert.IsType<Clock>(locator.Resolve<IClock>());
            Assert.NotSame(shared, locator.Resolve<IClock>());
            // Without the flag, the instance replaces the registration and is returned every time.
            locator.Register<IClock>(shared);
            Assert.Same(shared, locator.Resolve<IClock>());

            // The stored argument "UTC" must reach the Clock(string) constructor when the key is
            // resolved.
            locator.RegisterKey("utc", typeof(Clock), new object[] { "UTC" });
            Assert.Equal("UTC", locator.ResolveKey<Clock>("utc").Zone);
            // An unknown key resolves to null, and so does a type after Unregister.
            Assert.Null(locator.ResolveKey<Clock>("missing"));
            locator.Unregister<IClock>();
            Assert.Null(locator.Resolve<IClock>());
        }
    }
}
