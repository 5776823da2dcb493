/*
 * Declares commands for managing a list of applications: adding one, removing one by Guid,
 * launching a browser or an application for a meeting id, editing through mutable states, and
 * moving an entry up or down by id.
 */
using GalbeLix.State;
using GalbeLix.State.Mutable;
using System;
using System.Collections.Generic;

namespace GalbeLix.Actor.Interface
{
    public interface IApplicationManagerCommandHandler
    {
        void AddApplication();
        void RemoveApplication(Guid id);

        void LaunchBrowser(string meetingId);
        void LaunchApplication(string meetingId, Guid id);

        void EditApplication(ApplicationMutableState mutable);
        void EditApplications(IEnumerable<ApplicationMutableState> mutables);
        void MoveApplicationUp(Guid id);
        void MoveApplicationDown(Guid id);
    }
}
