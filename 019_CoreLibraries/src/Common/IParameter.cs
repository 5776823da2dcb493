/*
 * Exposes one untyped Parameter value, implemented by both generic event-argument classes.
 */
using System;

namespace CoreLibraries.Common
{
    public interface IParameter
    {
        Object Parameter { get; }
    }
}
