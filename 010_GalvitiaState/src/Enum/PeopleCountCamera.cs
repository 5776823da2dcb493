/*
 * People-counting cameras. Description holds the display name, which is empty for Unknown, and
 * each short alias shares its model's value.
 */
using System.ComponentModel;

namespace Galvitia.State.Enum
{
    public enum PeopleCountCamera
    {
        [Description("")]
        Unknown,
        [Description("Jabra PanaCast")]
        JabraPanaCast,
        [Description("Huddly IQ")]
        HuddlyIQ,
        None = Unknown,
        Jabra = JabraPanaCast,
        Huddly = HuddlyIQ
    }
}
