/*
 * Compares two MeetingState objects property by property through reflection, and treats
 * list-valued properties as sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Galvitia.State;

namespace Galvitia.Service.Comparer
{
    public class MeetingStateComparer : IEqualityComparer<MeetingState>
    {
        public bool Equals(MeetingState x, MeetingState y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;

            foreach (var propInfo in typeof(MeetingState).GetProperties())
            {
                var xValue = propInfo.GetValue(x, null);
                var yValue = propInfo.GetValue(y, null);

                // If one value is null and the other is not, they are unequal. If both are null,
                // the loop moves on to the next property.
                if ((xValue == null && yValue != null) || (xValue != null && yValue == null))
                {
                    return false;
                }

                // Lists are compared with Except in both directions, so order and repeats are
                // ignored: [a, b, a] equals [b, a]. Items are matched by their own Equals.
                if (xValue is IList && yValue is IList)
                {
                    var addedItems = (xValue as IEnumerable<object>).Except(yValue as IEnumerable<object>).Any();
                    var removedItems = (yValue as IEnumerable<object>).Except(xValue as IEnumerable<object>).Any();

                    if (addedItems || removedItems)
                    {
                        return false;
                    }
                }
                else if (xValue != null && yValue != null && !xValue.Equals(yValue))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The hash uses only Id, so states that differ in other properties can share a hash and
        /// Equals decides between them.
        /// </summary>
        public int GetHashCode(MeetingState item)
        {
            if (item is null)
            {
                return 0;
            }

            var hashId = item.Id.GetHashCode();

            return hashId;
        }
    }
}
