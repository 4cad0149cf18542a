/*
 * Wraps an asynchronous delegate as a WPF command that disables itself while a run is in progress.
 * Execute sets a busy flag and asks WPF to requery, so CanExecute turns false, then awaits the
 * delegate. It clears the flag and requeries again when the delegate finishes, even if the
 * delegate throws.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Evvitra.UI.WpfApp.ViewModels.Base
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Func<object?, bool>? _canExecute;
        /// <summary>
        /// Execute itself does not check this flag, so only callers that honour CanExecute are held
        /// back from starting a second run.
        /// </summary>
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute is null ? null : _ => canExecute())
        {
        }

        public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers attach to the global RequerySuggested event, so WPF re-evaluates this command
        /// on its own requery passes and whenever InvalidateRequerySuggested is called.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) =>
            !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

        /// <summary>
        /// An exception from the delegate is not caught here; it leaves this async void method
        /// after the finally block has reset the flag.
        /// </summary>
        public async void Execute(object? parameter)
        {
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await _execute(parameter);
            }
            finally
            {
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
