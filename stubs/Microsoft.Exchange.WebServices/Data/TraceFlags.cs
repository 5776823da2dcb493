// Stands in for Microsoft.Exchange.WebServices.Data.TraceFlags of the EWS Managed API (not served): only the members the room app calls.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    [Flags]
    public enum TraceFlags : long
    {
        All = long.MaxValue
    }
}
