using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CoreLibraries.Extensions;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Sets up a ViewModel with support for property change notification, dependent events and methods and thread safety. You can inherit from this class to create your own ViewModel.<para>
    /// Dependent properties (via DependsOnProperty attribute) automatically invoke the OnPropertyChanged event, etc.</para>
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        /// <summary>
        /// Internal dispatcher used by RunInContext and RunInContextAsync, etc.
        /// Can be manually replaced if you need to (e.g. in unit tests).
        /// </summary>
        protected Dispatcher _Context;
        /// <summary>
        /// Internal dictionary storing all dependent methods, separated by the property name
        /// </summary>
        private readonly Dictionary<string, List<MethodInfo>> dependentMethods = new Dictionary<string, List<MethodInfo>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Internal dictionary for all dependent commands
        /// </summary>
        private readonly Dictionary<string, List<PropertyInfo>> dependentCommands = new Dictionary<string, List<PropertyInfo>>(StringComparer.OrdinalIgnoreCase);
        

        public ViewModelBase() : base()
        {
            // Captures the dispatcher of the creating thread, so a view model built off the UI
            // thread later runs its RunInContext work on that thread.
            _Context = Dispatcher.CurrentDispatcher;

            // Registration scans the whole type chain by reflection on every construction.
            RegisterDependentMethods();
            RegisterDependentEvents();
            RegisterDependentCommands();
        }

        /// <summary>
        /// Invokes the property-changed event and invoke all dependent methods and
        /// raises the property changed event and command changed events (CanExecute) for all dependent commands.
        /// </summary>
        /// <param name="propertyName">Name of the changed property. Uses the CallerMemberName attribute if not changed</param>
        public override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            // While _StopPropertyChange is set, the notice is still raised but dependent methods
            // and command checks are skipped.
            if (!_StopPropertyChange)
            {
                // Lookups ignore case, so "Name" and "name" reach the same dependents.
                if (dependentMethods.TryGetValue(propertyName, out var methods) && methods != null)
                {
                    foreach (var m in methods)
                    {
                        // Dependent methods run in order of registration, and may raise further
                        // changes that run their own dependents.
                        m.Invoke(this, null);
                    }
                }

                if (dependentCommands.TryGetValue(propertyName, out var cmds) && cmds != null)
                {
                    foreach (var c in cmds)
                    {
                        // A command property that is null or not an ICanExecuteCommand is skipped.
                        var cmd = c.GetValue(this) as ICanExecuteCommand;
                        cmd?.RaiseCanExecuteChanged();
                    }
                }
            }
        }

        #region Dependent methods
        /// <summary>
        /// Registers all methods marked as dependent (via the attribute)
        /// </summary>
        private void RegisterDependentMethods()
        {
            var t = GetType();
            while (t != null)
            {
                // Only parameterless methods qualify, since they are invoked with no arguments.
                var methods = t.GetMethods(SearchBindingFlags).Where(x => x.GetParameters().Length == 0);
                foreach (var method in methods)
                {
                    // Attributes with Order 0 or less sort last; ordering only applies within one
                    // method's attributes, not across methods.
                    foreach (var attr in method.GetCustomAttributes(typeof(DependsOnPropertyAttribute), false).OfType<DependsOnPropertyAttribute>().OrderBy(attr => attr.Order > 0 ? attr.Order : int.MaxValue))
                    {
                        dependentMethods.GetOrAdd(attr.DependsOn, k => new List<MethodInfo>()).Add(method);
                    }
                }
                // Attributes are read with inherit false and each base type is visited, so
                // inherited members are found through the loop.
                t = t.BaseType;
            }
        }

        /// <summary>
        /// Creates event binding to method for all dependent methods (for VM->VM communication or for local VM events).
        /// </summary>
        private void RegisterDependentEvents()
        {
            var t = GetType();
            while (t != null)
            {
                foreach (var method in t.GetMethods(SearchBindingFlags))
                {
                    foreach (var attr in method.GetCustomAttributes(typeof(DependsOnEventAttribute), false).OfType<DependsOnEventAttribute>().OrderBy(attr => attr.Order > 0 ? attr.Order : int.MaxValue))
                    {
                        // The event must be declared on the same type as the method; if it is
                        // missing, ei is null and the next call throws.
                        var ei = t.GetEvent(attr.DependsOn, SearchBindingFlags);
                        var parameters = new List<object>();
                        foreach (var p in method.GetParameters())
                        {
                            // Parameters get their optional default, or the type's default value;
                            // arguments are fixed once here, not taken from the event.
                            if (p.IsOptional && p.DefaultValue != null) parameters.Add(p.DefaultValue);
                            else parameters.Add(Common.Converter.GetDefault(p.ParameterType));
                        }
                        var args = parameters.Count > 0 ? parameters.ToArray() : null;
                        // The handler ignores the event's own arguments.
                        var handler = ei.CreateHandler(() => method.Invoke(this, args));
                        ei.AddEventHandler(this, handler);
                    }
                }
                var properties = t.GetProperties(SearchBindingFlags);
                foreach (var property in properties)
                {
                    foreach (var attr in property.GetCustomAttributes(typeof(DependsOnEventAttribute), false).OfType<DependsOnEventAttribute>().OrderBy(attr => attr.Order > 0 ? attr.Order : int.MaxValue))
                    {
                        var ei = t.GetEvent(attr.DependsOn, SearchBindingFlags);
                        // A property tagged with an event raises its own change notice whenever
                        // that event fires.
                        var handler = ei.CreateHandler(() => OnPropertyChanged(property.Name));
                        ei.AddEventHandler(this, handler);
                    }
                }
                t = t.BaseType;
            }
        }

        /// <summary>
        /// Register all dependent commands for command handling (CanExecute property changes)
        /// </summary>
        private void RegisterDependentCommands()
        {
            var t = GetType();
            while (t != null)
            {
                var properties = t.GetProperties(SearchBindingFlags);
                foreach (var property in properties)
                {
                    // Only properties typed as ICanExecuteCommand are registered; other properties
                    // with the attribute are ignored.
                    if (typeof(ICanExecuteCommand).IsAssignableFrom(property.PropertyType))
                    {
                        foreach (var attr in property.GetCustomAttributes(typeof(CanExecuteDependsOnPropertyAttribute), false).OfType<CanExecuteDependsOnPropertyAttribute>().OrderBy(attr => attr.Order > 0 ? attr.Order : int.MaxValue))
                        {
                            dependentCommands.GetOrAdd(attr.DependsOn, k => new List<PropertyInfo>()).Add(property);
                        }
                    }
                }
                t = t.BaseType;
            }
        }
        #endregion

        #region RunInContext
        /// <summary>
        /// Allows to run code in the creation context of this ViewModel (most of the time the UI, requires at least one window initialized).
        /// </summary>
        /// <param name="action">Action to invoke in the context of the dispatcher DispatcherPriority to use for invoking the action</param>
        /// <param name="priority">Priority to use for invoking, default is Normal</param>
        /// <param name="token">CancellationToken used to cancel the action</param>
        /// <returns>Task to await completion</returns>
        public async Task RunInContextAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal, CancellationToken token = default)
        {
            // With no dispatcher the action is silently skipped.
            if (_Context == null) return;
            Exception error = null;
            var op = _Context.InvokeAsync(() =>
            {
                try
                {
                    // Cancellation is only checked before the action starts; a running action is
                    // not stopped.
                    token.ThrowIfCancellationRequested();
                    action.Invoke();
                }
                catch (Exception e)
                {
                    // The exception is captured and rethrown after awaiting so the caller sees it,
                    // not the dispatcher; rethrowing this way resets its stack trace.
                    error = e;
                }
            }, priority);

            await op.Task;
            if (error != null) throw error;
        }

        /// <summary>
        /// Allows to run code in the creation context of this ViewModel (most of the time the UI, requires at least one window initialized).
        /// </summary>
        /// <param name="func">Function to invoke, which itself could be awaited</param>
        /// <param name="priority">Priority to use for invoking, default is Normal</param>
        /// <param name="token">CancellationToken used to cancel the action</param>
        /// <returns>Task to await completion</returns>
        public async Task RunInContextAsync(Func<Task> func, DispatcherPriority priority = DispatcherPriority.Normal, CancellationToken token = default)
        {
            if (_Context == null) return;
            // The result carries an exception or null, so the task itself always completes
            // normally and rethrowing happens below.
            var tcs = new TaskCompletionSource<Exception>();
            var op = _Context.InvokeAsync(async () =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Awaiting here waits for the whole async function, not just its first
                    // synchronous part.
                    await func.Invoke();
                    tcs.TrySetResult(null);
                }
                catch (Exception e)
                {
                    tcs.TrySetResult(e);
                }
            }, priority);

            // On cancellation, a queued operation is aborted and the caller gets
            // OperationCanceledException at once, even if the function keeps running on the
            // dispatcher.
            using (var cancelRegistration = token.Register(() =>
            {
                op.Abort();
                tcs.TrySetResult(new OperationCanceledException());
            }))
            {
                Exception ex = await tcs.Task;
                if (ex != null) throw ex;
            }
        }

        /// <summary>
        /// Allows to run code in the creation context of this ViewModel (most of the time the UI, requires at least one window initialized).
        /// </summary>
        /// <param name="action">Action to invoke in the context of the dispatcher DispatcherPriority to use for invoking the action</param>
        /// <param name="priority">Priority to use for invoking, default is Normal</param>
        public void RunInContext(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            // This blocks until the action has finished; unlike the async versions, a null
            // _Context throws here.
            _Context.Invoke(() => action.Invoke(), priority);
        }
        #endregion
    }
}
