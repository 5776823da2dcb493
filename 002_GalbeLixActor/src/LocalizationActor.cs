/*
 * Holds the list of available localization languages as a behavior stream: it starts as an empty
 * sequence and LoadLocalization replaces it with LocalizationHelper.Localizations.
 */
using Newtonsoft.Json;
using Galvitia.Service.Data;
using Galvitia.Service.Helper;
using Galvitia.Service.Interface;
using Galvitia.State;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using GalbeLix.Actor.Interface;
using GalbeLix.Service;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;

namespace GalbeLix.Actor
{
    public class LocalizationActor : ILocalizationCommandHandler
    {
        public static IEnumerable<LocalizationLanguageState> DefaultLocalizationValue = Enumerable.Empty<LocalizationLanguageState>();
        public IBehavior<IEnumerable<LocalizationLanguageState>> LocalizationStream => Behavior.ToBehavior(_localizationStream, DefaultLocalizationValue);

        private readonly BehaviorSubject<IEnumerable<LocalizationLanguageState>> _localizationStream = new BehaviorSubject<IEnumerable<LocalizationLanguageState>>(DefaultLocalizationValue);

        public void LoadLocalization ()
        {
            // The helper's sequence is published as is; each call pushes it again to all current
            // subscribers.
            _localizationStream.OnNext(LocalizationHelper.Localizations);
        }
    }
}
