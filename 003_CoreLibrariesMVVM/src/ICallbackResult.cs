using System;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Defines an interface for an result which can invoke a callback
    /// </summary>
    public interface ICallbackResult
    {
        /// <summary>
        /// Called with the result object when the result is delivered.
        /// </summary>
        Action<object> Callback { get; set; }
    }
}
