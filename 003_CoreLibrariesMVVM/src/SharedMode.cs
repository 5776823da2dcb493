using System;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Represents different options for mode the a shared notification
    /// </summary>
    [Flags]
    public enum SharedMode
    {
        /// <summary>
        /// Flags value; Read and Write can be combined as 3.
        /// </summary>
        None = 0,
        Read = 1,
        Write = 2
    }
}
