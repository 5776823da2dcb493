/*
 * Wraps an asynchronous delegate as an ICommand. Execute starts ExecuteAsync without awaiting it,
 * and CanExecute reports false while the delegate's task runs, so a second invocation in that
 * window does nothing. CanExecuteChanged listeners are notified when a run ends, and can
 * optionally also be hooked to CommandManager.RequerySuggested.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CoreLibraries.Extensions;

namespace CoreLibraries.MVVM
{
    public class AsyncRelayCommand : ICommand, ICanExecuteCommand
    {
        readonly Func<object, Task> _execute;
        readonly Func<object, bool> _canExecute;
        /// <summary>
        /// Set for the duration of the awaited delegate and cleared in finally, so a faulted or
        /// cancelled task still re-enables the command.
        /// </summary>
        bool isExecuting;
        bool _useRequerySuggested;

        #region Contructors
        public AsyncRelayCommand(Func<object, Task> execute)
            : this(execute, null)
        {
        }
        public AsyncRelayCommand(Func<object, Task> execute, Func<object, bool> canExecute)
            : this(execute, canExecute, false)
        {
        }
        public AsyncRelayCommand(Func<object, Task> execute, Func<object, bool> canExecute, bool useRequerySuggested)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
            _useRequerySuggested = useRequerySuggested;
        }

        #endregion

        #region ICommand

        [System.Diagnostics.DebuggerStepThrough]
        public virtual bool CanExecute(object parameter)
        {
            if (isExecuting)
                return false;
            else
                return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// Each handler is kept in the private event and, when requerying is enabled, also hooked
        /// to CommandManager.RequerySuggested; remove mirrors add so both subscriptions are dropped
        /// together.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                _internalCanExecuteChanged += value;
                if (_useRequerySuggested)
                {
                    CommandManager.RequerySuggested += value;
                }
            }
            remove
            {
                _internalCanExecuteChanged -= value;
                if (_useRequerySuggested)
                {
                    CommandManager.RequerySuggested -= value;
                }
            }
        }
        public void RaiseCanExecuteChanged()
            => _internalCanExecuteChanged?.Invoke(this, EventArgs.Empty);
        event EventHandler _internalCanExecuteChanged;

        virtual public void Execute(object parameter)
            => ExecuteAsync(parameter).Forget(); //fire and forget!

        #endregion

        #region ICommandAsynk
        public async Task ExecuteAsync(object parameter)
        {
            if (CanExecute(parameter))
            {
                try
                {
                    isExecuting = true;
                    await _execute(parameter);
                }
                finally
                {
                    isExecuting = false;
                }
            }

            // Reached after a completed run or when CanExecute refused the call; an exception from
            // the delegate propagates past this line, so no notification is raised in that case.
            RaiseCanExecuteChanged();
        }





        #endregion

    }
}
