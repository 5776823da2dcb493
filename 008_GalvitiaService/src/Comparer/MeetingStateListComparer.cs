/*
 * Compares two lists of MeetingState as sets, matching items with MeetingStateComparer.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galvitia.State;

namespace Galvitia.Service.Comparer
{
    public class MeetingStateListComparer : IEqualityComparer<List<MeetingState>>
    {
        public bool Equals(List<MeetingState> x, List<MeetingState> y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;

            var meetingComparer = new MeetingStateComparer();

            // The lists are equal when neither has an item missing from the other. Order and
            // repeats do not count, so [A, B] and [B, A, A] are equal.
            var addedItems = (x as IEnumerable<MeetingState>).Except(y as IEnumerable<MeetingState>, meetingComparer).Any();
            var removedItems = (y as IEnumerable<MeetingState>).Except(x as IEnumerable<MeetingState>, meetingComparer).Any();

            return !addedItems && !removedItems;
        }

        public int GetHashCode(List<MeetingState> item)
        {
            if (item is null)
            {
                return 0;
            }

            var hashId = item.GetHashCode();

            return hashId;
        }
    }
}
