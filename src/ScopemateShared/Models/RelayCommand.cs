using System;
using System.Windows.Input;

namespace ScopemateShared.Models
{
    /// <summary>A command that runs a delegate with its parameter, optionally gated by a can-execute delegate.</summary>
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        /// <summary>Creates the command; a null canExecute means it can always run.</summary>
        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>Never raised: whether the command can run depends only on the parameter it is asked with.</summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        /// <summary>Tells whether the command can run with this parameter.</summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter is T value ? value : default);

        /// <summary>Runs the delegate with this parameter.</summary>
        public void Execute(object parameter) => _execute(parameter is T value ? value : default);
    }
}
