// Stand-in for UIAComWrapper's Automation: event subscriptions, handed on to the native CUIAutomation object.
using System;
using System.Collections.Generic;
using Interop.UIAutomationClient;

namespace UIAComWrapper
{
    public static class Automation
    {
        private static readonly Lazy<IUIAutomation> LazyUia = new Lazy<IUIAutomation>(() => new CUIAutomation());
        private static readonly List<Handler> Handlers = new List<Handler>();

        internal static IUIAutomation Uia => LazyUia.Value;

        public static void AddAutomationEventHandler(AutomationEvent eventId, AutomationElement element, global::Interop.UIAutomationClient.TreeScope scope, AutomationEventHandler eventHandler)
        {
            var handler = Remember(new Handler(eventHandler, eventId.Id));
            Uia.AddAutomationEventHandler(eventId.Id, element.Native, scope, null, handler);
        }

        public static void RemoveAutomationEventHandler(AutomationEvent eventId, AutomationElement element, AutomationEventHandler eventHandler)
        {
            foreach (var handler in Forget(eventHandler, eventId.Id))
            {
                Uia.RemoveAutomationEventHandler(eventId.Id, element.Native, handler);
            }
        }

        public static void AddStructureChangedEventHandler(AutomationElement element, global::Interop.UIAutomationClient.TreeScope scope, StructureChangedEventHandler eventHandler)
        {
            Uia.AddStructureChangedEventHandler(element.Native, scope, null, Remember(new Handler(eventHandler, 0)));
        }

        public static void AddAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            Uia.AddFocusChangedEventHandler(null, Remember(new Handler(eventHandler, 0)));
        }

        public static void RemoveAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            foreach (var handler in Forget(eventHandler, 0))
            {
                Uia.RemoveFocusChangedEventHandler(handler);
            }
        }

        private static Handler Remember(Handler handler)
        {
            lock (Handlers)
            {
                Handlers.Add(handler);
            }

            return handler;
        }

        private static List<Handler> Forget(Delegate eventHandler, int eventId)
        {
            lock (Handlers)
            {
                var found = Handlers.FindAll(h => h.EventId == eventId && Equals(h.Target, eventHandler));
                Handlers.RemoveAll(found.Contains);
                return found;
            }
        }

        /// <summary>
        /// The native callback object that raises the managed handler with the sender element.
        /// </summary>
        private sealed class Handler : IUIAutomationEventHandler, IUIAutomationStructureChangedEventHandler, IUIAutomationFocusChangedEventHandler
        {
            public Handler(Delegate target, int eventId)
            {
                Target = target;
                EventId = eventId;
            }

            public Delegate Target { get; }

            public int EventId { get; }

            public void HandleAutomationEvent(IUIAutomationElement sender, int eventId) =>
                ((AutomationEventHandler)Target)(AutomationElement.Wrap(sender), new AutomationEventArgs(new AutomationEvent(eventId)));

            public void HandleStructureChangedEvent(IUIAutomationElement sender, StructureChangeType changeType, int[] runtimeId) =>
                ((StructureChangedEventHandler)Target)(AutomationElement.Wrap(sender), new StructureChangedEventArgs(changeType, runtimeId));

            public void HandleFocusChangedEvent(IUIAutomationElement sender) =>
                ((AutomationFocusChangedEventHandler)Target)(AutomationElement.Wrap(sender), new AutomationFocusChangedEventArgs());
        }
    }
}
