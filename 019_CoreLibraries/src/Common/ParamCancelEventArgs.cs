/*
 * Event arguments carrying one typed value plus a settable Cancel flag, which handlers can use to
 * ask the raising code to stop. The value is also exposed untyped through IParameter.
 */
using System;

namespace CoreLibraries.Common
{
    public delegate void ParamCancelEventHandler<T>(object sender, ParamCancelEventArgs<T> e);

    public class ParamCancelEventArgs<T> : EventArgs, IParameter
    {
        private readonly T _param;

        public ParamCancelEventArgs(T param)
        {
            _param = param;
        }

        public bool Cancel { get; set; }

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
