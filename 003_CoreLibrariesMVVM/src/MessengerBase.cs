/*
 * Routes named messages to registered callbacks, holding each subscriber target only through a
 * weak reference. Registration stores a WeakAction under the message name in MessageToActionsMap.
 * Notify and NotifyAsync ask the map for a snapshot of live callbacks rebuilt as typed delegates,
 * pad or trim the caller's arguments to each callback's parameter count, and invoke them in
 * registration order. Entries whose target has been collected are pruned while the snapshot is
 * taken, and a message name is dropped once its list empties. Access to the map is serialized by
 * locking the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CoreLibraries.MVVM
{
    public abstract class MessengerBase
    {
        /// <summary>
        /// Single store shared by every register, unregister and notify call on this instance.
        /// </summary>
        readonly MessageToActionsMap _messageToActionsMap = new MessageToActionsMap();

        /// <summary>
        /// Registers the action (callback).
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="callback">The callback.</param>
        public void RegisterAction(string message, Delegate callback)
        {
            // The delegate's own Target becomes the liveness target, so a static method (null
            // Target) fails the null check in AddAction; use the overload with an explicit target
            // for those.
            _messageToActionsMap.AddAction(message, callback.Target, callback);
        }
        /// <summary>
        /// Registers the action (callback).
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="message">The message.</param>
        /// <param name="callback">The callback.</param>
        public void RegisterAction(object target, string message, Delegate callback)
        {
            _messageToActionsMap.AddAction(message, target, callback);
        }

        /// <summary>
        /// Unregisters the action (callback).
        /// </summary>
        /// <param name="target">The target.</param>
        public void UnregisterAction(object target)
        {
            // Removes the target's entries under every message; lists left empty stay until the
            // next lookup of that message removes them.
            _messageToActionsMap.RemoveAction(target);
        }
        /// <summary>
        /// Unregisters the action (callback).
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="message">The message.</param>
        public void UnregisterAction(object target, string message)
        {
            _messageToActionsMap.RemoveAction(message, target);
        }
        /// <summary>
        /// Unregisters the action (callback).
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="callback">The callback.</param>
        public void UnregisterAction(string message, Delegate callback)
        {
            // Matching is by target and method, so any entry registered for this target with the
            // same method is removed, not just this delegate instance.
            _messageToActionsMap.RemoveAction(message, callback.Target, callback);
        }
        /// <summary>
        /// Unregisters the action (callback).
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="message">The message.</param>
        /// <param name="callback">The callback.</param>
        public void UnregisterAction(object target, string message, Delegate callback)
        {
            _messageToActionsMap.RemoveAction(message, target, callback);
        }

        /// <summary>
        ///   Notifies the listeners of a given message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="parameters">The callback parameter.</param>
        public void Notify(string message, params object[] parameters)
        {
            // Task-returning callbacks are waited on synchronously one after another.
            // DynamicInvoke wraps a callback's exception in TargetInvocationException and Wait
            // wraps a task fault in AggregateException; either one stops the remaining callbacks.
            var actions = GetMessageActions(message, parameters);

            foreach (var action in actions)
            {
                if (action.Item3)
                {
                    Task? task = (Task?)action.Item1.DynamicInvoke(action.Item2);
                    task?.Wait();
                }
                else
                {
                    action.Item1.DynamicInvoke(action.Item2);
                }
            }
        }
        public async Task NotifyAsync(string message, params object[] parameters)
        {
            var actions = GetMessageActions(message, parameters);

            foreach (var action in actions)
            {
                if (action.Item3)
                {
                    // A null result from a task-returning callback is skipped rather than awaited.
                    Task? task = (Task?)action.Item1.DynamicInvoke(action.Item2);
                    if (task != null)
                    {
                        // ConfigureAwait(false) means callbacks after the first awaited task may
                        // run on a thread-pool thread rather than the caller's context; they still
                        // run strictly in sequence.
                        await task.ConfigureAwait(false);
                    }
                }
                else
                {
                    action.Item1.DynamicInvoke(action.Item2);
                }
            }
        }

        /// <summary>
        /// Because this is an iterator, the message check and the snapshot from the map run on the
        /// first MoveNext inside the caller's foreach, not at the call itself.
        /// </summary>
        private IEnumerable<Tuple<Delegate, object?[]?, bool>> GetMessageActions(string message, params object[] parameters)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentException("'message' cannot be null or empty.");
            }
            List<MessageToActionsMap.MessageAction>? messageActions = _messageToActionsMap.GetMessageActions(message);

            if (messageActions != null)
            {
                for (int i = 0; i < messageActions.Count; i++)
                {
                    Delegate action = messageActions[i].Delegate;
                    Type[] parameterTypes = messageActions[i].ParameterTypes;
                    object[]? parametersForCallback = null;

                    if (parameterTypes != null)
                    {
                        // Arguments are copied per callback and resized to its parameter count:
                        // surplus values are dropped and missing ones become null. For a callback
                        // (string, int, object) and Notify("m", "x"), the array becomes ["x",
                        // null, null]; a null params array starts from an empty one.
                        parametersForCallback = (parameters == null) ? new object[0] : (object[])parameters.Clone();

                        Array.Resize(ref parametersForCallback, parameterTypes.Length);
                    }
                    yield return new Tuple<Delegate, object[], bool>(action, parametersForCallback, messageActions[i].IsTask);
                }
            }
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }

        /// <summary>
        /// Clears all messages
        /// </summary>
        public void Clear()
        {
            // Drops every message and registration at once; objects must register again to receive
            // anything.
            _messageToActionsMap.Clear();
        }
        /// <summary>
        /// Class that contains methods that action all messages
        /// </summary>
        protected MessengerBase() { }

        /// <summary>
        /// Maps each message name to its list of weak registrations; every member locks the
        /// dictionary, so callers on different threads see each add, remove and lookup as a whole
        /// step.
        /// </summary>
        private class MessageToActionsMap
        {
            readonly Dictionary<string, List<WeakAction>> map = new Dictionary<string, List<WeakAction>>();

            /// <summary>
            ///   Adds the action.
            /// </summary>
            /// <param name="message">The message.</param>
            /// <param name = "target">Object that is target for calling method, and for call only if is alive</param>
            /// <param name="callback">The callback.</param>
            internal void AddAction(string message, object target, Delegate callback)
            {
                if (message == null)
                    throw new ArgumentNullException("message");
                if (callback == null)
                    throw new ArgumentNullException("callback");
                if (target == null)
                    throw new ArgumentNullException("target");

                lock (map)
                {
                    if (!map.ContainsKey(message))
                        map[message] = new List<WeakAction>();

                    // Duplicates are not checked, so registering the same callback twice makes it
                    // run twice per notification.
                    map[message].Add(new WeakAction(target, callback));
                }
            }

            internal void Clear()
            {
                lock (map)
                    map.Clear();
            }

            internal void RemoveAction(string message, object target, Delegate callback)
            {
                if (message == null)
                    throw new ArgumentNullException("message");
                if (callback == null)
                    throw new ArgumentNullException("callback");
                if (target == null)
                    throw new ArgumentNullException("target");

                lock (map)
                {
                    // The key scan with break touches only the list stored under the exact
                    // ordinal, case-sensitive message key.
                    foreach (var key in map.Keys)
                    {
                        if (message == key)
                        {
                            // Equals(wa.Target, target) defers to the target's Equals override and
                            // never matches an entry whose subscriber was collected, since that
                            // entry's Target is null.
                            map[key]?.RemoveAll(wa => Equals(wa.Target, target) &&
                                                       wa.Method == callback.Method);
                            break;
                        }
                    }
                }
            }

            internal void RemoveAction(string message, object target)
            {
                if (message == null)
                    throw new ArgumentNullException("message");
                if (target == null)
                    throw new ArgumentNullException("target");

                lock (map)
                {
                    foreach (var key in map.Keys)
                    {
                        if (message == key)
                        {
                            map[key]?.RemoveAll(wa => Equals(wa.Target, target));
                            break;
                        }
                    }
                }
            }

            internal void RemoveAction(object target)
            {
                if (target == null)
                    throw new ArgumentNullException("target");

                lock (map)
                {
                    foreach (var value in map.Values)
                    {
                        value.RemoveAll(wa => Equals(wa.Target, target));
                    }
                }
            }

            /// <summary>
            /// Builds a fresh list of delegates for the message, so callbacks invoked from it can
            /// register or unregister without changing the list being run. Returns null when the
            /// message has no entry.
            /// </summary>
            internal List<MessageAction>? GetMessageActions(string message)
            {
                if (message == null)
                    throw new ArgumentNullException("message");

                List<MessageAction> actions;

                lock (map)
                {
                    if (!map.ContainsKey(message))
                        return null;

                    List<WeakAction> weekActions = map[message];
                    actions = new List<MessageAction>(weekActions.Count);

                    // Walking backwards lets dead entries be removed from weekActions in the same
                    // pass without skipping the next item; the result is therefore collected
                    // newest first and reversed below.
                    for (int i = weekActions.Count - 1; i > -1; i--)
                    {
                        var weakAction = weekActions[i];

                        if (weakAction == null) continue;

                        var action = weakAction.CreateAction();
                        // A null delegate means the target was collected or binding failed, and
                        // that registration is dropped for good.
                        if (action != null)
                            actions.Add(new MessageAction()
                            {
                                Delegate = action,
                                ParameterTypes = weakAction.ParameterTypes,
                                IsTask = weakAction.IsTask
                            });
                        else
                            weekActions.Remove(weakAction);
                    }

                    // Removing the emptied key makes later lookups return null instead of an empty
                    // list.
                    if (weekActions.Count == 0)
                        map.Remove(message);
                }

                // Restores registration order: entries added A, B, C are collected as C, B, A and
                // returned as A, B, C.
                actions.Reverse();
                return actions;
            }

            /// <summary>
            /// ParameterTypes drives argument resizing, and IsTask selects whether the invoker
            /// waits on the returned task.
            /// </summary>
            internal struct MessageAction
            {
                public Delegate Delegate;
                public Type[]? ParameterTypes;
                public bool IsTask;
            }
        }

        /// <summary>
        /// Stores a callback as its MethodInfo and instance plus a weak reference to the
        /// subscriber, and rebuilds a strongly typed delegate on each lookup.
        /// </summary>
        private class WeakAction
        {
            internal readonly Type[]? ParameterTypes;
            internal readonly Type DelegateType;
            internal readonly MethodInfo Method;
            internal readonly object? MethodTarget;
            /// <summary>
            /// Only this reference decides liveness; MethodTarget is used to bind the rebuilt
            /// delegate.
            /// </summary>
            internal readonly WeakReference Reference;
            internal readonly bool IsTask;

            internal WeakAction(object target, Delegate callback)
            {
                Reference = new WeakReference(target);
                MethodTarget = callback.Target;
                Method = callback.Method;

                // Never null: GetParameters returns an empty array for a parameterless method.
                ParameterTypes = callback.Method.GetParameters()
                                         .Select(item => item.ParameterType)
                                         .ToArray();

                // Void methods map to Action with one generic argument per parameter, for up to
                // nine parameters.
                if (Method.ReturnType == typeof(void))
                {
                    if (ParameterTypes == null || ParameterTypes.Length == 0)
                    {
                        DelegateType = typeof(Action);
                        return;
                    }

                    switch (ParameterTypes.Length)
                    {
                        case 1:
                            DelegateType = typeof(Action<>).MakeGenericType(ParameterTypes);
                            break;
                        case 2:
                            DelegateType = typeof(Action<,>).MakeGenericType(ParameterTypes);
                            break;
                        case 3:
                            DelegateType = typeof(Action<,,>).MakeGenericType(ParameterTypes);
                            break;
                        case 4:
                            DelegateType = typeof(Action<,,,>).MakeGenericType(ParameterTypes);
                            break;
                        case 5:
                            DelegateType = typeof(Action<,,,,>).MakeGenericType(ParameterTypes);
                            break;
                        case 6:
                            DelegateType = typeof(Action<,,,,,>).MakeGenericType(ParameterTypes);
                            break;
                        case 7:
                            DelegateType = typeof(Action<,,,,,,>).MakeGenericType(ParameterTypes);
                            break;
                        case 8:
                            DelegateType = typeof(Action<,,,,,,,>).MakeGenericType(ParameterTypes);
                            break;
                        case 9:
                            DelegateType = typeof(Action<,,,,,,,,>).MakeGenericType(ParameterTypes);
                            break;
                    }
                }
                else
                {
                    // Matched by full-name prefix, which covers Task and generic Task<T>.
                    IsTask = Method.ReturnType.FullName.StartsWith("System.Threading.Tasks.Task");
                    Type[] typeArguments = (Type[])ParameterTypes.Clone();
                    Array.Resize(ref typeArguments, typeArguments.Length + 1);
                    // A reference return type is bound as object, so a Func with an object result
                    // is used; a value return type is bound as itself.
                    typeArguments[typeArguments.Length - 1] = Method.ReturnType.IsValueType ? Method.ReturnType : typeof(object);

                    // The array holds the parameters plus the result, so lengths 1 to 9 mean 0 to
                    // 8 parameters. Example: Task<int> Load(string) gives [string, object] and
                    // Func<string, object>, while int Count(string) gives Func<string, int>.
                    switch (typeArguments.Length)
                    {
                        case 1:
                            DelegateType = typeof(Func<>).MakeGenericType(typeArguments);
                            break;
                        case 2:
                            DelegateType = typeof(Func<,>).MakeGenericType(typeArguments);
                            break;
                        case 3:
                            DelegateType = typeof(Func<,,>).MakeGenericType(typeArguments);
                            break;
                        case 4:
                            DelegateType = typeof(Func<,,,>).MakeGenericType(typeArguments);
                            break;
                        case 5:
                            DelegateType = typeof(Func<,,,,>).MakeGenericType(typeArguments);
                            break;
                        case 6:
                            DelegateType = typeof(Func<,,,,,>).MakeGenericType(typeArguments);
                            break;
                        case 7:
                            DelegateType = typeof(Func<,,,,,,>).MakeGenericType(typeArguments);
                            break;
                        case 8:
                            DelegateType = typeof(Func<,,,,,,,>).MakeGenericType(typeArguments);
                            break;
                        case 9:
                            DelegateType = typeof(Func<,,,,,,,,>).MakeGenericType(typeArguments);
                            break;

                    }
                }
            }

            internal Delegate? CreateAction()
            {
                if (!Reference.IsAlive)
                {
                    return null;
                }
                if (MethodTarget == null)
                {
                    // A null MethodTarget means a static method, which is bound without an
                    // instance; binding errors here are not caught.
                    return Delegate.CreateDelegate(DelegateType, Method);
                }
                // On a binding failure the message is written to the console and null is returned,
                // which makes GetMessageActions remove the registration.
                try
                {
                    return Delegate.CreateDelegate(DelegateType, MethodTarget, Method);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                return null;
            }

            /// <summary>
            /// Null once the subscriber has been collected, so unregister comparisons against it no
            /// longer match.
            /// </summary>
            internal object? Target
            {
                get
                {
                    if (Reference != null)
                    {
                        return Reference.Target;
                    }
                    return null;

                }
            }
        }

    }
}
