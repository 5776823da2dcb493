/*
 * Describes one conference application by type, list position, name and path, plus whether it is
 * allowed and selected. Only Allowed can be changed in place. Any other change goes through With,
 * which returns a new instance and leaves this one as it was.
 */
using System;
using Galvitia.State.Enum;

namespace Galvitia.State
{
    public class ConferenceApplicationState
    {
        public ConferenceSystemType Type { get; }
        public int OrderInList { get; }
        public string Name { get; }
        public string Path { get; }
        public bool Allowed { get; set; }
        public bool Selected { get; }

        public ConferenceApplicationState(
            ConferenceSystemType type,
            int orderInList,
            string name,
            string path,
            bool allowed = false,
            bool selected = false)
        {
            Type = type;
            OrderInList = orderInList;
            Name = name;
            Path = path;
            Allowed = allowed;
            Selected = selected;
        }

        public ConferenceApplicationState With(
            ConferenceSystemType? type = null,
            int? orderInList = null,
            string name = null,
            string path = null,
            bool? allowed = null,
            bool? selected = null)
        {
            // Each null argument keeps the current value; the flags take nullable parameters so
            // that false can be passed explicitly to clear Allowed or Selected.
            return new ConferenceApplicationState(
                type ?? Type,
                orderInList ?? OrderInList,
                name ?? Name,
                path ?? Path,
                allowed ?? Allowed,
                selected ?? Selected);
        }
    }
}
