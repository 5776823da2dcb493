using System;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Defines an interface for notifications which may belong to some sort of grouping
    /// </summary>
    public interface IGroupId
    {
        /// <summary>
        /// Notifications with the same id belong to one group.
        /// </summary>
        Guid GroupId { get; set; }
    }
}
