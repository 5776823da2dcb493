using System;
using System.Windows.Input;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other objects by invoking delegates. The default return value for the CanExecute 
    /// method is 'true'. RaiseCanExecuteChanged needs to be called whenever CanExecute is expected to return a different value.
    /// </summary>
    /// <seealso cref="System.Windows.Input.ICommand" />
    public class RelayCommand : ICommand, ICanExecuteCommand
    {

        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;
        bool _useRequerySuggested;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute"> Method to execute when the command is invoked.</param>
        public RelayCommand(Action<object> execute)
            : this(execute, null, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">Method to execute when the command is invoked.</param>
        /// <param name="canExecute">The can execute.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
            : this(execute, canExecute, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">Method to execute when the command is invoked.</param>
        /// <param name="canExecute">The can execute predicate.</param>
        /// <param name="useRequerySuggested">If set to <see langword="true" /> <see cref="CanExecuteChanged"/> also listens to <see cref="CommandManager.RequerySuggested"/>.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, bool useRequerySuggested)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
            _useRequerySuggested = useRequerySuggested;

        }


        #endregion

        #region Functions

        /// <summary>
        /// A null predicate means the command can always execute.
        /// </summary>
        public virtual bool CanExecute(object parameter)
        { return _canExecute == null || _canExecute(parameter); }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                _internalCanExecuteChanged += value;
                if (_useRequerySuggested)
                {
                    // RequerySuggested is a static event, so the handler must be removed the same
                    // way to release the subscriber.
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
        event EventHandler? _internalCanExecuteChanged;

        virtual public void Execute(object parameter)
        {

            _execute(parameter);
        }
        #endregion

    }
}
