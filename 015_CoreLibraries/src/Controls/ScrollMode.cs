using System;

namespace CoreLibraries.Controls
{
    [Flags]
    public enum ScrollMode
    {
        Auto = 0,
        Horizontal = 1,
        Vertical = 2
    }
}
