using System;
using System.Windows.Input;

namespace Lorrinia.Entities
{
    /// <summary>
    /// A command that runs an action, with or without the command parameter; it can always run.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;

        public RelayCommand(Action execute) : this(_ => execute()) { }

        public RelayCommand(Action<object?> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
