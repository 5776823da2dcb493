/*
 * Pairs the open PopupEnum value with an optional parameter object.
 */
using GalbeLix.State.Enum;

namespace GalbeLix.State.SubState
{
    public class PopupState
    {
        public PopupEnum StateValue { get; }

        public object StateParam { get; }

        public PopupState(PopupEnum stateValue, object stateParam)
        {
            StateValue = stateValue;
            StateParam = stateParam;
        }

        /// <summary>
        /// A null stateParam keeps the old one, so switching popups carries the previous parameter
        /// unless a new one is given.
        /// </summary>
        public PopupState With(PopupEnum? stateValue = null, object stateParam = null)
        {
            return new PopupState(
                stateValue ?? StateValue,
                stateParam ?? StateParam);
        }
    }
}
