/*
 * Wraps a sequence of ConferenceApplicationState entries as an immutable record.
 */
using System.Collections.Generic;
using Galvitia.State;

namespace GalbeLix.State.SubState
{
    public class ConferenceSystemState
    {
        public IEnumerable<ConferenceApplicationState> Applications { get; }

        public ConferenceSystemState(IEnumerable<ConferenceApplicationState> applications)
        {
            Applications = applications;
        }

        /// <summary>
        /// Returns a new wrapper; a null argument keeps the same sequence reference, so both
        /// instances share it.
        /// </summary>
        public ConferenceSystemState With(IEnumerable<ConferenceApplicationState> applications = null)
        {
            return new ConferenceSystemState(applications ?? Applications);
        }
    }
}
