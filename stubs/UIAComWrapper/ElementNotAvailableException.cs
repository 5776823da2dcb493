// Stand-in for UIAComWrapper's ElementNotAvailableException: the element is gone (UIA_E_ELEMENTNOTAVAILABLE).
using System;

namespace UIAComWrapper
{
    public class ElementNotAvailableException : Exception
    {
        public ElementNotAvailableException(Exception innerException)
            : base("The element is not available.", innerException)
        {
        }
    }
}
