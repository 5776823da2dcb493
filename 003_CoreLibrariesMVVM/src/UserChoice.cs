/*
 * Notification carrying a result callback exposed two ways, untyped through ICallbackResult and
 * typed as Action<T?>; setting either view rewraps the delegate so both invoke the same handler.
 */
using System;

namespace CoreLibraries.MVVM
{
    public class UserChoice<T> : Notification, ICallbackResult
    {
        Action<object>? _ICallback;

        Action<T?>? _Callback;

        Action<object> ICallbackResult.Callback
        {
            get => _ICallback;
            set
            {
                    _ICallback = value;
                    _Callback = value == null ? null : o => value(o!);
            }
        }

        public Action<T?>? Callback
        {
        get => _Callback;
            // An argument that is not a T reaches the typed handler as default, e.g. 0 when T is
            // int.
            set { _Callback = value; _ICallback = value == null ? null : o => value(o is T t ? t : default); }
        }
    }
}
