/*
 * Event arguments carrying one read-only typed value set at construction, with a matching handler
 * delegate and untyped access through IParameter.
 */
using System;

namespace CoreLibraries.Common
{
    public delegate void ParamEventHandler<T>(object sender, ParamEventArgs<T> e);

    public class ParamEventArgs<T> : EventArgs, IParameter
    {
        private readonly T _param;

        public ParamEventArgs(T param)
        {
            _param = param;
        }

        public T Parameter
        {
            get { return _param; }
        }

        object IParameter.Parameter
        {
            get { return _param; }
        }
    }
}
