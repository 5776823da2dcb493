/*
 * Wraps a sequence of ApplicationState entries; With returns a new wrapper, keeping the current
 * sequence reference when given null.
 */
using System.Collections.Generic;

namespace GalbeLix.State.SubState
{
    public class ApplicationManagerState
    {
        public IEnumerable<ApplicationState> Applications { get; }

        public ApplicationManagerState(IEnumerable<ApplicationState> applications)
        {
            Applications = applications;
        }

        public ApplicationManagerState With(IEnumerable<ApplicationState> applications = null)
        {
            return new ApplicationManagerState(applications ?? Applications);
        }
    }
}
