// Stand-in for the NamedPipeWrapper library (not served): error event delegate.
using System;

namespace NamedPipeWrapper
{
    /// <summary>
    /// Handles an exception raised while reading from or writing to a pipe.
    /// </summary>
    public delegate void PipeExceptionEventHandler(Exception exception);
}
