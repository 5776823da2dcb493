/*
 * Declares selecting a conference system type, clearing all selections, reading the selected type
 * with an optional argument that defaults to Undefined, and listing conference applications.
 */
using Galvitia.State;
using Galvitia.State.Enum;
using System.Collections.Generic;
using GalbeLix.State;

namespace GalbeLix.Actor.Interface
{
    public interface IConferenceManagerCommandHandler
    {
        void SetSelected(ConferenceSystemType type);
        void UnselectAll();
        ConferenceSystemType GetSelected(ConferenceSystemType selectedVc = ConferenceSystemType.Undefined);
        IEnumerable<ConferenceApplicationState> GetApplications();
    }
}
