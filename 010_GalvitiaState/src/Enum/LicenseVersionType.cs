/*
 * License status and license edition enums; NotFound shares 0 with Invalid, and Activated and
 * Premium share 2 with Active.
 */
using System;

namespace Galvitia.State.Enum
{
    public enum LicenseStatus
    {
        Invalid,
        Expired,
        Active,
        Warning,
        NotFound = Invalid,
        Activated = Active,
        Premium = Active
    }

    public enum LicenseVersionType
    {
        NONE,
        PERSONAL, 
        ROOM,
        CONNECTED
    }
}
