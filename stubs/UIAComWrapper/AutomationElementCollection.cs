// Stand-in for UIAComWrapper's AutomationElementCollection: the elements FindAll returns.
using System.Collections;
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly IUIAutomationElementArray _native;

        internal AutomationElementCollection(IUIAutomationElementArray native)
        {
            _native = native;
        }

        /// <summary>
        /// Enumeration only here, while the library's collection also has Count and an indexer.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            var count = _native?.Length ?? 0;
            for (var i = 0; i < count; i++)
            {
                yield return AutomationElement.Wrap(_native.GetElement(i));
            }
        }
    }
}
