/*
 * Mirrors one conference system entry from its state stream and handles the user choosing it. On
 * SetSelected, the main command handler first prepares a participant search for the chosen type.
 * When that succeeds, the flow opens the second step if the entry is Allowed, or else picks the
 * join step. When it fails, the meeting of that type is joined directly.
 */
using System;
using System.Reactive.Linq;
using Galvitia.Service.Interface;
using Galvitia.State;
using Galvitia.State.Enum;
using Reactive.Bindings;

namespace GalbeLix.ViewModel.SubViewModel
{
  public class ConferenceSystemVM
  {
    public ReactiveProperty<ConferenceSystemType> Type { get; }
    public ReactiveProperty<string>               Name { get; }
    public ReactiveProperty<string>               Path { get; }
    /// <summary>
    /// Decides, after a successful search setup, between opening the second step and choosing join.
    /// </summary>
    public ReactiveProperty<bool>                 Allowed { get; }

    public ReactiveCommand<ConferenceSystemType> SetSelected { get; } = new ReactiveCommand<ConferenceSystemType>();

    public ConferenceSystemVM(
      IObservable<ConferenceApplicationState> conferenceStream,
      IMainCommandHandler                     mainCommandHandler)
    {
      Type = conferenceStream.Select(c => c.Type).ToReactiveProperty();
      Name = conferenceStream.Select(c => c.Name).ToReactiveProperty();
      Path = conferenceStream.Select(c => c.Path).ToReactiveProperty();
      Allowed = conferenceStream.Select(c => c.Allowed).ToReactiveProperty();
      SetSelected
        .Subscribe(type =>
                   {
                     // The returned flag picks the branch below. The type is the command's
                     // parameter, not the Type property.
                     bool canSearch = mainCommandHandler.SetupVideoConferenceSearchParticipants(type);
                     // The else branch only ever runs when canSearch is false, so its "search" step
                     // is never reached.
                     if (canSearch)
                     {
                       if (Allowed.Value)
                       {
                         mainCommandHandler.OpenVideoConferenceSecondStep();
                       }
                       else
                       {
                         mainCommandHandler.VideoConferencesSecondStepChosen("join");
                       }
                     }
                     else
                     {
                       if (canSearch)
                       {
                         mainCommandHandler.VideoConferencesSecondStepChosen("search");
                       }
                       else
                       {
                         // Reached when search setup reports false: the meeting of the chosen type
                         // is joined without a second step.
                         mainCommandHandler.StartJoinVideoMeeting(type);
                       }
                     }
                   });
    }
  }
}
